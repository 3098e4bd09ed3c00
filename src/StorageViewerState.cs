/*
 * Holds the state and math behind a storage viewer: a persisted hide preference, a visibility
 * policy that separates ordinary viewing from a temporary label mode, helpers that classify
 * building surfaces and clamp points to a player side, an arrow mesh, and an orbit camera state.
 * StorageViewerPolicy takes the stored Hidden value at construction, and label mode forces
 * visibility without touching it. StorageViewerState keeps yaw, pitch and zoom, saves them on
 * EnterLabel and restores them on LeaveLabel. It derives camera distance either from a fixed
 * radius or by projecting an extent box's corners. Clamp and Finite are shared by the math and
 * camera code.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    internal static class StorageViewerPreference
    {
        /// <summary>
        /// Stays null until Bind runs; until then Hidden reads false and writes are dropped.
        /// </summary>
        static ConfigEntry<bool> hidden;

        internal static void Bind(ConfigFile config)
        {
            hidden = config.Bind("Appearance Editor", "Hide storage viewer", false,
                "Client-local viewer preference. Labels temporarily open their preview without changing this preference.");
        }

        internal static bool Hidden
        {
            get { return hidden != null && hidden.Value; }
            // Assigns only when the value differs from the stored one.
            set { if (hidden != null && hidden.Value != value) hidden.Value = value; }
        }
    }

    internal sealed class StorageViewerPolicy
    {
        internal StorageViewerPolicy(bool hidden) { Hidden = hidden; }
        internal bool Hidden, OrdinaryScene = true, LabelScene;
        internal bool LabelMode { get; private set; }

        internal bool Visible { get { return LabelMode || !Hidden; } }
        internal bool Scene { get { return LabelMode ? LabelScene : OrdinaryScene; } }
        /// <summary>
        /// Entering label mode resets LabelScene to false each time, so a label preview starts with
        /// the scene off; leaving label mode keeps OrdinaryScene unchanged.
        /// </summary>
        internal void SetLabelMode(bool value) { if (value && !LabelMode) LabelScene = false; LabelMode = value; }
        /// <summary>
        /// Ignored in label mode, where Visible is forced true anyway.
        /// </summary>
        internal void ToggleVisible() { if (!LabelMode) Hidden = !Hidden; }
        internal void ToggleScene()
        {
            if (LabelMode) LabelScene = !LabelScene;
            else OrdinaryScene = !OrdinaryScene;
        }
    }

    internal static class StorageViewerSceneMath
    {
        internal const float CaptureRadius = 3f, FrameRadius = 1.6f;
        /// <summary>
        /// Case-insensitive substring match, with null treated as empty and so returning false. For
        /// example "Stone_Wall_2" returns true with wall true, while "RampUp" returns true with
        /// wall false.
        /// </summary>
        internal static bool BuildingSurface(string name, out bool wall)
        {
            name = (name ?? "").ToLowerInvariant();
            wall = name.Contains("wall");
            return wall || name.Contains("floor") || name.Contains("stair") || name.Contains("ramp");
        }
        /// <summary>
        /// Scales the horizontal offset back onto a circle of radius limit and clamps height to
        /// half the limit. Example: x=6, z=8, limit 5 gives distance 10, scale 0.5, px=3, pz=4 and
        /// boundary true, and y=4 clamps to 2.5. Returns false for non-finite input, a non-positive
        /// limit, or a point within 0.05 of the vertical axis.
        /// </summary>
        internal static bool PlayerSide(float x, float y, float z, float limit, out float px, out float py, out float pz, out bool boundary)
        {
            px = py = pz = 0f; boundary = false;
            if (!StorageViewerState.Finite(x) || !StorageViewerState.Finite(y) || !StorageViewerState.Finite(z) ||
                !StorageViewerState.Finite(limit) || limit <= 0f) return false;
            double distance = Math.Sqrt((double)x * x + (double)z * z);
            if (distance < 0.05) return false;
            boundary = distance > limit;
            double scale = boundary ? limit / distance : 1.0;
            px = (float)(x * scale); pz = (float)(z * scale);
            py = StorageViewerState.Clamp(y, -limit * 0.5f, limit * 0.5f);
            return true;
        }
        internal static bool CutAway(float x, float y, float z, float cameraX, float cameraY, float cameraZ)
        {
            // Positive dot product, so true for points on the camera side of the origin; the
            // camera vector need not be normalised.
            return (double)x * cameraX + (double)y * cameraY + (double)z * cameraZ > 0.0;
        }
    }

    internal sealed class StorageViewerArrowGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            // Seven vertices outline an upward arrow: the tip at y 14, the outer wings and inner
            // corners at y 2, and a shaft down to y -12.
            var points = new[]
            {
                new Vector2(0, 14), new Vector2(-10, 2), new Vector2(-3, 2),
                new Vector2(-3, -12), new Vector2(3, -12), new Vector2(3, 2), new Vector2(10, 2)
            };
            for (int i = 0; i < points.Length; i++)
                helper.AddVert(new Vector3(points[i].x, points[i].y, 0), color, Vector2.zero);
            // One triangle forms the head from the tip and outer wings, and two form the
            // rectangular shaft.
            helper.AddTriangle(0, 1, 6); helper.AddTriangle(2, 3, 4); helper.AddTriangle(2, 4, 5);
        }
    }

    internal sealed class StorageViewerState
    {
        internal bool Night, HasFrame, FitRequested, IncludeLabel;
        internal float CentreX, CentreY, CentreZ;
        internal float Yaw = 35f, Pitch = 24f, Zoom = 1f;
        internal bool Surroundings = true;
        internal float Radius = 1f;
        internal string FrameKey = "";
        internal float ExtentX = 1f, ExtentY = 1f, ExtentZ = 1f;
        /// <summary>
        /// Ordinary camera pose, saved by EnterLabel for LeaveLabel.
        /// </summary>
        float ordinaryYaw, ordinaryPitch, ordinaryZoom;
        bool labelCamera;

        /// <summary>
        /// The labelCamera guard stops a repeated call from overwriting the saved pose with a label
        /// pose.
        /// </summary>
        internal void EnterLabel() { if (labelCamera) return; ordinaryYaw = Yaw; ordinaryPitch = Pitch; ordinaryZoom = Zoom; labelCamera = true; }
        internal void LeaveLabel() { if (!labelCamera) return; Yaw = ordinaryYaw; Pitch = ordinaryPitch; Zoom = ordinaryZoom; labelCamera = false; FitRequested = true; }
        internal void FitLabelSide(int side, float rotation)
        {
            Fit(); Pitch = 18f;
            // Side 1 adds -90, 2 adds 180 and 3 adds 90; any other side adds 0. Example: rotation
            // 30 with side 2 gives yaw 210.
            Yaw = (Finite(rotation) ? rotation : 0f) + (side == 3 ? 90 : side == 2 ? 180 : side == 1 ? -90 : 0);
        }

        internal void Orbit(float x, float y)
        {
            if (!Finite(x) || !Finite(y)) return;
            // The % operator keeps the sign, so yaw can go negative. Pitch stays between 5 and 85.
            Yaw = (Yaw + x * 0.45f) % 360f; Pitch = Clamp(Pitch - y * 0.35f, 5f, 85f);
        }
        /// <summary>
        /// Zoom is exponential: each unit of delta multiplies it by about 0.67. Delta is clamped to
        /// ±10 and the result to 0.3–3.5.
        /// </summary>
        internal void Scroll(float delta) { if (Finite(delta)) Zoom = Clamp(Zoom * (float)Math.Exp(-Clamp(delta, -10f, 10f) * 0.4f), 0.3f, 3.5f); }
        internal void Fit() { Yaw = 35f; Pitch = 24f; Zoom = 1f; FitRequested = true; }
        internal void FitFromSide(float x, float z)
        {
            Fit();
            if (!Finite(x) || !Finite(z) || (double)x * x + (double)z * z < 0.0001) return;
            // Example: x=1, z=0 gives atan2(-1, -0), which is a yaw of -90.
            Yaw = (float)(Math.Atan2(-x, -z) * 180.0 / Math.PI);
        }

        internal float Distance(float aspect)
        {
            if (IncludeLabel) return ProjectedDistance(aspect, ExtentX, ExtentY, ExtentZ);
            // 17.5 degrees is the vertical half-angle, and the horizontal half-angle comes from it
            // and the aspect.
            double vertical = 17.5 * Math.PI / 180.0;
            double horizontal = Math.Atan(Math.Tan(vertical) * Clamp(aspect, 0.1f, 10f));
            // Fits a radius of 1.12 within the narrower half-angle. At aspect 1, sin 17.5° ≈ 0.30,
            // so the distance is about 3.72 times zoom.
            return (float)(1.12 / Math.Sin(Math.Min(vertical, horizontal))) * Clamp(Zoom, 0.3f, 3.5f);
        }

        internal float ProjectedDistance(float aspect, float ex, float ey, float ez)
        {
            double half = Math.Tan(17.5 * Math.PI / 180.0);
            double horizontal = half * Clamp(aspect, 0.1f, 10f);
            double yaw = Yaw * Math.PI / 180.0, pitch = Pitch * Math.PI / 180.0;
            double cosYaw = Math.Cos(yaw), sinYaw = Math.Sin(yaw), cosPitch = Math.Cos(pitch), sinPitch = Math.Sin(pitch);
            double result = 0.05;
            // The low three bits of i pick the sign of each axis, so all eight box corners are
            // visited.
            for (int i = 0; i < 8; i++)
            {
                double x = ((i & 1) == 0 ? -1.0 : 1.0) * Clamp(ex, 0f, 10f);
                double y = ((i & 2) == 0 ? -1.0 : 1.0) * Clamp(ey, 0f, 10f);
                double z = ((i & 4) == 0 ? -1.0 : 1.0) * Clamp(ez, 0f, 10f);
                double x1 = cosYaw * x - sinYaw * z, z1 = sinYaw * x + cosYaw * z;
                double y2 = cosPitch * y + sinPitch * z1;
                double forward = -sinPitch * y + cosPitch * z1;
                // Gives each corner the distance needed to keep its rotated offset inside the
                // half-field with a 1.12 margin, less its rotated depth. The largest over all
                // corners wins, with a floor of 0.05.
                result = Math.Max(result, Math.Max(Math.Abs(x1) * 1.12 / horizontal - forward,
                                                    Math.Abs(y2) * 1.12 / half - forward));
            }
            return (float)result * Clamp(Zoom, 0.3f, 3.5f);
        }

        internal static float Clamp(float value, float min, float max)
        { if (!Finite(value)) return min; return Math.Max(min, Math.Min(max, value)); }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
