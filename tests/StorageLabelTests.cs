/*
 * Covers storage world labels in two ways. StorageLabelTests edits a label through the appearance
 * editor, then reads back the draft stored on the piece and the text shown on the active world
 * label objects. StorageLabelCodecTests round-trips a draft through StorageLabelCodec, and
 * hand-writes records in older layouts to check how each version is upgraded. It also checks that
 * damaged records fall back to a disabled label named after the material.
 */
using System;
using System.IO;
using System.Linq;
using DynamicStorageMaterials;
using Xunit;
using Object = UnityEngine.Object;

public class StorageLabelTests : Harness
{
    /// <summary>
    /// Single requires exactly one active StorageLabelText on an object with this name, so a
    /// duplicate or missing label fails the test.
    /// </summary>
    private static string WorldText(string name) =>
        Object.FindObjectsOfType<StorageLabelText>().Single(t => t.gameObject.name == name && t.gameObject.activeInHierarchy).Text;

    [Fact]
    public void LabelEditorSavesTheLabelAndTheWorldLabelShowsTextAndCount()
    {
        Run("give FineWood 10", "give Bronze 2", "give Flint 60", "place DSM_MaterialBarrel as s", "store s Flint 37", "close", "key P s");
        Assert.Contains("Position\nAnchor point\n[dropdown] Above barrel · middle", Run("click On", "click Edit label ›", "window"));
        string edited = Run("set Label text = My Flint", "click B", "set Size = 32", "click Back", "click Change text colour ›",
            "set Selected colour = 0.6", "click More effects ›", "click Text halo", "window");
        Assert.Contains("[field] My Flint", edited);
        Assert.Contains("Size\n[dropdown] 32", edited);
        Assert.Contains("[toggle on] Text halo", edited);
        Assert.Contains("Halo strength", edited);

        // Reads the label draft saved on the piece, with Flint as the material it falls back to.
        StorageLabelUiDraft saved = StorageWorldLabel.Read(Host.Piece("s").transform, "Flint");
        Assert.True(saved.Enabled && saved.CustomText && saved.TextHalo && !saved.Bold);
        Assert.Equal(("My Flint", 32, 2), (saved.Text, saved.Size, saved.Side));
        // The colour must have changed from F0D594, the fallback colour that the version 1 case
        // below decodes to.
        Assert.NotEqual("F0D594", saved.Colour);

        Run("key Escape", "store s Flint 3", "close", "frames 40");
        Assert.Equal("My Flint", WorldText("LabelText"));
        // The count shows the 37 stored earlier plus the 3 just added.
        Assert.Equal("40", WorldText("LabelCount"));
        Run("key P s", "click Off", "key Escape", "frames 40");
        // Turning the label off must leave no active label text object anywhere in the scene.
        Assert.DoesNotContain(Object.FindObjectsOfType<StorageLabelText>(), t => t.gameObject.activeInHierarchy);
    }
}

public class StorageLabelCodecTests
{
    /// <summary>A record of an older format: version, flags, text, colour, then the fields that version had.</summary>
    private static string Old(int version, int flags, string text, Action<BinaryWriter> tail)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write((byte)version); w.Write(flags); w.Write(text); w.Write("#00ff8");
        w.Write(1); w.Write(20); w.Write(0); w.Write(2); w.Write(2f); w.Write(.1f); w.Write(1.5f); w.Write(30f); w.Write(25f); w.Write(60f);
        tail(w);
        return Convert.ToBase64String(stream.ToArray());
    }

    [Fact]
    public void CodecReadsEveryVersionAndRefusesDamagedRecords()
    {
        var draft = new StorageLabelUiDraft("Flint") { Enabled = true, Text = "Mine", CustomText = true, Colour = "#a0b0c0", Size = 99, Side = 3, TextHalo = true, Near = 9, Far = 5, FloatingAnchor = 2, ForwardOffset = 1.5f, Bold = false };
        // The round trip normalises values: the colour loses its hash and is uppercased, and size
        // 99 is capped at 36. Near 9 with Far 5 comes back as Far 5 and Near 4, keeping Near below
        // Far.
        StorageLabelUiDraft back = StorageLabelCodec.Decode(StorageLabelCodec.Encode(draft), "Flint");
        Assert.Equal(("Mine", "A0B0C0", 36, 3, 2, 1.5f), (back.Text, back.Colour, back.Size, back.Side, back.FloatingAnchor, back.ForwardOffset));
        Assert.True(back.CustomText && back.TextHalo && !back.Bold);
        Assert.Equal((5f, 4f), (back.Far, back.Near));

        // Version 1: the side comes from the anchor, effects follow "emit light", fade is the old fade flag,
        // and a text equal to the material name is not custom. The colour is invalid and falls back.
        StorageLabelUiDraft v1 = StorageLabelCodec.Decode(Old(1, 1 | 64 | 256, "Obsidian", _ => { }), "Obsidian");
        Assert.Equal(("Obsidian", false, 1, "F0D594"), (v1.Text, v1.CustomText, v1.Side, v1.Colour));
        Assert.True(v1.HDR && v1.IconGlow && !v1.TextHalo && v1.DistanceFade);
        // As in the round trip, Near comes back one below Far, here 20 and 19.
        Assert.Equal((20f, 19f), (v1.Far, v1.Near));

        // Version 6: a stored standard item name is not custom, so it follows the material.
        Action<BinaryWriter> v6 = w => { w.Write(3); w.Write(0); w.Write(40f); w.Write(10f); w.Write(1); w.Write(1.5f); w.Write((byte)0); w.Write(1); };
        // The predicate marks "Stone" as a standard item name, so the text follows the material
        // and becomes "Obsidian".
        Assert.Equal("Obsidian", StorageLabelCodec.Decode(Old(6, 1, "Stone", v6), "Obsidian", t => t == "Stone").Text);
        StorageLabelUiDraft custom = StorageLabelCodec.Decode(Old(6, 1, "Chest", v6), "Obsidian", t => t == "Stone");
        Assert.Equal(("Chest", true, false, 3, 1), (custom.Text, custom.CustomText, custom.DistanceFade, custom.Side, custom.IconPlacement));

        // Unknown versions, unknown flag bits, bad effect bits, trailing bytes and garbage give the defaults.
        foreach (string bad in new[] { Old(8, 1, "X", v6), Old(6, 1 << 10, "X", v6), Old(6, 1, "X", w => { w.Write(3); w.Write(16); }),
                     Old(6, 1, "X", w => { v6(w); w.Write(0); }), "not base64!", "" })
        {
            StorageLabelUiDraft fallback = StorageLabelCodec.Decode(bad, "Obsidian");
            Assert.Equal(("Obsidian", false), (fallback.Text, fallback.Enabled));
        }
    }
}
