/*
 * Drives an HSV colour picker made of a hue slider and a 64×64 saturation/value square. Initialize
 * splits the starting colour into hue, saturation and value, builds the hue strip and the first
 * square texture, and wires the slider. Slider moves repaint the square for the new hue. Pointer
 * presses and drags set saturation from x and value from y. Each edit goes through Publish, which
 * updates the swatch and marker and then passes the swatch colour to the callback. Edits are
 * ignored whenever the canEdit delegate is missing or returns false. Both textures belong to this
 * component and are destroyed with it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    internal sealed class StorageColourPicker : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        /// <summary>
        /// One buffer is reused for every repaint of the square, so hue changes allocate no new
        /// pixel arrays.
        /// </summary>
        private readonly Color[] pixels = new Color[64 * 64];
        private Texture2D square;
        private Texture2D strip;
        private RawImage area;
        private RectTransform marker;
        private Image swatch;
        private Action<Color> changed;
        private Func<bool> allowed;
        private float hue, saturation, value;

        internal void Initialize(RawImage sv, Slider slider, RawImage hueBar, Image preview, RectTransform point,
            Color initial, Action<Color> callback, Func<bool> canEdit)
        {
            area = sv;
            marker = point;
            swatch = preview;
            changed = callback;
            allowed = canEdit;
            Color.RGBToHSV(initial, out hue, out saturation, out value);
            square = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "DSM_ColourSquare", wrapMode = TextureWrapMode.Clamp };
            strip = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "DSM_HueStrip", wrapMode = TextureWrapMode.Clamp };
            Color[] huePixels = new Color[256];
            // Dividing by 255 puts hue 0 on the first pixel and hue 1 on the last, so both ends of
            // the strip are red.
            for (int index = 0; index < 256; index++) huePixels[index] = Color.HSVToRGB((float)index / 255f, 1f, 1f);
            strip.SetPixels(huePixels);
            strip.Apply();
            hueBar.texture = strip;
            hueBar.raycastTarget = false;
            area.texture = square;
            // Sets the starting hue without firing onValueChanged, so setup does not publish a
            // colour.
            slider.SetValueWithoutNotify(hue);
            slider.onValueChanged.AddListener(delegate(float v)
            {
                if (allowed == null || !allowed()) return;
                hue = v;
                RefreshSquare();
                Publish();
            });
            RefreshSquare();
            // Setup ends with Show rather than Publish, so the callback is not invoked for the
            // initial colour.
            Show();
        }
        private void RefreshSquare()
        {
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                    pixels[y * 64 + x] = Color.HSVToRGB(hue, (float)x / 63f, (float)y / 63f);
            }
            square.SetPixels(pixels);
            square.Apply();
        }
        public void OnPointerDown(PointerEventData data) { Pick(data); }
        public void OnDrag(PointerEventData data) { Pick(data); }
        private void Pick(PointerEventData data)
        {
            if (allowed == null || !allowed()) return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)area.transform, data.position, data.pressEventCamera, out local)) return;
            Rect rect = ((RectTransform)area.transform).rect;
            // Example: a rect 200 wide starting at xMin -100 with the press at local x 50 gives
            // saturation 150/200 = 0.75; presses past an edge clamp to 0 or 1.
            saturation = Mathf.Clamp01((local.x - rect.xMin) / rect.width);
            value = Mathf.Clamp01((local.y - rect.yMin) / rect.height);
            Publish();
        }
        private void Show()
        {
            swatch.color = Color.HSVToRGB(hue, saturation, value);
            RectTransform rect = (RectTransform)area.transform;
            // The marker is offset from the rect centre: saturation 0.75 on a width of 200 gives x
            // = 50.
            marker.anchoredPosition = new Vector2((saturation - 0.5f) * rect.rect.width, (value - 0.5f) * rect.rect.height);
        }
        /// <summary>
        /// The callback receives the same HSV colour just written to the swatch.
        /// </summary>
        private void Publish() { Show(); if (changed != null) changed(swatch.color); }
        private void OnDestroy()
        {
            if (square) Destroy(square);
            if (strip) Destroy(strip);
        }
    }
}
