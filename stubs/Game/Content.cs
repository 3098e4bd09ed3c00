// Stand-in for the game: its placeholder content — the item and piece prefabs the project asks for by name, blank boxes with the structure the code reads (child paths, stage renderers, components), kept under an inactive holder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Build must run first, because it creates the inactive holder, the shader and the blank icon that
/// every prefab builder reads. It makes one item prefab per id and registers its token without the
/// "$": SurtlingCore gives item_surtlingcore, shown as "Surtling Core" by the camel-case split
/// unless Names overrides it. It then builds the pieces, the hammer's piece table and the recipes.
/// Item first looks for a prefab of that name, so pieces and recipes reuse the same ItemDrop.
/// Colours come from a hash of a key, with each channel between 0.35 and 0.85.
/// </summary>
internal static class GameContent
{
    /// <summary>Every item the game knows (an id not listed here is unknown to it).</summary>
    internal static readonly string[] ItemIds = (
        // Materials with their own fixed piles, and the later material additions.
        "Flint Obsidian Resin GreydwarfEye SurtlingCore Crystal FreezeGland Needle Softtissue BlackCore SulfurStone Ice FrostCore " +
        "Feathers LeatherScraps Chain WolfFang Chitin SerpentScale Root Tar LinenThread JuteRed JuteBlue WolfClaw WolfHairBundle Eitr " +
        "Carapace Mandible Wisp MechanicalSpring BronzeNails IronNails CharredCogwheel MorgenHeart MorgenSinew BonemawSerpentScale " +
        "BonemawSerpentTooth GemstoneBlue GemstoneGreen GemstoneRed MoltenCore ProustitePowder FrozenFuel MemorialCoal OozeMork " +
        "FaderEmber NornThread Leatherstraps MooseSinew MoleClaws ElakingHairBundle WrithanRoots OrbFrostFire OrbThunderBlood Hook " +
        "CeramicPlate CelestialFeather CharcoalResin Ectoplasm GiantBloodSack HatefulBlood " +
        // Wood, stone and other bulk resources.
        "Wood FineWood RoundLog YggdrasilWood Blackwood ElderBark Frostwood Stone Coal BlackMarble Grausten Charredskull BoneFragments " +
        "Coins BarkaBranch AskBladder Bilebag BjornPaw UndeadBjornRibcage CharredBone Bloodbag " +
        // Seeds, boss summoning items and boss rewards, components.
        "Acorn BeechSeeds BirchSeeds FirCone PineCone FirConeFrost VineGreenSeeds CarrotSeeds TurnipSeeds OnionSeeds KaleSeeds OatSeeds " +
        "PoteitrSeeds VineberrySeeds AncientSeed WitheredBone DragonEgg GoblinTotem HardAntler DragonTear YagluthDrop QueenDrop FaderDrop " +
        "FrozenKingDrop CrownJewel DvergrNeedle SharpeningStone ShieldCore " +
        // Vendor goods and treasure.
        "BarrelRings BlobVial CandleWick Thunderstone YmirRemains ScytheHandle BarberKit FireworksRocket_White SpiceForests SpiceOceans " +
        "SpiceMountains SpicePlains SpiceMistlands SpiceAshlands SpiceDeepNorth PowderedDragonEgg FreshSeaweed PungentPebbles " +
        "FragrantBundle CuredSquirrelHamstring Amber AmberPearl Ruby SilverNecklace Gold Silver AncientCoin AncientGemstoneBlack " +
        "AncientGemstoneGreen AncientGemstoneOrange AncientGemstonePurple chest_hildir1 chest_hildir2 chest_hildir3 " +
        // Metals, and a few ordinary items outside any material list.
        "Copper Tin Bronze Iron BlackMetal Hammer Club TrophyDeer Raspberry").Split(' ');

    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        {"Softtissue","Soft Tissue"},{"SulfurStone","Sulfur"},{"FrostCore","Frostcore"},{"GiantBloodSack","Blood Clot"},{"GemstoneRed","Bloodstone"},
        {"JuteBlue","Blue Jute"},{"JuteRed","Red Jute"},{"BonemawSerpentScale","Bonemaw Scale"},{"BonemawSerpentTooth","Bonemaw Tooth"},
        {"OozeMork","Dead Pulp"},{"FaderEmber","Embers"},{"WolfClaw","Fenris Claw"},{"WolfHairBundle","Fenris Hair"},{"OrbFrostFire","Frostfire Essence"},
        {"GemstoneBlue","Iolite"},{"GemstoneGreen","Jade"},{"FrozenFuel","Liquid Frost"},{"MoleClaws","Long Claws"},{"HatefulBlood","Malicious Blood"},
        {"NornThread","Nornathread"},{"Eitr","Refined Eitr"},{"OrbThunderBlood","Thunderblood Essence"},{"FineWood","Fine Wood"},{"RoundLog","Core Wood"},
        {"Blackwood","Ashwood"},{"ElderBark","Ancient Bark"},{"Frostwood","Timberwood"},{"Charredskull","Charred Skull"},{"BarkaBranch","Frozen Branch"},
        {"AskBladder","Asksvin Bladder"},{"BjornPaw","Bear Paw"},{"UndeadBjornRibcage","Vile Ribcage"},{"DvergrNeedle","Dvergr Extractor"},
        {"Acorn","Acorns"},{"FirConeFrost","Timberwood Cone"},{"VineGreenSeeds","Ivy Seeds"},{"PoteitrSeeds","Seed Poteitr"},{"GoblinTotem","Fuling Totem"},
        {"YagluthDrop","Torn Spirit"},{"QueenDrop","Majestic Carapace"},{"FaderDrop","Kindled Ribs"},{"FrozenKingDrop","Sacrificial Blood"},
        {"BarrelRings","Barrel Hoops"},{"BlobVial","Corked Vial"},{"YmirRemains","Ymir Flesh"},{"FireworksRocket_White","Basic Firework"},
        {"SpiceForests","Woodland Herb Blend"},{"SpiceOceans","Seafarer's Herbs"},{"SpiceMountains","Mountain Peak Pepper Powder"},
        {"SpicePlains","Grasslands Herbalist Harvest"},{"SpiceMistlands","Herbs of the Hidden Hills"},{"SpiceAshlands","Fiery Spice Powder"},
        {"SpiceDeepNorth","Seasoning of the Gourd"},{"PowderedDragonEgg","Powdered Dragon Eggshells"},{"Gold","Bloodgold"},
        {"AncientGemstoneBlack","Ancient Black Gemstone"},{"AncientGemstoneGreen","Ancient Green Gemstone"},{"AncientGemstoneOrange","Ancient Orange Gemstone"},
        {"AncientGemstonePurple","Ancient Purple Gemstone"},{"chest_hildir1","Hildir Brass Chest"},{"chest_hildir2","Hildir Silver Chest"},
        {"chest_hildir3","Hildir Bronze Chest"},{"BlackMetal","Black Metal"},{"TrophyDeer","Deer Trophy"}
    };

    private static readonly HashSet<string> Logs = new HashSet<string>("Wood FineWood RoundLog YggdrasilWood Blackwood ElderBark Frostwood BarkaBranch".Split(' '));
    private static readonly HashSet<string> Rocks = new HashSet<string>("Flint Obsidian Stone Coal BlackMarble Grausten Crystal Ice SulfurStone Copper Tin".Split(' '));
    private static readonly HashSet<string> Effects = new HashSet<string>(("DragonTear YagluthDrop QueenDrop FaderDrop FrozenKingDrop DragonEgg GoblinTotem SurtlingCore Crystal FreezeGland " +
        "Eitr Wisp MechanicalSpring CharredCogwheel FrozenFuel MemorialCoal OozeMork FaderEmber OrbFrostFire OrbThunderBlood HatefulBlood FrostCore BlackCore").Split(' '));
    private static readonly HashSet<string> Glowing = new HashSet<string>(("DragonTear YagluthDrop QueenDrop FaderDrop FrozenKingDrop DragonEgg GoblinTotem SurtlingCore Crystal FreezeGland " +
        "Eitr Wisp FrozenFuel MemorialCoal FaderEmber OrbFrostFire OrbThunderBlood HatefulBlood").Split(' '));

    internal static GameObject Holder;
    internal static readonly List<GameObject> Items = new List<GameObject>();
    internal static readonly List<GameObject> Pieces = new List<GameObject>();
    internal static readonly List<Recipe> Recipes = new List<Recipe>();
    private static Sprite s_icon;
    private static Shader s_shader;

    internal static string DisplayName(string id) => Names.TryGetValue(id, out string name) ? name : Regex.Replace(id.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");
    internal static string Token(string id) => "$item_" + id.ToLowerInvariant();

    /// <summary>Builds every prefab under an inactive holder and fills in the localization words.</summary>
    internal static void Build(Localization localization)
    {
        Items.Clear(); Pieces.Clear(); Recipes.Clear();
        Holder = new GameObject("_GamePrefabs");
        Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Holder);
        s_shader = Shader.Find("Standard");
        var texture = new Texture2D(64, 64) { name = "item_icon_blank" };
        s_icon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        s_icon.name = "item_icon_blank";

        GameObject hammerTable = Node("_HammerPieceTable", Holder.transform);
        PieceTable table = hammerTable.AddComponent<PieceTable>();
        table.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.Furniture });
        table.m_categoryLabels.AddRange(new[] { "$hud_misc", "$hud_crafting", "$hud_building", "$hud_furniture" });

        foreach (string id in ItemIds)
        {
            Items.Add(Item(id));
            localization.AddWord(Token(id).Substring(1), DisplayName(id));
        }
        Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        Pieces.Add(ChestBarrel());
        Pieces.Add(WoodFloor());
        foreach (string pile in new[] { "stone_pile", "coal_pile", "flint_pile", "blackmarble_pile", "grausten_pile", "obsidian_pile" }) Pieces.Add(Pile(pile));
        Pieces.Add(WoodStack());
        Pieces.Add(WoodFineStack());
        Pieces.Add(BoneStack());
        Pieces.Add(SkullPile());
        Pieces.Add(DvergrCrate());
        table.m_pieces.AddRange(Pieces.Where(p => p.GetComponent<Piece>()));

        Recipes.Add(MakeRecipe("Recipe_Bronze", "Bronze", ("Copper", 2), ("Tin", 1)));
        Recipes.Add(MakeRecipe("Recipe_Hammer", "Hammer", ("Wood", 3), ("Stone", 2)));
        Recipes.Add(MakeRecipe("Recipe_BronzeNails", "BronzeNails", ("Bronze", 1)));
        Recipes.Add(MakeRecipe("Recipe_IronNails", "IronNails", ("Iron", 1)));

        foreach (var word in new Dictionary<string, string>
        {
            {"piece_container_empty","Empty"},{"piece_container_open","Open"},{"KEY_Use","E"},{"inventory_pickup","Pick up"},
            {"msg_inuse","Inuse"},{"msg_cantremovenow","Can't remove this now"},{"msg_missingrequirement","Missing requirement"},{"piece_chestbarrel","Barrel"},{"piece_woodfloor","Wood floor"},
            {"piece_stonepile","Stone pile"},{"piece_coalpile","Coal pile"},{"piece_flintpile","Flint pile"},{"piece_blackmarblepile","Black marble pile"},
            {"piece_graustenpile","Grausten pile"},{"piece_obsidianpile","Obsidian pile"},{"piece_woodstack","Wood stack"},{"piece_finewoodstack","Fine wood stack"},
            {"piece_bonestack","Bone stack"},{"piece_skullpile","Skull pile"},{"hud_misc","Misc"},{"hud_crafting","Crafting"},{"hud_building","Building"},{"hud_furniture","Furniture"}
        }) localization.AddWord(word.Key, word.Value);
    }

    // ---- prefabs ----

    private static GameObject Item(string id)
    {
        GameObject existing = Items.FirstOrDefault(i => i.name == id);
        if (existing) return existing;
        GameObject go = Node(id, Holder.transform);
        go.AddComponent<ZNetView>().m_persistent = true;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = Token(id);
        shared.m_description = Token(id) + "_description";
        shared.m_maxStackSize = MaxStack(id);
        shared.m_itemType = id == "Hammer" ? ItemDrop.ItemData.ItemType.Tool : id == "Club" ? ItemDrop.ItemData.ItemType.OneHandedWeapon
            : id == "TrophyDeer" ? ItemDrop.ItemData.ItemType.Trophy : id == "Raspberry" ? ItemDrop.ItemData.ItemType.Consumable
            : id.StartsWith("chest_hildir", StringComparison.Ordinal) ? ItemDrop.ItemData.ItemType.Misc : ItemDrop.ItemData.ItemType.Material;
        shared.m_weight = Logs.Contains(id) || Rocks.Contains(id) ? 2f : 0.5f;
        shared.m_icons = new[] { s_icon };
        drop.m_itemData.m_dropPrefab = go;
        BoxCollider collider = go.AddComponent<BoxCollider>();

        // The model: a box (logs long, rocks chunky), the chain as ten separate links, some carried by a hovering node.
        Transform parent = go.transform;
        if (id == "FrostCore" || id == "OozeMork")
        {
            GameObject hover = Node("motion", parent);
            ObjectFlicker flicker = hover.AddComponent<ObjectFlicker>();
            flicker.m_rotationSpeed = new Vector3(0f, 30f, 0f);
            flicker.m_movementSpeed = 1f;
            flicker.m_movementRange = new Vector3(0f, 0.02f, 0f);
            parent = hover.transform;
        }
        Vector3 size = Logs.Contains(id) ? new Vector3(1f, 0.16f, 0.16f) : Rocks.Contains(id) ? new Vector3(0.28f, 0.22f, 0.26f) : new Vector3(0.2f, 0.2f, 0.2f);
        Mesh mesh = id == "Chain"
            ? BoxMesh(id + "_mesh", Enumerable.Range(0, 10).Select(i => (new Vector3(0f, 0.05f + i * 0.09f, 0f), new Vector3(0.06f, 0.07f, 0.03f))).ToArray())
            : BoxMesh(id + "_mesh", (new Vector3(0f, size.y * 0.5f, 0f), size));
        Model("model", parent, mesh, MakeMaterial(id + "_mat", id));
        collider.center = mesh.bounds.center;
        collider.size = mesh.bounds.size;

        if (Effects.Contains(id))
        {
            GameObject vfx = Node("vfx", go.transform);
            vfx.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            vfx.AddComponent<ParticleSystem>();
            if (id == "OrbThunderBlood") Node("Splats", vfx.transform).AddComponent<ParticleSystem>();
        }
        if (Glowing.Contains(id))
        {
            GameObject lightObject = Node("Point light", go.transform);
            lightObject.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = ColorFor(id);
            light.intensity = 1.5f;
            light.range = 2f;
            lightObject.AddComponent<LightFlicker>();
        }
        return go;
    }

    private static int MaxStack(string id)
    {
        switch (id)
        {
            case "Coins": return 999;
            case "Hammer": case "Club": case "DragonEgg": case "chest_hildir1": case "chest_hildir2": case "chest_hildir3": return 1;
            case "Copper": case "Tin": case "Bronze": case "Iron": case "BlackMetal": case "Silver": case "Gold": return 30;
            case "Amber": case "AmberPearl": case "Ruby": case "SilverNecklace": case "TrophyDeer": return 20;
        }
        return id.EndsWith("Seeds", StringComparison.Ordinal) || id == "Acorn" || id.EndsWith("Cone", StringComparison.Ordinal) || id == "FirConeFrost" || id == "AncientSeed" ? 100 : 50;
    }

    private static GameObject PieceRoot(string name, string token, Piece.PieceCategory category, params (string item, int amount)[] resources)
    {
        GameObject go = Node(name, Holder.transform);
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_icon = s_icon;
        piece.m_category = category;
        piece.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Item(r.item).GetComponent<ItemDrop>(), m_amount = r.amount, m_recover = true }).ToArray();
        go.AddComponent<WearNTear>();
        return go;
    }

    private static GameObject ChestBarrel()
    {
        GameObject go = PieceRoot("piece_chest_barrel", "$piece_chestbarrel", Piece.PieceCategory.Furniture, ("FineWood", 10), ("Bronze", 2));
        Container container = go.AddComponent<Container>();
        container.m_name = "$piece_chestbarrel";
        container.m_width = 6;
        container.m_height = 2;
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.5f, 0f);
        collider.size = new Vector3(0.8f, 1f, 0.8f);
        Material barrelMaterial = MakeMaterial("barrelplayer_mat", "barrel");
        GameObject model = Node("New", go.transform);
        Model("blackmetalchest", model.transform, BoxMesh("barrel", (new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 1f, 0.8f))), barrelMaterial);
        Model("top", model.transform, BoxMesh("barrel_top", (new Vector3(0f, 1.02f, 0f), new Vector3(0.76f, 0.04f, 0.76f))), barrelMaterial);
        return go;
    }

    private static GameObject WoodFloor()
    {
        GameObject go = PieceRoot("wood_floor", "$piece_woodfloor", Piece.PieceCategory.BuildingWorkbench, ("Wood", 2));
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, -0.05f, 0f);
        collider.size = new Vector3(2f, 0.1f, 2f);
        Model("New", go.transform, BoxMesh("wood_floor", (new Vector3(0f, -0.05f, 0f), new Vector3(2f, 0.1f, 2f))), MakeMaterial("wood_floor_mat", "wood"));
        return go;
    }

    /// <summary>A pile of 20 stones (layers of 4×3, 3×2 and 2×1), each its own renderer under "New".</summary>
    private static GameObject Pile(string name)
    {
        string resource = name == "coal_pile" ? "Coal" : name == "flint_pile" ? "Flint" : name == "blackmarble_pile" ? "BlackMarble"
            : name == "grausten_pile" ? "Grausten" : name == "obsidian_pile" ? "Obsidian" : "Stone";
        GameObject go = PieceRoot(name, "$piece_" + name.Replace("_", ""), Piece.PieceCategory.Misc, (resource, 50));
        BoxCollider own = go.AddComponent<BoxCollider>();
        own.center = new Vector3(0f, 0.3f, 0f);
        own.size = new Vector3(1.3f, 0.6f, 1f);
        BoxCollider nested = Node("collider", go.transform).AddComponent<BoxCollider>();
        nested.center = own.center;
        nested.size = own.size;
        Mesh stone = BoxMesh(name + "_stone", (Vector3.zero, new Vector3(0.28f, 0.2f, 0.26f)));
        Material material = MakeMaterial(name + "_mat", resource);
        Transform model = Node("New", go.transform).transform;
        int index = 0;
        int[][] layers = { new[] { 4, 3 }, new[] { 3, 2 }, new[] { 2, 1 } };
        for (int layer = 0; layer < layers.Length; layer++)
            for (int z = 0; z < layers[layer][1]; z++)
                for (int x = 0; x < layers[layer][0]; x++)
                {
                    GameObject piece = Model("stone (" + ++index + ")", model, stone, material);
                    piece.transform.localPosition = new Vector3((x - (layers[layer][0] - 1) * 0.5f) * 0.3f, 0.1f + layer * 0.2f, (z - (layers[layer][1] - 1) * 0.5f) * 0.28f);
                    piece.transform.localRotation = Quaternion.Euler(0f, index * 37 % 90, 0f);
                }
        return go;
    }

    /// <summary>A log pile whose "New/log (1)" mesh holds twelve separate logs in three rows of four.</summary>
    private static GameObject WoodStack()
    {
        GameObject go = PieceRoot("wood_stack", "$piece_woodstack", Piece.PieceCategory.Misc, ("Wood", 10));
        go.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.75f, 1.1f);
        var logs = new List<(Vector3, Vector3)>();
        for (int row = 0; row < 3; row++)
            for (int i = 0; i < 4; i++)
                logs.Add((new Vector3(0f, 0.11f + row * 0.25f, (i - 1.5f) * 0.26f + (row % 2) * 0.04f), new Vector3(1.2f, 0.2f, 0.2f)));
        Transform model = Node("New", go.transform).transform;
        Model("log (1)", model, BoxMesh("wood_stack_logs", logs.ToArray()), MakeMaterial("wood_stack_mat", "Wood"));
        return go;
    }

    /// <summary>A fine wood pile: "New/objects" holds 20 copies of the FineWood item's own mesh, five rows of four by height.</summary>
    private static GameObject WoodFineStack()
    {
        GameObject go = PieceRoot("wood_fine_stack", "$piece_finewoodstack", Piece.PieceCategory.Misc, ("FineWood", 10));
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.8f, 0.6f);
        MeshFilter item = Item("FineWood").GetComponentInChildren<MeshFilter>(true);
        MeshRenderer itemRenderer = item.GetComponent<MeshRenderer>();
        Transform objects = Node("objects", Node("New", go.transform).transform).transform;
        for (int i = 0; i < 20; i++)
        {
            GameObject plank = Model("fine wood (" + (i + 1) + ")", objects, item.sharedMesh, itemRenderer.sharedMaterial);
            plank.transform.localPosition = new Vector3(0f, (i / 4) * 0.16f, (i % 4 - 1.5f) * 0.18f);
        }
        return go;
    }

    /// <summary>A bone stack: "New/new" is one mesh of 32 bones, each 66 vertices and 82 triangles of its own.</summary>
    private static GameObject BoneStack()
    {
        GameObject go = PieceRoot("bone_stack", "$piece_bonestack", Piece.PieceCategory.Misc, ("BoneFragments", 10));
        go.AddComponent<BoxCollider>().size = new Vector3(0.7f, 0.3f, 0.7f);
        var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
        for (int bone = 0; bone < 32; bone++)
        {
            int layer = bone / 8, slot = bone % 8;
            bool across = layer % 2 == 1;
            Vector3 centre = across ? new Vector3((slot - 3.5f) * 0.075f, 0.035f + layer * 0.07f, 0f) : new Vector3(0f, 0.035f + layer * 0.07f, (slot - 3.5f) * 0.075f);
            Vector3 size = across ? new Vector3(0.06f, 0.06f, 0.55f) : new Vector3(0.55f, 0.06f, 0.06f);
            int start = vertices.Count;
            AddBox(vertices, normals, uv, triangles, centre, size);
            // The bone's remaining vertices repeat its corners and its remaining triangles repeat its faces.
            int boxTriangles = triangles.Count;
            for (int v = 24; v < 66; v++) { vertices.Add(vertices[start + (v % 24)]); normals.Add(normals[start + (v % 24)]); uv.Add(uv[start + (v % 24)]); }
            for (int t = 12; t < 82; t++) for (int k = 0; k < 3; k++) triangles.Add(triangles[boxTriangles - 36 + (t % 12) * 3 + k]);
        }
        Mesh mesh = new Mesh { name = "bone_stack" };
        mesh.vertices = vertices.ToArray(); mesh.normals = normals.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = triangles.ToArray();
        mesh.RecalculateBounds();
        Model("new", Node("New", go.transform).transform, mesh, MakeMaterial("bone_stack_mat", "BoneFragments"));
        return go;
    }

    private static GameObject SkullPile()
    {
        GameObject go = PieceRoot("skull_pile", "$piece_skullpile", Piece.PieceCategory.Misc, ("Charredskull", 5));
        go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.4f, 0.6f);
        Model("model", Node("high", go.transform).transform, BoxMesh("skull", (new Vector3(0f, 0.11f, 0f), new Vector3(0.2f, 0.22f, 0.24f))), MakeMaterial("skull_mat", "Charredskull"));
        return go;
    }

    /// <summary>A dvergr crate prop: "new/high" is the body (one Crate_mat material), "new/low" its hidden low-detail copy.</summary>
    private static GameObject DvergrCrate()
    {
        GameObject go = Node("dvergrprops_crate", Holder.transform);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.9f, 1f);
        Transform root = Node("new", go.transform).transform;
        Mesh body = BoxMesh("dvergrprops_crate", (new Vector3(0f, 0.45f, 0f), new Vector3(1f, 0.9f, 1f)));
        Material material = MakeMaterial("Crate_mat", "crate");
        Model("high", root, body, material);
        Model("low", root, body, material).SetActive(false);
        return go;
    }

    private static Recipe MakeRecipe(string name, string item, params (string item, int amount)[] resources)
    {
        return new Recipe
        {
            name = name,
            m_item = Item(item).GetComponent<ItemDrop>(),
            m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Item(r.item).GetComponent<ItemDrop>(), m_amount = r.amount }).ToArray()
        };
    }

    // ---- building blocks ----

    private static GameObject Node(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Model(string name, Transform parent, Mesh mesh, Material material)
    {
        GameObject go = Node(name, parent);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    private static Material MakeMaterial(string name, string tint)
    {
        var material = new Material(s_shader) { name = name };
        material.color = ColorFor(tint);
        return material;
    }

    private static Color ColorFor(string key)
    {
        int hash = key.GetStableHashCode();
        return new Color(0.35f + (hash & 0xFF) / 510f, 0.35f + ((hash >> 8) & 0xFF) / 510f, 0.35f + ((hash >> 16) & 0xFF) / 510f, 1f);
    }

    /// <summary>A readable mesh of separate boxes (each with its own 24 vertices, so boxes share no vertex).</summary>
    internal static Mesh BoxMesh(string name, params (Vector3 centre, Vector3 size)[] boxes)
    {
        var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
        foreach (var (centre, size) in boxes) AddBox(vertices, normals, uv, triangles, centre, size);
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices.ToArray(); mesh.normals = normals.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = triangles.ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void AddBox(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uv, List<int> triangles, Vector3 centre, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Vector3 n in axes)
        {
            // Two directions across the face, chosen so the triangles wind outwards.
            Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 v = Vector3.Cross(n, u);
            int start = vertices.Count;
            foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                Vector3 p = n + u * a + v * b;
                vertices.Add(centre + Vector3.Scale(p, h));
                normals.Add(n);
                uv.Add(new Vector2((a + 1f) * 0.5f, (b + 1f) * 0.5f));
            }
            triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }
    }
}
