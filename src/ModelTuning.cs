/*
 * Moves per-model appearance settings between MaterialBarrelAppearanceState, AppearanceSnapshot
 * objects and ZDO keys formed from a prefix plus a field name. It also turns those settings into
 * rotations, size factors and layout offsets. Reads clamp every value into its range. Writes skip
 * keys still at their default unless the stored key already holds a non-default value. Rotation
 * and Size take their per-item variation from MaterialFabricStackMath, using the item id, an index
 * and the constants 21 and 22.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>Per-model rotation, scale variation, layout spread, strap and wood-pattern settings, with their persistence.</summary>
    internal static class ModelTuning
    {
        /// <summary>
        /// Joins all twelve snapshot values with '|' using the invariant culture, with floats in
        /// round-trip "R" format. Two snapshots therefore give the same string only when every
        /// value matches.
        /// </summary>
        internal static string Identity(AppearanceSnapshot v)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return string.Join("|", new[] {
                v.LayoutWidth.ToString("R", c), v.LayoutDepth.ToString("R", c),
                v.ModelPitch.ToString("R", c), v.ModelYaw.ToString("R", c), v.ModelRoll.ToString("R", c),
                v.ModelScaleVariation.ToString("R", c), v.ModelReverseChance.ToString("R", c), v.StrapOuterRotation.ToString("R", c),
                v.WoodBottomLogs.ToString(c), v.WoodRows.ToString(c), v.WoodTwist.ToString("R", c), v.WoodStagger.ToString("R", c) });
        }

        /// <summary>
        /// Checks only rotation, scale variation and reverse chance; layout, strap and wood values
        /// are ignored. AdjustStages returns early when this is true.
        /// </summary>
        internal static bool Neutral(AppearanceSnapshot v)
        {
            return v.ModelPitch == 0 && v.ModelYaw == 0 && v.ModelRoll == 0 && v.ModelScaleVariation == 0 && v.ModelReverseChance == 0;
        }

        internal static bool LayoutNeutral(AppearanceSnapshot v)
        {
            return v.LayoutWidth == 1 && v.LayoutDepth == 1;
        }

        /// <summary>
        /// Example: width 2 and depth 0.5 map (1, 3, 1) to (2, 3, 0.5); Y is never changed.
        /// </summary>
        internal static Vector3 LayoutPoint(Vector3 point, AppearanceSnapshot v)
        {
            return new Vector3(point.x * Mathf.Clamp(v.LayoutWidth, .1f, 4), point.y,
                point.z * Mathf.Clamp(v.LayoutDepth, .1f, 4));
        }

        /// <summary>
        /// Resets to the same defaults Read falls back to: 1 for layout, 180 for strap rotation and
        /// 0 for everything else.
        /// </summary>
        internal static void Clear(AppearanceSnapshot v)
        {
            v.LayoutWidth = 1; v.LayoutDepth = 1;
            v.ModelPitch = 0; v.ModelYaw = 0; v.ModelRoll = 0;
            v.ModelScaleVariation = 0; v.ModelReverseChance = 0;
            v.StrapOuterRotation = 180f;
            v.WoodBottomLogs = 0;
            v.WoodRows = 0;
            v.WoodTwist = 0;
            v.WoodStagger = 0;
        }

        /// <summary>
        /// Copy is the reverse of this; both must list the same fields, or a round trip through a
        /// snapshot drops the missing one.
        /// </summary>
        internal static AppearanceSnapshot From(MaterialBarrelAppearanceState v)
        {
            return new AppearanceSnapshot { LayoutWidth = v.LayoutWidth, LayoutDepth = v.LayoutDepth,
                ModelPitch = v.ModelPitch, ModelYaw = v.ModelYaw, ModelRoll = v.ModelRoll,
                ModelScaleVariation = v.ModelScaleVariation, ModelReverseChance = v.ModelReverseChance,
                StrapOuterRotation = v.StrapOuterRotation, WoodBottomLogs = v.WoodBottomLogs, WoodRows = v.WoodRows, WoodTwist = v.WoodTwist, WoodStagger = v.WoodStagger };
        }

        internal static void Copy(AppearanceSnapshot v, MaterialBarrelAppearanceState target)
        {
            target.LayoutWidth = v.LayoutWidth; target.LayoutDepth = v.LayoutDepth;
            target.ModelPitch = v.ModelPitch; target.ModelYaw = v.ModelYaw;
            target.ModelRoll = v.ModelRoll; target.ModelScaleVariation = v.ModelScaleVariation;
            target.ModelReverseChance = v.ModelReverseChance;
            target.StrapOuterRotation = v.StrapOuterRotation;
            target.WoodBottomLogs = v.WoodBottomLogs;
            target.WoodRows = v.WoodRows;
            target.WoodTwist = v.WoodTwist;
            target.WoodStagger = v.WoodStagger;
        }

        /// <summary>
        /// Missing keys read as 0, and stored values are clamped into 0..maximum.
        /// </summary>
        internal static int ReadCount(ZDO z, string prefix, string field, int maximum)
        {
            return Mathf.Clamp(z.GetInt(prefix + field, 0), 0, maximum);
        }

        internal static float ReadFloat(ZDO z, string prefix, string field, float min, float max, float fallback = 0f)
        {
            return Mathf.Clamp(z.GetFloat(prefix + field, fallback), min, max);
        }

        /// <summary>
        /// Every value is clamped on read, so out-of-range stored data cannot reach the snapshot.
        /// Layout falls back to 1 and strap rotation to 180 when absent.
        /// </summary>
        internal static void Read(ZDO z, string prefix, AppearanceSnapshot v)
        {
            v.LayoutWidth = ReadFloat(z, prefix, "LayoutWidth", .1f, 4, 1);
            v.LayoutDepth = ReadFloat(z, prefix, "LayoutDepth", .1f, 4, 1);
            v.ModelPitch = ReadFloat(z, prefix, "ModelPitch", -180, 180);
            v.ModelYaw = ReadFloat(z, prefix, "ModelYaw", -180, 180);
            v.ModelRoll = ReadFloat(z, prefix, "ModelRoll", -180, 180);
            v.ModelScaleVariation = ReadFloat(z, prefix, "ModelScaleVariation", 0, 50);
            v.ModelReverseChance = ReadFloat(z, prefix, "ModelReverseChance", 0, 100);
            v.StrapOuterRotation = ReadFloat(z, prefix, "StrapOuterRotation", 0, 360,
                180f);
            v.WoodBottomLogs = ReadCount(z, prefix, "WoodBottomLogs", MaterialLogLayoutMath.MaximumAcross);
            v.WoodRows = ReadCount(z, prefix, "WoodRows", MaterialLogLayoutMath.MaximumRows);
            v.WoodTwist = ReadFloat(z, prefix, "WoodTwist", 0, 100);
            v.WoodStagger = ReadFloat(z, prefix, "WoodStagger", 0, 100);
        }

        internal static void Write(ZDO z, string prefix, AppearanceSnapshot v)
        {
            // A strap or wood key is written only when the new value differs from its default or
            // the stored one already does. A default can therefore overwrite a stored non-default,
            // while untouched objects gain no keys.
            if (v.StrapOuterRotation != 180f ||
                z.GetFloat(prefix + "StrapOuterRotation", 180) != 180f)
                z.Set(prefix + "StrapOuterRotation", Mathf.Clamp(v.StrapOuterRotation, 0, 360));
            if (v.WoodBottomLogs != 0 || z.GetInt(prefix + "WoodBottomLogs", 0) != 0)
                z.Set(prefix + "WoodBottomLogs", Mathf.Clamp(v.WoodBottomLogs, 0, MaterialLogLayoutMath.MaximumAcross));
            if (v.WoodRows != 0 || z.GetInt(prefix + "WoodRows", 0) != 0)
                z.Set(prefix + "WoodRows", Mathf.Clamp(v.WoodRows, 0, MaterialLogLayoutMath.MaximumRows));
            if (v.WoodTwist != 0 || z.GetFloat(prefix + "WoodTwist", 0) != 0)
                z.Set(prefix + "WoodTwist", Mathf.Clamp(v.WoodTwist, 0, 100));
            if (v.WoodStagger != 0 || z.GetFloat(prefix + "WoodStagger", 0) != 0)
                z.Set(prefix + "WoodStagger", Mathf.Clamp(v.WoodStagger, 0, 100));
            // The rotation, scale and layout group is skipped while everything is neutral and
            // Present was never set. Once Present is 1, every later write stores all seven values,
            // so a reset to neutral persists.
            if (Neutral(v) && LayoutNeutral(v) && z.GetInt(prefix + "Present", 0) == 0) return;
            z.Set(prefix + "LayoutWidth", Mathf.Clamp(v.LayoutWidth, .1f, 4));
            z.Set(prefix + "LayoutDepth", Mathf.Clamp(v.LayoutDepth, .1f, 4));
            z.Set(prefix + "ModelPitch", Mathf.Clamp(v.ModelPitch, -180, 180));
            z.Set(prefix + "ModelYaw", Mathf.Clamp(v.ModelYaw, -180, 180));
            z.Set(prefix + "ModelRoll", Mathf.Clamp(v.ModelRoll, -180, 180));
            z.Set(prefix + "ModelScaleVariation", Mathf.Clamp(v.ModelScaleVariation, 0, 50));
            z.Set(prefix + "ModelReverseChance", Mathf.Clamp(v.ModelReverseChance, 0, 100));
            z.Set(prefix + "Present", 1);
        }

        internal static Quaternion Rotation(AppearanceSnapshot v, string id, int index, float chance)
        {
            Quaternion q = Quaternion.Euler(v.ModelPitch, v.ModelYaw, v.ModelRoll);
            // The chance is clamped to 0..100 and compared with Unit scaled by 100. A reversal
            // puts a 180° Y turn in front of q, applying it about the parent's up axis after the
            // tuned rotation.
            bool reverse = MaterialFabricStackMath.Unit(id, index, 21) * 100 < Mathf.Clamp(chance, 0, 100);
            return (reverse ? Quaternion.Euler(0, 180, 0) : Quaternion.identity) * q;
        }

        /// <summary>
        /// Returns 1 when variation is off. Otherwise it builds count factors of 1 + Signed ×
        /// range, where range is the percent clamped to 50 and divided by 100, for example 0.2 for
        /// 20. The factors are sorted largest first and the one at index is returned, so earlier
        /// indices get larger models. The factors depend on id and i, so every index of one id
        /// draws from the same set.
        /// </summary>
        internal static float Size(string id, int index, int count, float percent)
        {
            if (percent <= 0) return 1;
            float[] factors = new float[count];
            float range = Mathf.Clamp(percent, 0, 50) / 100;
            for (int i = 0; i < count; i++) factors[i] = 1 + MaterialFabricStackMath.Signed(id, i, 22) * range;
            Array.Sort(factors); Array.Reverse(factors);
            return factors[index];
        }

        /// <summary>
        /// Applies the tuning rotation and size to each stage, then moves it so its bounds center
        /// in the parent returns to where it was before. Stages whose bounds can't be measured are
        /// left unchanged.
        /// </summary>
        internal static void AdjustStages(string id, List<Transform> stages, AppearanceSnapshot tuning)
        {
            if (Neutral(tuning)) return;
            for (int i = 0; i < stages.Count; i++)
            {
                Transform stage = stages[i];
                Bounds old;
                if (!MaterialBarrelAppearance.TryBoundsIn(stage, stage.parent, out old)) continue;
                // Pre-multiplying turns the stage in its parent's frame, on top of its existing
                // rotation.
                stage.localRotation = Rotation(tuning, id, i, tuning.ModelReverseChance) * stage.localRotation;
                stage.localScale *= Size(id, i, stages.Count, tuning.ModelScaleVariation);
                Bounds current;
                if (MaterialBarrelAppearance.TryBoundsIn(stage, stage.parent, out current))
                    stage.localPosition += old.center - current.center;
            }
        }
    }
}
