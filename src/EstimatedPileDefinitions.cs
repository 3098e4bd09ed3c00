/*
 * Holds per-group display settings for material piles, built once into All the first time the
 * class is used. Build starts with hand-tuned entries for named groups. It then appends one entry
 * for each group in MaterialExpansionCatalog.Groups. That entry is a hand-tuned one when the group
 * name matches a case in the chain, otherwise a fallback whose layout comes from
 * MaterialExpansionCatalog.Layout and whose width and depth come from
 * MaterialLogLayoutMath.DefaultSpacing. Every field of a Definition is readonly, so entries cannot
 * change after construction.
 */
using System.Collections.Generic;

namespace DynamicStorageMaterials
{
    internal static class EstimatedPileDefinitions
    {
        /// <summary>
        /// Holds one group's settings: the group key, a layout name, layout scale, height and
        /// footprint, a model scale and offset, and per-model rotation, scale variation and reverse
        /// chance.
        /// </summary>
        internal sealed class Definition
        {
            /// <summary>
            /// The group name that the entry is found by; Build adds entries in order and never
            /// merges two entries with the same group.
            /// </summary>
            internal readonly string Group;
            internal readonly string Layout;
            internal readonly float LayoutScale;
            internal readonly float LayoutHeight;
            internal readonly float ModelScale;
            internal readonly float Offset;
            /// <summary>
            /// LayoutWidth and LayoutDepth are 1 unless a caller passes width or depth, so most
            /// entries keep a unit footprint.
            /// </summary>
            internal readonly float LayoutWidth;
            internal readonly float LayoutDepth;
            internal readonly float ModelPitch;
            internal readonly float ModelYaw;
            internal readonly float ModelRoll;
            internal readonly float ModelScaleVariation;
            internal readonly float ModelReverseChance;

            /// <summary>
            /// Positional arguments follow the order scale, height, modelScale, offset, pitch, yaw,
            /// roll, variation, reverse, width, depth, which differs from the field order. Width
            /// and depth come last, so an entry must spell out every rotation and variation value
            /// before it can set them. For example SerpentScale passes 0,0,0,0,0 and then gets
            /// LayoutWidth 2.63 and LayoutDepth 2.01.
            /// </summary>
            internal Definition(string group, string layout, float scale, float height, float modelScale, float offset,
                float pitch = 0f, float yaw = 0f, float roll = 0f, float variation = 0f, float reverse = 0f,
                float width = 1f, float depth = 1f)
            {
                Group = group; Layout = layout; LayoutScale = scale; LayoutHeight = height; ModelScale = modelScale;
                Offset = offset; ModelPitch = pitch; ModelYaw = yaw; ModelRoll = roll;
                ModelScaleVariation = variation; ModelReverseChance = reverse;
                LayoutWidth = width; LayoutDepth = depth;
            }
        }

        /// <summary>
        /// Returns the fixed entries first and the catalog-driven entries after them, in catalog
        /// order, as a new array.
        /// </summary>
        private static Definition[] Build()
        {
            // Each entry is read positionally. For example Carapace (.8, .37, .8, -.36, 45, 0, 0,
            // 25, 55) gets LayoutScale .8, LayoutHeight .37, ModelScale .8, Offset -.36,
            // ModelPitch 45, ModelScaleVariation 25 and ModelReverseChance 55. MooseSinew's
            // trailing -3 sets only ModelPitch.
            var values = new List<Definition>
            {
                (new Definition("Feathers", "Grausten", .50f, .31f, 1f, -.37f, 0f,0f,0f,0f,0f,1f,1f)),
                (new Definition("LeatherScraps", "Pyramid", .6f,.55f,.9f,-.23f,0f,0f,0f,25f)),
                (new Definition("Chain", "Chain bundles", 1,1,1,-.05f)),
                (new Definition("WolfFang", "Stacked wolf fangs", 1,1,.5f,-.04f)),
                (new Definition("Chitin", "Obsidian - Experimental", .75f,1.11f,.7f,-.19f)),
                (new Definition("SerpentScale", "Packed serpent scales", .65f,1.96f,1,0,0,0,0,0,0, 2.63f,2.01f)),
                (new Definition("Root", "Grausten", .65f,1.12f,1f,-.42f,0,0,0,10)),
                (new Definition("Tar", "Coal", .9f,.8f,1,-.28f,0,0,0,20)),
                (new Definition("LinenThread", "Thread rows 4 x 2 x 2", 1,1,1,-.04f,0,0,0,0,35, 0.81f, 0.68f)),
                (new Definition("JuteRed", "Packed jute rolls", 1.52f,.63f,1,-.04f,0,0,0,12.92f,45)),
                (new Definition("JuteBlue", "Packed jute rolls", 1.52f,.63f,1,-.04f,0,0,0,12.92f,45)),
                (new Definition("WolfClaw", "Grausten", .69f,.21f,.8f,-.19f,0,0,0,15f,0,.8f,.8f)),
                (new Definition("WolfHairBundle", "Pyramid", .66f,.69f,.7f,-.27f)),
                (new Definition("Eitr", "Pyramid", .67f,.85f,1,-.04f)),
                (new Definition("Carapace", "Packed carapace shells", .8f,.37f,.8f,-.36f,45,0,0,25,55)),
                (new Definition("Mandible", "Grausten", .5f,.7f,1,-.31f)),
                (new Definition("Wisp", "Pyramid", .5f,.7f,1,-.02f, 0,0,0,0,0,.7f,.7f)),
                (new Definition("Components", "Grausten", .75f,.4f,.7f,-.18f)),
                (new Definition("CharredCogwheel", "Grausten", .88f,.46f,.5f,-.14f)),
                (new Definition("MorgenHeart", "Stone", .6f,.93f,1,-.23f,0,0,0,20,0,.8f,.8f)),
                (new Definition("MorgenSinew", "Grausten", .5f,.6f,1,-.16f,0,0,0,20)),
                (new Definition("BonemawSerpentScale", "Grausten", 1.18f,.5f,.9f,-.24f)),
                (new Definition("BonemawSerpentTooth", "Flint", 1,.72f,1,-.23f)),
                (new Definition("GemstoneBlue", "Obsidian - Experimental", .5f,.68f,1,-.07f,0,0,0,10,25,.7f,.7f)),
                (new Definition("GemstoneGreen", "Pyramid", .65f,1.02f,1,-.04f,0,0,0,8,30)),
                (new Definition("GemstoneRed", "Pyramid", .5f,1.08f,1,-.03f)),
                (new Definition("MoltenCore", "Pyramid", 1f,.85f,1.1f,-.07f)),
                (new Definition("ProustitePowder", "Coal", .9f,.76f,1,-.34f,0,0,0,20,25)),
                (new Definition("FrozenFuel", "Obsidian - Experimental", .7f,1.35f,1,-.09f)),
                (new Definition("MemorialCoal", "Coal", 1.1f,1.08f,1,-.30f,0,0,0,20,44.17f)),
                (new Definition("OozeMork", "Coal", .77f,1.10f,1f,-.28f,0,0,0,15,45)),
                (new Definition("FaderEmber", "Pyramid", .5f,.7f,1,-.02f,0,0,0,10,0,.7f,.7f)),
                (new Definition("NornThread", "Thread rows 4 x 2 x 2", 1,1,1,-.04f,0,0,0,0,35, 0.81f, 0.68f)),
                (new Definition("Leatherstraps", "Inward strap rolls", .50f,2.44f,1,-.05f,0,0,0,5,0,1.23f,1.16f)),
                (new Definition("MooseSinew", "Flint", .77f,.18f,1,-.2f,-3)),
                (new Definition("MoleClaws", "Grausten", .5f,.50f,1,-.26f,0,0,0,17.5f)),
                (new Definition("ElakingHairBundle", "Black Marble", .7f,.33f,1,-.26f)),
                (new Definition("WrithanRoots", "Grausten", .5f,.43f,1,-.15f)),
                (new Definition("OrbFrostFire", "Pyramid", .9f,.85f,1,-.05f)),
                (new Definition("OrbThunderBlood", "Pyramid", .88f,.85f,1,-.06f)),
                (new Definition("CeramicPlate", "Neat pyramid 2 x 3", 2,1.5f,1.5f,-.02f,0,0,0,10,23.33f,1,.84f)),
                (new Definition("CelestialFeather", "Grausten", .5f,.5f,1,-.26f,0,0,0,25)),
                (new Definition("CharcoalResin", "Coal", .85f,.56f,1,-.27f)),
                (new Definition("Ectoplasm", "Coal", .85f,1.01f,1.3f,-.28f,0,0,0,15,30.83f)),
                (new Definition("GiantBloodSack", "Coal", 1,.82f,1,-.43f)),
                (new Definition("HatefulBlood", "Flint", 1,1.3f,1,-.26f,0,0,0,10))
            };

            // Reads MaterialExpansionCatalog.Groups once, at the moment Build runs. Groups added
            // to the catalog later get no entry. A catalog group that also appears in the fixed
            // list above is added a second time.
            foreach (var group in MaterialExpansionCatalog.Groups)
            {
                // The ternary chain compares names exactly and in order, and the first match wins.
                // Named width and depth arguments let some cases set the footprint without listing
                // the rotation values. Any other group uses the final fallback. For ElderBark the
                // fallback sets height .87 and variation 1; every other group gets height 1 and
                // variation 0. Both layout dimensions take the same DefaultSpacing(group) value.
                values.Add(group == "Vendor Items"
                    ? new Definition(group, "Resource heap", 1.42f, .10f, 1.34f, -.20f, width: 1.26f, depth: 1.13f)
                    : group == "Seeds"
                        ? new Definition(group, "Mixed seed stack", 1.17f, .10f, 1f, -.12f)
                        : group == "BoneFragments"
                            ? new Definition(group, "Ordered bone stack", .50f, 1.2f, .68f, -.02f, width: 1.40f, depth: 1.30f)
                            : group == "CharredBone"
                                ? new Definition(group, "Ordered bone stack", .69f, 1.03f, 1f, .02f, width: 1.39f, depth: 1.36f)
                                : group == "UndeadBjornRibcage"
                                    ? new Definition(group, "Stone", 1.02f, 1.4f, .52f, -.16f, width: 1.5f, depth: 1.5f)
                                    : group == "YggdrasilWood"
                                        ? new Definition(group, "Ordered log stack", 1f, .74f, 1f, -.05f, 0f, 0f, 0f, 6.67f, 60.83f)
                                        : group == "Bilebag"
                                            ? new Definition(group, "Black Marble", 1.15f, 1f, .79f, -.39f)
                                            : group == "Bloodbag"
                                                ? new Definition(group, "Stone", 1f, .67f, 1f, -.15f)
                                                : group == "AskBladder"
                                                    ? new Definition(group, "Stone", .9f, .87f, .89f, -.14f, width: .9f, depth: .9f)
                                                    : group == "BjornPaw"
                                                        ? new Definition(group, "Flint", 1f, 1f, .7f, -.12f)
                                                        : group == "Charredskull"
                                                            ? new Definition(group, "Skull cluster", .9f, .87f, .86f, -.07f)
                                                            : group == "Coal"
                                                                ? new Definition(group, "Coal", 1,1,1,-.12f)
                                                                : group == "Stone"
                                                                    ? new Definition(group, "Stone", 1,1,1,-.08f)
                                                                    : group == "BlackMarble"
                                                                        ? new Definition(group, "Black Marble", 1,1,1,-.37f)
                                                                        : group == "Grausten"
                                                                            ? new Definition(group, "Grausten", .94f,.8f,1,-.42f,0,0,0,14.17f)
                                                                            : group == "BarkaBranch"
                                                                                ? new Definition(group, "Frozen branch pile", 2f, .74f, 2.4f, -.10f)
                                                                                : new Definition(group, MaterialExpansionCatalog.Layout(group), 1, group == "ElderBark" ? .87f : 1, 1, -.02f, 0, 0, 0, group == "ElderBark" ? 1f : 0f, 0, MaterialLogLayoutMath.DefaultSpacing(group), MaterialLogLayoutMath.DefaultSpacing(group)));
            }

            // Copying to an array detaches the result from the working list, so no later List.Add
            // can change All.
            return values.ToArray();
        }

        /// <summary>
        /// Initialized by the static field initializer, so Build runs before the first read of All.
        /// Every dependency Build calls must be ready by then.
        /// </summary>
        internal static readonly Definition[] All = Build();
    }
}
