/*
 * Converts label settings to a compact base64 binary record and back, and computes label opacity
 * from distance. Normalized works on a copy and brings every field into its allowed range. Encode
 * normalises first, then writes a version-7 record in a fixed field order. Decode reads versions 1
 * to 7 and fills fields that older versions lacked from older fields. It returns defaults built
 * from defaultName for malformed, oversized or overlong input, and normalises whatever it accepts.
 * Alpha applies the enabled flag and the near/far distance fade.
 */
using System;
using System.IO;
using System.Text;

namespace DynamicStorageMaterials
{
    internal static class StorageLabelCodec
    {
        internal static StorageLabelUiDraft Normalized(StorageLabelUiDraft value)
        {
            StorageLabelUiDraft draft = value.Copy();
            draft.Text = draft.Text ?? "";
            // Text longer than 100 UTF-16 characters is cut to its first 100.
            if (draft.Text.Length > 100) draft.Text = draft.Text.Substring(0, 100);
            // Spaces and a leading '#' are stripped and the rest upper-cased: " #a1b2c3" becomes
            // "A1B2C3". Anything not exactly six hex digits gets the fallback colour.
            string colour = (draft.Colour ?? "").Trim().TrimStart('#').ToUpperInvariant();
            bool valid = colour.Length == 6;
            foreach (char character in colour) if (!Uri.IsHexDigit(character)) valid = false;
            draft.Colour = valid ? colour : "F0D594";
            draft.FloatingAnchor = Math.Max(0, Math.Min(3, draft.FloatingAnchor));
            draft.IconPlacement = Math.Max(0, Math.Min(3, draft.IconPlacement));
            draft.IconScale = StorageViewerState.Clamp(draft.IconScale, .5f, 3f);
            draft.CountScale = StorageViewerState.Clamp(draft.CountScale, .5f, 3f);
            draft.ForwardOffset = StorageViewerState.Clamp(draft.ForwardOffset, -2f, 2f);
            draft.Font = Math.Max(0, Math.Min(2, draft.Font));
            draft.Size = Math.Max(16, Math.Min(36, draft.Size));
            draft.Alignment = Math.Max(0, Math.Min(2, draft.Alignment));
            draft.Anchor = Math.Max(0, Math.Min(4, draft.Anchor));
            draft.Side = Math.Max(0, Math.Min(3, draft.Side));
            draft.Tilt = StorageViewerState.Clamp(draft.Tilt, 0f, 60f);
            draft.Scale = StorageViewerState.Clamp(draft.Scale, .5f, 5f);
            draft.Offset = StorageViewerState.Clamp(draft.Offset, -.3f, .5f);
            draft.Height = StorageViewerState.Clamp(draft.Height, .3f, 2.5f);
            draft.Far = StorageViewerState.Clamp(draft.Far, 2f, 20f);
            // Far is bounded first because Near's upper bound is Far - 1, keeping Near at least
            // one unit closer. With Far 2, Near can only be 1, and Alpha's divisor stays above
            // zero.
            draft.Near = StorageViewerState.Clamp(draft.Near, 1f, draft.Far - 1f);
            draft.LightStrength = StorageViewerState.Clamp(draft.LightStrength, 0f, 100f);
            draft.HaloStrength = StorageViewerState.Clamp(draft.HaloStrength, 0f, 100f);
            return draft;
        }
        internal static string Encode(StorageLabelUiDraft value)
        {
            StorageLabelUiDraft draft = Normalized(value);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Version byte; Decode accepts 1 through 7.
                writer.Write((byte)7);
                // Ten flags in bits 1 through 512; Decode rejects any set bit outside that 1023
                // mask.
                int flags = (draft.Enabled ? 1 : 0) | (draft.Bold ? 2 : 0) | (draft.Italic ? 4 : 0)
                    | (draft.Underline ? 8 : 0) | (draft.Icon ? 16 : 0) | (draft.Count ? 32 : 0)
                    | (draft.EmitLight ? 64 : 0) | (draft.Outline ? 128 : 0) | (draft.Fade ? 256 : 0)
                    | (draft.FacePlayer ? 512 : 0);
                writer.Write(flags);
                // BinaryWriter prefixes each string with its UTF-8 byte length, which
                // BinaryReader.ReadString expects.
                writer.Write(draft.Text);
                writer.Write(draft.Colour);
                writer.Write(draft.Font);
                writer.Write(draft.Size);
                writer.Write(draft.Alignment);
                writer.Write(draft.Anchor);
                writer.Write(draft.Scale);
                writer.Write(draft.Offset);
                writer.Write(draft.Height);
                writer.Write(draft.Far);
                writer.Write(draft.Near);
                writer.Write(draft.LightStrength);
                writer.Write(draft.Side);
                // Four effect bits; Decode rejects anything outside mask 15.
                int effects = (draft.HDR ? 1 : 0) | (draft.TextHalo ? 2 : 0) | (draft.IconGlow ? 4 : 0)
                    | (draft.IconHalo ? 8 : 0);
                writer.Write(effects);
                writer.Write(draft.HaloStrength);
                writer.Write(draft.Tilt);
                writer.Write(draft.IconPlacement);
                writer.Write(draft.IconScale);
                // BinaryWriter stores a bool as one byte of 0 or 1, which Decode reads with
                // ReadByte.
                writer.Write(draft.DistanceFade);
                writer.Write(draft.FloatingAnchor);
                writer.Write(draft.CountScale);
                writer.Write(draft.ForwardOffset);
                writer.Write(draft.CustomText);
                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }
        internal static StorageLabelUiDraft Decode(string encoded, string defaultName, Func<string, bool> isStandardName = null)
        {
            StorageLabelUiDraft defaults = new StorageLabelUiDraft(defaultName);
            // Null, empty or over 2048 characters returns defaults before any base64 decoding.
            if (String.IsNullOrEmpty(encoded) || encoded.Length > 2048) return defaults;
            try
            {
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(encoded)))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    int version = reader.ReadByte();
                    if (version < 1 || version > 7) return defaults;
                    int flags = reader.ReadInt32();
                    if ((flags & ~1023) != 0) return defaults;
                    // Text is the first string after the flags and goes to the constructor.
                    StorageLabelUiDraft value = new StorageLabelUiDraft(reader.ReadString())
                    {
                        Enabled = (flags & 1) != 0, Bold = (flags & 2) != 0, Italic = (flags & 4) != 0,
                        Underline = (flags & 8) != 0, Icon = (flags & 16) != 0, Count = (flags & 32) != 0,
                        EmitLight = (flags & 64) != 0, Outline = (flags & 128) != 0, Fade = (flags & 256) != 0,
                        FacePlayer = (flags & 512) != 0,
                        Colour = reader.ReadString(), Font = reader.ReadInt32(), Size = reader.ReadInt32(),
                        Alignment = reader.ReadInt32(), Anchor = reader.ReadInt32(), Scale = reader.ReadSingle(),
                        Offset = reader.ReadSingle(), Height = reader.ReadSingle(), Far = reader.ReadSingle(),
                        Near = reader.ReadSingle(), LightStrength = reader.ReadSingle()
                    };
                    // Version 1 had no Side, so it is derived from Anchor: 1 gives 3, 2 gives 1, 3
                    // gives 2, anything else gives 0.
                    value.Side = version >= 2 ? reader.ReadInt32()
                        : value.Anchor == 1 ? 3 : value.Anchor == 2 ? 1 : value.Anchor == 3 ? 2 : 0;
                    if (version >= 3)
                    {
                        int effects = reader.ReadInt32();
                        if ((effects & ~15) != 0) return defaults;
                        value.HDR = (effects & 1) != 0;
                        value.TextHalo = (effects & 2) != 0;
                        value.IconGlow = (effects & 4) != 0;
                        value.IconHalo = (effects & 8) != 0;
                        value.HaloStrength = reader.ReadSingle();
                    }
                    else
                    {
                        // Before version 3, HDR and icon glow follow EmitLight, halos are off, and
                        // halo strength keeps the constructor's value.
                        value.HDR = value.EmitLight;
                        value.TextHalo = false;
                        value.IconGlow = value.EmitLight;
                        value.IconHalo = false;
                    }
                    if (version >= 4) value.Tilt = reader.ReadSingle();
                    else value.Anchor = Math.Min(3, value.Anchor);
                    if (version >= 5) { value.IconPlacement = reader.ReadInt32(); value.IconScale = reader.ReadSingle(); }
                    if (version >= 6)
                    {
                        int distanceFade = reader.ReadByte();
                        if (distanceFade > 1) return defaults;
                        value.DistanceFade = distanceFade != 0;
                        value.FloatingAnchor = reader.ReadInt32();
                    }
                    else value.DistanceFade = value.Fade;
                    if (version >= 7)
                    {
                        value.CountScale = reader.ReadSingle();
                        value.ForwardOffset = reader.ReadSingle();
                        int custom = reader.ReadByte();
                        if (custom > 1) return defaults;
                        value.CustomText = custom != 0;
                    }
                    else value.CustomText = !String.Equals(value.Text, defaultName, StringComparison.Ordinal);
                    // Bytes left over make the whole record invalid, so a record must be consumed
                    // exactly.
                    if (stream.Position != stream.Length) return defaults;
                    // Older records whose text passes isStandardName are also treated as not
                    // custom.
                    if (version < 7 && isStandardName != null && isStandardName(value.Text)) value.CustomText = false;
                    // Non-custom text is replaced by defaultName, or "Material" when that is null.
                    if (!value.CustomText) value.Text = defaultName ?? "Material";
                    if (stream.Position != stream.Length) return defaults;
                    // Out-of-range numbers read from the record are pulled into range here rather
                    // than rejected.
                    return Normalized(value);
                }
            }
            catch (Exception error) when (error is FormatException || error is IOException || error is ArgumentException)
            {
                return defaults;
            }
        }
        /// <summary>
        /// Opacity is 0 when disabled or at a non-finite distance, 1 without distance fade, and
        /// otherwise falls linearly from 1 at Near to 0 at Far. With Near 4 and Far 12, distance 8
        /// gives (12-8)/8 = 0.5, and distance 2 clamps to 1.
        /// </summary>
        internal static float Alpha(StorageLabelUiDraft value, float distance)
        {
            if (!value.Enabled || !StorageViewerState.Finite(distance)) return 0f;
            if (!value.DistanceFade) return 1f;
            return StorageViewerState.Clamp((value.Far - distance) / (value.Far - value.Near), 0f, 1f);
        }
    }
}
