/*
 * Holds fixed display poses for three named groups and works out how far each visible pose is
 * shifted vertically. Each pose is keyed by item id and copy number, carries seven coordinates,
 * and lists support indices into the same group array. Poses picks the array for a group name and
 * Get finds one pose in it by id and copy. Drops turns per-pose floor offsets and a visibility
 * mask into vertical offsets, so items settle onto whichever of their supports are shown. The Boss
 * Rewards array is built once, when the class is initialised, by Combine, which appends
 * re-anchored Boss Summoning items to the reward poses.
 */
namespace DynamicStorageMaterials;

/// <summary>
/// One display slot. Id and Copy say which item instance it is for, the seven floats are stored as
/// given, and Supports lists indices into the same pose array.
/// </summary>
internal sealed class MaterialCuratedPose
{
    internal readonly string Id;
    internal readonly int Copy;
    internal readonly float X, Y, Z, QX, QY, QZ, QW;
    /// <summary>
    /// Drops only honours entries below this pose's own index, so a support must point to an
    /// earlier pose to count.
    /// </summary>
    internal readonly int[] Supports;

    internal MaterialCuratedPose(
        string id, int copy, float x, float y, float z, float qx, float qy,
        float qz, float qw, params int[] supports)
    {
        Id = id; Copy = copy; X = x; Y = y; Z = z; QX = qx; QY = qy; QZ = qz;
        QW = qw; Supports = supports;
    }
}

// Hand-placed display poses per group. Supports name the earlier poses an
// item rests on; -1 means the floor.
internal static class MaterialCuratedPileLayout
{
    /// <summary>
    /// Seven reward ids with copies 0 to 2 each, 21 poses in all, every one resting on the floor.
    /// Combine appends nine more for the Boss Rewards group.
    /// </summary>
    private static readonly MaterialCuratedPose[] BossRewardPoses = new[]
    {
        new MaterialCuratedPose("HardAntler", 0, -0.43638793f, 0.1423941f, -0.019133043f, 0.013569946f, 0.002079422f, 0.0049210303f, 0.99989367f, -1),
        new MaterialCuratedPose("HardAntler", 1, -0.27638793f, 0.11106739f, -0.0041330415f, 0.010333704f, -0.4103825f, 0.01007842f, 0.91179925f, -1),
        new MaterialCuratedPose("HardAntler", 2, -0.37138793f, 0.088284336f, -0.15913305f, 0.014430897f, 0.3212454f, 0.0003304148f, 0.94688594f, -1),
        new MaterialCuratedPose("DragonTear", 0, -0.10104789f, 0.14940666f, 0.47389415f, -0.4729849f, 0.01075464f, 0.08695063f, 0.8767036f, -1),
        new MaterialCuratedPose("DragonTear", 1, 0.09395211f, 0.11653719f, 0.43889415f, -0.46675912f, -0.35168523f, -0.11580612f, 0.8031453f, -1),
        new MaterialCuratedPose("DragonTear", 2, 0.008952114f, 0.09263212f, 0.28389415f, -0.4204604f, 0.2901308f, 0.23342706f, 0.82737476f, -1),
        new MaterialCuratedPose("YagluthDrop", 0, 0.37736487f, 0.14907478f, 0.44542122f, -0.32908005f, 0.09902336f, -0.17829697f, 0.9220146f, -1),
        new MaterialCuratedPose("YagluthDrop", 1, 0.57236487f, 0.11627833f, 0.41042122f, -0.22628912f, -0.28995165f, -0.298122f, 0.8808204f, -1),
        new MaterialCuratedPose("YagluthDrop", 2, 0.48736486f, 0.09242637f, 0.25542122f, -0.36878473f, 0.38824692f, -0.0638851f, 0.84212875f, -1),
        new MaterialCuratedPose("QueenDrop", 0, -0.06516969f, 0.04782997f, 0.015137366f, -0.010533753f, -5.505403E-16f, -1.3900584E-16f, 0.9999445f, -1),
        new MaterialCuratedPose("QueenDrop", 1, 0.094830304f, 0.037307378f, 0.030137366f, -0.009596657f, -0.4122979f, -0.004343285f, 0.9109882f, -1),
        new MaterialCuratedPose("QueenDrop", 2, -0.00016969239f, 0.029654583f, -0.12486263f, -0.009982319f, 0.31929106f, 0.00336352f, 0.94759816f, -1),
        new MaterialCuratedPose("FaderDrop", 0, 0.35991827f, 0.0518384f, -0.011306299f, -0.08206301f, 0.0054550893f, -0.0806965f, 0.99333984f, -1),
        new MaterialCuratedPose("FaderDrop", 1, 0.51991826f, 0.040433954f, 0.0036937015f, -0.041489735f, -0.40460485f, -0.107353926f, 0.9072203f, -1),
        new MaterialCuratedPose("FaderDrop", 2, 0.4249183f, 0.032139808f, -0.1513063f, -0.10353417f, 0.32235163f, -0.05026866f, 0.9395973f, -1),
        new MaterialCuratedPose("FrozenKingDrop", 0, -0.47743613f, 0.021733461f, 0.3902779f, -0.614866f, -0.32379377f, -0.23686928f, 0.6789627f, -1),
        new MaterialCuratedPose("FrozenKingDrop", 1, -0.31743613f, 0.0169521f, 0.4052779f, -0.46250063f, -0.5749391f, -0.4693191f, 0.4850544f, -1),
        new MaterialCuratedPose("FrozenKingDrop", 2, -0.41243613f, 0.013474746f, 0.2502779f, -0.6583127f, -0.09004465f, -0.028137224f, 0.74680966f, -1),
        new MaterialCuratedPose("CrownJewel", 0, -0.060653288f, 0.055055015f, -0.34591767f, -0.11562604f, 0.0024782596f, -0.020927725f, 0.99306923f, -1),
        new MaterialCuratedPose("CrownJewel", 1, 0.09934671f, 0.04294291f, -0.33091766f, -0.09671086f, -0.40720528f, -0.06674098f, 0.9057464f, -1),
        new MaterialCuratedPose("CrownJewel", 2, 0.0043467125f, 0.03413411f, -0.48591766f, -0.11625551f, 0.31944427f, 0.017088236f, 0.94029146f, -1),
    };

    /// <summary>
    /// Appends three Boss Summoning items to the boss rewards, each set keeping BossSummoningPoses's layout
    /// relative to its copy 0, which is moved to (ox, oz). Only copies 0 to 2 are taken, and all of
    /// them rest on the floor.
    /// </summary>
    private static MaterialCuratedPose[] Combine()
    {
        // Starts from a copy of the reward list, so BossRewardPoses itself is not modified.
        var list = new System.Collections.Generic.List<MaterialCuratedPose>(BossRewardPoses);
        string[] ids = { "WitheredBone", "DragonEgg", "GoblinTotem" };
        // ox and oz give the new position of each id's copy 0, matched by index with ids.
        float[] ox = { -0.65f, -0.65f, 0.38f };
        float[] oz = { -0.42f, -0.96f, -0.62f };
        for (int i = 0; i < ids.Length; i++)
        {
            // This runs from a static initialiser declared after BossSummoningPoses, so BossSummoningPoses is already
            // filled in by the time Combined is built.
            MaterialCuratedPose reference = System.Array.Find(BossSummoningPoses,
                p => p.Id == ids[i] && p.Copy == 0)!;
            for (int copy = 0; copy < 3; copy++)
            {
                MaterialCuratedPose p = System.Array.Find(BossSummoningPoses,
                    q => q.Id == ids[i] && q.Copy == copy)!;
                // Each copy keeps its X and Z offset from copy 0 and moves with the new anchor; Y
                // and the other four floats stay as authored. Example: WitheredBone copy 1 gets X
                // 0.27 - 0.215 - 0.65 = -0.595 and Z -0.2 + 0.255 - 0.42 = -0.365.
                list.Add(new MaterialCuratedPose(
                    p.Id, copy, p.X - reference.X + ox[i], p.Y,
                    p.Z - reference.Z + oz[i], p.QX, p.QY, p.QZ, p.QW, -1));
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Matches the group name exactly, and any other name gives an empty array. Boss Rewards
    /// returns the combined array of 30 poses.
    /// </summary>
    internal static MaterialCuratedPose[] Poses(string group)
    {
        return group == "Boss Rewards" ? Combined :
            group == "Boss Summoning" ? BossSummoningPoses :
            group == "Vendor Items" ? VendorItemPoses : System.Array.Empty<MaterialCuratedPose>();
    }

    /// <summary>
    /// Linear scan that returns the first pose with this id and copy, or throws ArgumentException
    /// when the group has none.
    /// </summary>
    internal static MaterialCuratedPose Get(string group, string id, int copy)
    {
        foreach (MaterialCuratedPose p in Poses(group))
        {
            if (p.Id == id && p.Copy == copy)
            {
                return p;
            }
        }

        throw new System.ArgumentException("Missing curated display pose");
    }

    /// <summary>
    /// Computes one vertical offset per pose in array order, so a support's result is final before
    /// any later pose reads it. floors, visible and the result run parallel to poses, and hidden
    /// poses get 0.
    /// </summary>
    internal static float[] Drops(
        MaterialCuratedPose[] poses, float[] floors, bool[] visible)
    {
        float[] result = new float[poses.Length];
        for (int i = 0; i < poses.Length; i++)
        {
            if (!visible[i])
            {
                continue;
            }

            bool supported = false;
            // Starts at negative infinity so the first support that counts always sets it.
            float highest = float.NegativeInfinity;
            foreach (int support in poses[i].Supports)
            {
                // A floor support counts as the floor offset, and the scan goes on to any
                // supports listed after -1.
                if (support == -1)
                {
                    highest = System.Math.Max(highest, -floors[i]);
                    supported = true;
                    continue;
                }

                // Supports that point at hidden or later poses, or at negative indices other than
                // -1, are ignored. If none count, the pose falls back to its own floor offset.
                if (support >= 0 && support < i && visible[support])
                {
                    highest = System.Math.Max(highest, result[support]);
                    supported = true;
                }
            }

            // The floor offset is a lower bound even when only item supports count. Example:
            // floors[i] of 0.02 with a visible support at 0.05 gives 0.05; with that support
            // hidden the result is -0.02.
            result[i] = supported ? System.Math.Max(-floors[i], highest) : -floors[i];
        }

        return result;
    }

    /// <summary>
    /// Indices 0 to 5 are WitheredBone, 6 to 11 GoblinTotem and 12 to 17 DragonEgg. Copies 3 to 5
    /// of the first two ids each rest on the copy three entries earlier, and DragonEgg copy 5 rests
    /// on the other five eggs.
    /// </summary>
    private static readonly MaterialCuratedPose[] BossSummoningPoses = new[]
    {
        new MaterialCuratedPose("WitheredBone", 0, 0.215f, 0.015977377f, -0.255f, 0.013103798f, -0.0060163965f, -0.9702542f, -0.24165879f, -1),
        new MaterialCuratedPose("WitheredBone", 1, 0.27f, 0.016129663f, -0.2f, -0.7407237f, -0.19689147f, 0.61689365f, 0.17889751f, -1),
        new MaterialCuratedPose("WitheredBone", 2, 0.325f, 0.016185733f, -0.255f, -0.48519087f, -0.11893998f, -0.84541655f, -0.18898137f, -1),
        new MaterialCuratedPose("WitheredBone", 3, 0.24f, 0.054587614f, -0.21f, 0.051973496f, -0.17669171f, 0.42608774f, -0.88573587f, 0),
        new MaterialCuratedPose("WitheredBone", 4, 0.295f, 0.049863365f, -0.155f, -0.17560323f, 0.96094793f, 0.0038147748f, -0.21384105f, 1),
        new MaterialCuratedPose("WitheredBone", 5, 0.35f, 0.049239237f, -0.21f, 0.10349998f, -0.8693418f, -0.012949367f, 0.48307854f, 2),
        new MaterialCuratedPose("GoblinTotem", 0, 0.17f, 0.061398927f, 0.215f, -0.637799f, 0.55290794f, 0.2801707f, 0.45717564f, -1),
        new MaterialCuratedPose("GoblinTotem", 1, 0.27f, 0.06403808f, 0.27f, 0.13567069f, -0.07521672f, -0.6372296f, 0.7549002f, -1),
        new MaterialCuratedPose("GoblinTotem", 2, 0.37f, 0.05730645f, 0.215f, 0.099691674f, -0.68279785f, -0.68739337f, -0.22658116f, -1),
        new MaterialCuratedPose("GoblinTotem", 3, 0.195f, 0.14810836f, 0.26f, -0.37163487f, -0.62478095f, -0.48495322f, -0.48616526f, 6),
        new MaterialCuratedPose("GoblinTotem", 4, 0.295f, 0.13120842f, 0.315f, -0.5487925f, -0.6398502f, -0.3518809f, -0.4069378f, 7),
        new MaterialCuratedPose("GoblinTotem", 5, 0.395f, 0.11427889f, 0.26f, -0.15711781f, -0.6571997f, 0.71461457f, -0.18091033f, 8),
        new MaterialCuratedPose("DragonEgg", 0, 0.03f, 0.12798254f, 0.1f, 0.22213873f, -0.6300521f, 0.741327f, -0.0642111f, -1),
        new MaterialCuratedPose("DragonEgg", 1, -0.17038508f, 0.12798256f, 0.3758064f, -0.29197252f, 0.44519627f, 0.71670336f, -0.45043156f, -1),
        new MaterialCuratedPose("DragonEgg", 2, -0.49461493f, 0.13454586f, 0.2704577f, -0.22857074f, 0.52149194f, -0.6056954f, 0.5558189f, -1),
        new MaterialCuratedPose("DragonEgg", 3, -0.49461493f, 0.12798254f, -0.07045773f, -0.39730006f, 0.37769517f, -0.6641265f, -0.50836504f, -1),
        new MaterialCuratedPose("DragonEgg", 4, -0.17038508f, 0.14630927f, -0.17580639f, -0.6041236f, -0.5885637f, -0.09384995f, -0.52897984f, -1),
        new MaterialCuratedPose("DragonEgg", 5, -0.26f, 0.3035101f, 0.1f, -0.76733196f, 0.19613911f, 0.06178487f, -0.60738266f, 16, 15, 14, 13, 12),
    };

    /// <summary>
    /// Each id appears once, as copy 0, and supports index this array; for example, 2 is
    /// BarrelRings. Some poses list -1 beside item supports, so the floor counts for them as well.
    /// </summary>
    private static readonly MaterialCuratedPose[] VendorItemPoses = new[]
    {
        new MaterialCuratedPose("ScytheHandle", 0, 0.09033301f, 0.0033133572f, -0.033978567f, 0.17013207f, -0.16541693f, 0.6965054f, -0.6771798f, -1),
        new MaterialCuratedPose("FireworksRocket_White", 0, 0.0039198105f, 0.017431064f, -0.23381802f, -0.030677753f, 0.03229249f, -0.68591535f, 0.72631687f, -1),
        new MaterialCuratedPose("BarrelRings", 0, -0.022306982f, 0.01823867f, 0.03077587f, -0.009732352f, -0.003004154f, 0.006303845f, 0.99992824f, -1),
        new MaterialCuratedPose("CuredSquirrelHamstring", 0, -0.042691868f, 0.020223424f, 0.38868636f, -0.0005563706f, -0.13670452f, -7.4152806E-05f, 0.99061173f, -1),
        new MaterialCuratedPose("BarberKit", 0, -0.098851934f, 0.025609339f, 0.24333933f, 0.7673583f, 0.04001667f, -0.6319777f, -0.100817256f, -1),
        new MaterialCuratedPose("Thunderstone", 0, 0.23486169f, 0.033920094f, 0.023945777f, 0.48352647f, -0.5036478f, 0.579722f, 0.42007554f, -1),
        new MaterialCuratedPose("FragrantBundle", 0, 0.22126168f, 0.038641572f, -0.31642157f, -0.67542154f, 0.12733203f, 0.23227456f, 0.6882157f, -1),
        new MaterialCuratedPose("CandleWick", 0, -0.01566335f, 0.04196345f, -0.017179886f, -0.67873013f, -0.2903804f, 0.5556907f, -0.38237736f, 2),
        new MaterialCuratedPose("PowderedDragonEgg", 0, -0.22264165f, 0.045462005f, -0.2740561f, -0.9256225f, 0.18048425f, 0.13090582f, 0.30579746f, -1),
        new MaterialCuratedPose("BlobVial", 0, -0.23760967f, 0.046226848f, 0.01867137f, 0.68968904f, -0.3028622f, 0.22681409f, -0.6173807f, -1),
        new MaterialCuratedPose("FreshSeaweed", 0, 0.13376193f, 0.076203115f, 0.24639736f, 0.09514076f, -0.42452434f, -0.8963351f, 0.08550251f, -1),
        new MaterialCuratedPose("SpiceForests", 0, 0.06840795f, 0.07898185f, 0.06822317f, -0.06470917f, 0.14427502f, 0.26416025f, -0.95142883f, -1),
        new MaterialCuratedPose("YmirRemains", 0, -0.091968775f, 0.083016805f, -0.016443202f, -0.11296417f, 0.9512879f, -0.020954836f, 0.2860967f, 2, 7, 11),
        new MaterialCuratedPose("SpicePlains", 0, 0.09579399f, 0.08861684f, 0.17373464f, -0.13745806f, -0.9654476f, -0.21115644f, -0.06655193f, -1, 4, 5, 10, 11),
        new MaterialCuratedPose("SpiceMountains", 0, 0.023727441f, 0.09125058f, -0.119326085f, -0.13747753f, 0.6932834f, -0.26049593f, 0.65772337f, -1, 12),
        new MaterialCuratedPose("SpiceMistlands", 0, -0.13070637f, 0.101974346f, -0.10135364f, 0.17990428f, -0.9302495f, 0.29823586f, 0.11543686f, -1, 12, 14),
        new MaterialCuratedPose("SpiceOceans", 0, -0.15877813f, 0.11904581f, 0.1507938f, -0.022701096f, 0.94293976f, 0.12726791f, -0.30684215f, 4, 9, 12),
        new MaterialCuratedPose("SpiceAshlands", 0, 0.08161884f, 0.14184192f, 0.010374142f, 0.0107578f, -0.087464504f, 0.118880995f, -0.9889902f, 13, 14),
        new MaterialCuratedPose("SpiceDeepNorth", 0, -0.098681204f, 0.14393224f, 0.19966227f, -0.019120988f, 0.8733022f, 0.3117564f, -0.37387913f, 4, 13, 16),
        new MaterialCuratedPose("PungentPebbles", 0, -0.20710966f, 0.14778592f, 0.032498367f, 0.16948012f, -0.9810381f, 0.0851898f, 0.039792046f, 15, 16),
    };

    /// <summary>
    /// Built once when the class is initialised, so every Boss Rewards lookup returns this same
    /// array.
    /// </summary>
    private static readonly MaterialCuratedPose[] Combined = Combine();
}
