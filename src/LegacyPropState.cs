/*
 * LegacyPropState holds every tunable for legacy barrel and crate styling, with defaults, and
 * folds all of them into one Identity string. LegacyPropRefresh keeps the last effective state of
 * a piece and re-reads it every quarter second of unscaled time. When the Identity differs, it
 * asks the PlacedAppearance to redraw.
 */
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal sealed class LegacyPropState
    {
        internal float Scale = 1f;
        internal float Height = 1f;
        internal float Offset;
        internal float FillHeight;
        internal float FillScale = 1f;
        internal float MaskStrength;
        internal float PileScale = 1f;
        internal float PileOffset;
        internal string PlaneSurface = "Neutral fill";
        internal string FitMode = "Automatic";
        internal float MaskFootprint = 1f;
        internal string StrawColour = "Natural";
        internal float StrawTextureScale = 2f;
        internal float StrawBumpStrength = 1f;
        internal float StrawRelief = 0.012f;
        internal float StrawBrightness = 0.85f;
        internal float NestStrength;
        internal float NestHeight = 0.05f;
        internal float NestWidth = 0.35f;
        /// <summary>
        /// All nineteen fields are joined with bars and compared as a whole, so a change in any
        /// field's formatted text triggers a refresh.
        /// </summary>
        internal string Identity => string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|" +
            "{12}|{13}|{14}|{15}|{16}|{17}|{18}", StrawColour, StrawTextureScale, StrawBumpStrength,
            StrawRelief, StrawBrightness, NestStrength, NestHeight, NestWidth, FitMode,
            MaskFootprint, Scale, Height, Offset, FillHeight, FillScale, MaskStrength,
            PileScale, PileOffset, PlaneSurface);
        /// <summary>
        /// A memberwise copy is enough here, because every field is a value type or a string.
        /// </summary>
        internal LegacyPropState Copy() => (LegacyPropState)MemberwiseClone();
    }

    internal sealed class LegacyPropRefresh : MonoBehaviour
    {
        private LegacyPropState observed;
        private PlacedAppearance appearance;
        private float nextCheck;
        /// <summary>
        /// Reuses an existing component. Each call resets the baseline to the current effective
        /// state, falling back to Pile when the piece has no PlacedAppearance.
        /// </summary>
        internal static void Observe(Transform piece)
        {
            var refresh = piece.GetComponent<LegacyPropRefresh>();
            if (!refresh) refresh = piece.gameObject.AddComponent<LegacyPropRefresh>();
            refresh.appearance = piece.GetComponent<PlacedAppearance>();
            refresh.observed = LegacyPropAppearance.Effective(piece, refresh.appearance
                ? refresh.appearance.EditorStyle : "Pile");
        }
        private void Update()
        {
            // Unscaled time keeps the polling going even when the game's time scale is zero.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .25f;
            // While the style is Pile or the appearance is missing, the baseline is left as it
            // was, so a later switch back is compared against the last recorded state.
            if (!appearance || appearance.EditorStyle == "Pile") return;
            var state = LegacyPropAppearance.Effective(transform, appearance.EditorStyle);
            if (observed != null && state.Identity != observed.Identity)
                appearance.ForceAppearanceRefresh();
            observed = state;
        }
    }
}
