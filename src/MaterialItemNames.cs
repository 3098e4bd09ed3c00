/*
 * Translates item and container ids to English display names through one ordinal dictionary, and
 * back again. Fallback, Section and Caption look the id up in English, treating null as the empty
 * key, and pass unknown text through unchanged. Prefab reverses the mapping by scanning the
 * values. IsLegacyModelAlias combines the LegacyModelIds set with Fallback to spot a model choice
 * that still holds a raw id which now has its own display name.
 */
using System.Collections.Generic;
namespace DynamicStorageMaterials;

/// <summary>English fallback names for item ids.</summary>
internal static class MaterialItemNames
{
    /// <summary>
    /// True only when all three hold: the choice is the id itself, the id is listed in
    /// LegacyModelIds, and the English table renames it. For example, id and choice both
    /// "BarrelRings" give Fallback "Barrel Hoops", so the result is true. An unlisted id such as
    /// "Wood" is false even when the choice matches.
    /// </summary>
    internal static bool IsLegacyModelAlias(string choice, string id)
        => choice == id && LegacyModelIds.Contains(id) && Fallback(id) != id;

    /// <summary>
    /// A known group shows its English name, so "RoundLog" yields "Pile tuning - Corewood". Unknown
    /// text is kept as given. Null is looked up as the empty key, misses, and string concatenation
    /// renders it as nothing, leaving just the prefix.
    /// </summary>
    internal static string Section(string group)
        => "Pile tuning - "+(English.TryGetValue(group??"", out string? value)?value:group);

    /// <summary>
    /// Only ids present in English are passed to MaterialTrialCatalog.Name. Any other choice,
    /// including null, comes back unchanged.
    /// </summary>
    internal static string Caption(string choice)
        => English.ContainsKey(choice ?? "")?MaterialTrialCatalog.Name(choice):choice;

    /// <summary>
    /// Example: "Blackwood" gives "Ashwood". An id missing from the table, or null, is returned as
    /// is, so the result is null only for null input.
    /// </summary>
    internal static string Fallback(string id) => English.TryGetValue(id??"", out string? value)?value:id;

    /// <summary>
    /// Reverse of Fallback: a linear scan over English returns the key whose display name equals
    /// the choice, so "Corewood" gives "RoundLog" and "Stone" gives "Stone". Matching is exact and
    /// case sensitive, because it uses ordinary string equality.
    /// </summary>
    internal static string Prefab(string choice)
    {
        foreach (KeyValuePair<string,string> pair in English)
            if (pair.Value == choice) return pair.Key;
        // No display name matched, so the choice is returned as is. An id like "RoundLog", which
        // is a key but not a value, comes back unchanged.
        return choice;
    }

    /// <summary>English resource and container names used as their stable display keys.</summary>
    internal static readonly Dictionary<string,string> English = new(System.StringComparer.Ordinal)
    {
        {"Wood","Wood"},{"FineWood","Finewood"},{"RoundLog","Corewood"},{"YggdrasilWood","Yggdrasil Wood"},
        {"Blackwood","Ashwood"},{"ElderBark","Ancient Bark"},{"Frostwood","Timberwood"},{"Stone","Stone"},{"Coal","Coal"},
        {"BlackMarble","Black Marble"},{"Grausten","Grausten"},{"Charredskull","Charred Skull"},{"BoneFragments","Bone Fragments"},
        {"Coins","Coins"},{"BarkaBranch","Frozen Branch"},{"AskBladder","Asksvin Bladder"},{"Bilebag","Bilebag"},
        {"BjornPaw","Bear Paw"},{"UndeadBjornRibcage","Vile Ribcage"},{"DvergrNeedle","Dvergr Extractor"},
        {"SharpeningStone","Sharpening Stone"},{"ShieldCore","Shield Core"},
        {"Acorn","Acorns"},{"BeechSeeds","Beech Seeds"},{"BirchSeeds","Birch Seeds"},{"FirCone","Fir Cone"},{"PineCone","Pine Cone"},{"FirConeFrost","Timberwood Cone"},
        {"VineGreenSeeds","Ivy Seeds"},{"CarrotSeeds","Carrot Seeds"},{"TurnipSeeds","Turnip Seeds"},{"OnionSeeds","Onion Seeds"},
        {"KaleSeeds","Kale Seeds"},{"OatSeeds","Oat Seeds"},{"PoteitrSeeds","Seed Poteitr"},{"VineberrySeeds","Vineberry Seeds"},
        {"AncientSeed","Ancient Seed"},{"WitheredBone","Withered Bone"},{"DragonEgg","Dragon Egg"},{"GoblinTotem","Fuling Totem"},
        {"HardAntler","Hard Antler"},{"DragonTear","Dragon Tear"},{"YagluthDrop","Torn Spirit"},{"QueenDrop","Majestic Carapace"},
        {"FaderDrop","Kindled Ribs"},{"FrozenKingDrop","Sacrificial Blood"},{"CrownJewel","Crown Jewel"},
        {"Flint","Flint"},{"Obsidian","Obsidian"},{"Resin","Resin"},{"GreydwarfEye","Greydwarf Eye"},
        {"SurtlingCore","Surtling Core"},{"Crystal","Crystal"},{"FreezeGland","Freeze Gland"},{"Needle","Needle"},
        {"Softtissue","Soft Tissue"},{"BlackCore","Black Core"},
        {"SulfurStone","Sulfur"},{"Ice","Ice"},{"FrostCore","Frostcore"},{"GiantBloodSack","Blood Clot"},{"GemstoneRed","Bloodstone"},{"JuteBlue","Blue Jute"},
        {"BonemawSerpentScale","Bonemaw Scale"},{"BonemawSerpentTooth","Bonemaw Tooth"},{"BronzeNails","Bronze Nails"},
        {"Carapace","Carapace"},{"CelestialFeather","Celestial Feather"},{"CeramicPlate","Ceramic Plate"},{"Chain","Chain"},
        {"CharcoalResin","Charcoal Resin"},{"CharredBone","Charred Bone"},{"CharredCogwheel","Charred Cogwheel"},{"Chitin","Chitin"},
        {"OozeMork","Dead Pulp"},{"Ectoplasm","Ectoplasm"},{"ElakingHairBundle","Elaking Hair Bundle"},{"FaderEmber","Embers"},
        {"Feathers","Feathers"},{"WolfClaw","Fenris Claw"},{"WolfHairBundle","Fenris Hair"},{"OrbFrostFire","Frostfire Essence"},
        {"Hook","Hook"},{"GemstoneBlue","Iolite"},{"IronNails","Iron Nails"},{"GemstoneGreen","Jade"},{"LeatherScraps","Leather Scraps"},
        {"Leatherstraps","Leather Straps"},{"LinenThread","Linen Thread"},{"FrozenFuel","Liquid Frost"},{"MoleClaws","Long Claws"},
        {"HatefulBlood","Malicious Blood"},{"Mandible","Mandible"},{"MechanicalSpring","Mechanical Spring"},{"MemorialCoal","Memorial Coal"},
        {"MoltenCore","Molten Core"},{"MooseSinew","Moose Sinew"},{"MorgenHeart","Morgen Heart"},{"MorgenSinew","Morgen Sinew"},
        {"NornThread","Nornathread"},{"ProustitePowder","Proustite Powder"},{"JuteRed","Red Jute"},{"Eitr","Refined Eitr"},
        {"Root","Root"},{"SerpentScale","Serpent Scale"},{"Tar","Tar"},{"OrbThunderBlood","Thunderblood Essence"},
        {"Wisp","Wisp"},{"WolfFang","Wolf Fang"},{"WrithanRoots","Writhan Roots"},
        {"Bloodbag","Bloodbag"},{"BarrelRings","Barrel Hoops"},
        {"BlobVial","Corked Vial"},{"CandleWick","Candle Wick"},{"Thunderstone","Thunder Stone"},
        {"YmirRemains","Ymir Flesh"},{"ScytheHandle","Scythe Handle"},
        {"BarberKit","Barber Kit"},{"FireworksRocket_White","Basic Firework"},
        {"SpiceForests","Woodland Herb Blend"},{"SpiceOceans","Seafarer's Herbs"},{"SpiceMountains","Mountain Peak Pepper Powder"},
        {"SpicePlains","Grasslands Herbalist Harvest"},{"SpiceMistlands","Herbs of the Hidden Hills"},{"SpiceAshlands","Fiery Spice Powder"},
        {"SpiceDeepNorth","Seasoning of the Gourd"},{"PowderedDragonEgg","Powdered Dragon Eggshells"},{"FreshSeaweed","Fresh Seaweed"},
        {"PungentPebbles","Pungent Pebbles"},{"FragrantBundle","Fragrant Bundle"},{"CuredSquirrelHamstring","Cured Squirrel Hamstring"},
        {"Components","Components"}};

    /// <summary>Ids whose model choice may be a legacy alias of the id itself.</summary>
    internal static readonly HashSet<string> LegacyModelIds = new(System.StringComparer.Ordinal)
    {
        "BarrelRings","BlobVial","CandleWick","Thunderstone","YmirRemains","ScytheHandle","BarberKit",
        "FireworksRocket_White","SpiceForests","SpiceOceans","SpiceMountains","SpicePlains","SpiceMistlands",
        "SpiceAshlands","SpiceDeepNorth","PowderedDragonEgg","FreshSeaweed","PungentPebbles","FragrantBundle",
        "CuredSquirrelHamstring"
    };
}
