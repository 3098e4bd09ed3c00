/*
 * Holds the material id lists: two fixed space-separated lists plus MaterialExpansionCatalog.All,
 * merged into All with duplicate ids removed.
 */
using System.Linq;
namespace DynamicStorageMaterials
{
    internal static class MaterialCatalogIds
    {
        internal static readonly string[] Existing = "Flint Obsidian Resin GreydwarfEye SurtlingCore Crystal FreezeGland Needle Softtissue BlackCore SulfurStone Ice FrostCore".Split(' ');
        internal static readonly string[] Additions = "Feathers LeatherScraps Chain WolfFang Chitin SerpentScale Root Tar LinenThread JuteRed JuteBlue WolfClaw WolfHairBundle Eitr Carapace Mandible Wisp MechanicalSpring BronzeNails IronNails CharredCogwheel MorgenHeart MorgenSinew BonemawSerpentScale BonemawSerpentTooth GemstoneBlue GemstoneGreen GemstoneRed MoltenCore ProustitePowder FrozenFuel MemorialCoal OozeMork FaderEmber NornThread Leatherstraps MooseSinew MoleClaws ElakingHairBundle WrithanRoots OrbFrostFire OrbThunderBlood Hook CeramicPlate CelestialFeather CharcoalResin Ectoplasm GiantBloodSack HatefulBlood".Split(' ');
        /// <summary>
        /// Static initializers run in textual order, so All must stay below Existing and Additions
        /// or it would read them before they are set.
        /// </summary>
        internal static readonly string[] All = Existing.Concat(Additions).Concat(MaterialExpansionCatalog.All).Distinct().ToArray();
    }
}
