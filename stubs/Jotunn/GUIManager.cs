// Stand-in for Jotunn: GUIManager (the CustomGUIFront canvas, wood panels, input blocking, the game's UI colours and fonts).
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static GUIManager instance;
        public static GUIManager Instance => instance ??= new GUIManager();

        /// <summary>True when the game runs without graphics (a dedicated server); set by the host.</summary>
        public static bool Headless { get; set; }
        public static bool IsHeadless() => Headless;

        /// <summary>Set by BlockInput; the game reads it to ignore player input while a mod window is open.</summary>
        public static bool IsInputBlocked { get; private set; }
        public static void BlockInput(bool state) => IsInputBlocked = state;

        private static GameObject front;

        /// <summary>Root for mod windows drawn in front of the game's UI: a GameObject with a Canvas, made on first use.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (!front)
                {
                    front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    Canvas canvas = front.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 1;
                    Object.DontDestroyOnLoad(front);
                }
                return front;
            }
        }

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(0.9f, 0.85f, 0.75f, 1f);

        private Font averiaSerif, averiaSerifBold;
        /// <summary>The game's AveriaSerifLibre fonts when loaded, else plain fonts of those names.</summary>
        public Font AveriaSerif => averiaSerif ? averiaSerif : averiaSerif = FindFont("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold => averiaSerifBold ? averiaSerifBold : averiaSerifBold = FindFont("AveriaSerifLibre-Bold");

        private static Font FindFont(string name) => Utils.LoadedObjects.Find<Font>(name) ?? new Font { name = name };

        private Sprite woodpanel;

        /// <summary>A wood-textured panel (RectTransform + Image) under parent; draggable panels move with the pointer.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            if (!woodpanel)
            {
                woodpanel = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                woodpanel.name = "woodpanel_trophys";
            }
            panel.GetComponent<Image>().sprite = woodpanel;
            if (draggable) panel.AddComponent<GUI.DragWindowCntrl>();
            return panel;
        }
    }
}

namespace Jotunn.GUI
{
    /// <summary>Moves its window by the pointer's drag delta.</summary>
    public partial class DragWindowCntrl : MonoBehaviour, IDragHandler
    {
        public void OnDrag(PointerEventData eventData) => ((RectTransform)transform).anchoredPosition += eventData.delta;
    }
}
