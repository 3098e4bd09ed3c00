// Stand-in for Unity UI: RectTransform (anchors, pivot, size and the rect they give), RectTransformUtility and Canvas. No layout.
using System.Collections.Generic;

namespace UnityEngine
{
    // The local position is the stored value; anchoredPosition is the pivot's offset from the anchor reference point
    // (the anchors lerped by the pivot inside the parent rect). Changing a rect keeps the anchored positions of the
    // element and of everything under it, as the engine does.
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);

        protected RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set => Reshape(() => m_AnchorMin = value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => Reshape(() => m_AnchorMax = value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => Reshape(() => m_SizeDelta = value); }
        public Vector2 pivot { get => m_Pivot; set => Reshape(() => m_Pivot = value); }

        public Vector2 anchoredPosition
        {
            get { var p = localPosition; var r = AnchorReference(); return new Vector2(p.x - r.x, p.y - r.y); }
            set { var r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { var r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, value.z); }
        }

        // Offsets of the rect's lower-left and upper-right corners from their anchors.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { var d = value - offsetMin; sizeDelta = m_SizeDelta - d; anchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { var d = value - offsetMax; sizeDelta = m_SizeDelta + d; anchoredPosition += Vector2.Scale(d, m_Pivot); }
        }

        // The rect in this transform's local space: the anchors' share of the parent size plus sizeDelta, placed by the pivot.
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentSize(), m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parent = ParentSize();
            var s = m_SizeDelta;
            if (axis == Axis.Horizontal) s.x = size - parent.x * (m_AnchorMax.x - m_AnchorMin.x);
            else s.y = size - parent.y * (m_AnchorMax.y - m_AnchorMin.y);
            sizeDelta = s;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            var r = p.rect;
            var anchor = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return r.min + Vector2.Scale(r.size, anchor);
        }

        void Reshape(System.Action change)
        {
            var kept = new List<(RectTransform rt, Vector2 position)>();
            Collect(this, kept);
            change();
            foreach (var (rt, position) in kept) rt.anchoredPosition = position;
        }
        static void Collect(Transform t, List<(RectTransform, Vector2)> kept)
        {
            if (t is RectTransform rt) kept.Add((rt, rt.anchoredPosition));
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), kept);
        }
    }

    public static class RectTransformUtility
    {
        // Without a camera (an overlay canvas) screen pixels are world x/y; with one, the camera's projection.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // The screen point's ray meets the rect's plane; false when the ray runs parallel to it.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origin, direction;
            if (cam == null) { origin = new Vector3(screenPoint.x, screenPoint.y, -100f); direction = Vector3.forward; }
            else
            {
                // Screen x and y are scaled by the pixel width and height only, so a camera whose
                // viewport does not start at the screen corner gets a shifted ray; Unity's
                // ScreenPointToRay takes the viewport offset into account.
                float x = screenPoint.x / cam.pixelWidth * 2f - 1f, y = screenPoint.y / cam.pixelHeight * 2f - 1f;
                if (cam.orthographic)
                {
                    origin = cam.transform.TransformPoint(new Vector3(x * cam.orthographicSize * cam.aspect, y * cam.orthographicSize, 0f));
                    direction = cam.transform.forward;
                }
                else
                {
                    float t = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                    origin = cam.transform.position;
                    direction = cam.transform.TransformDirection(new Vector3(x * t * cam.aspect, y * t, 1f).normalized);
                }
            }
            var normal = rect.rotation * Vector3.back;
            float along = Vector3.Dot(direction, normal);
            if (Mathf.Abs(along) < 1e-6f) return false;
            // Unlike Unity, which casts the ray with Plane.Raycast and gives false for a plane
            // behind the ray's origin, this stub keeps a negative distance, so a rect behind the
            // camera still reports a hit.
            worldPoint = origin + direction * (Vector3.Dot(rect.position - origin, normal) / along);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // A root overlay canvas covers the screen: its RectTransform is sized to Screen / scaleFactor, centred on
    // the screen and scaled by scaleFactor (updated when its mode or scale is set and by ForceUpdateCanvases).
    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        RenderMode m_RenderMode;
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; FitToScreen(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.0001f, value); FitToScreen(); } }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        public Canvas rootCanvas
        {
            get
            {
                var all = GetComponentsInParent<Canvas>(true);
                return all.Length > 0 ? all[all.Length - 1] : this;
            }
        }
        public bool isRootCanvas => rootCanvas == this;

        public static void ForceUpdateCanvases()
        {
            foreach (var canvas in FindObjectsOfType<Canvas>()) canvas.FitToScreen();
        }

        void FitToScreen()
        {
            // Only a root overlay canvas is placed. Unity also fits a Screen Space - Camera canvas
            // to worldCamera at planeDistance, and treats one with no camera as an overlay; this
            // stub does neither.
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || !(transform is RectTransform rt) || !isRootCanvas) return;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height) / m_ScaleFactor;
            rt.localScale = Vector3.one * m_ScaleFactor;
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }
}
