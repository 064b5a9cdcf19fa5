using HPBarheim.Config;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Util
{
    /// <summary>
    /// Canvas and widget construction shared by the boss and enemy views.
    /// </summary>
    internal static class UiFactory
    {
        /// <summary>A bare screen-space overlay canvas that survives scene changes.</summary>
        public static Canvas CreateOverlayCanvas(string name, int sortingOrder)
        {
            GameObject go = new GameObject(name);
            // Kept across scene loads, so callers create each canvas once and reuse it.
            Object.DontDestroyOnLoad(go);

            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            // Fixed 1920x1080 reference with match 0.5, so the UI keeps its
            // relative size at every resolution.
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Match 0.5 blends width and height scaling: at 3840x1080 the scale factor is
            // sqrt(2*1)≈1.41 rather than 2 or 1.
            scaler.matchWidthOrHeight = 0.5f;

            // GraphicRaycaster deliberately omitted: overlay never blocks input.
            Diagnostics.Canvases.Add(canvas);
            return canvas;
        }

        /// <summary>Re-applies a config driven sorting order (offset is view-local layering).</summary>
        public static void SyncOrder(Canvas canvas, int offset)
        {
            int desired = HPConfig.CanvasSortingOrder.Value + offset;
            // Assigning only on change avoids re-sorting canvases each frame when called per tick.
            if (canvas.sortingOrder != desired) canvas.sortingOrder = desired;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Image on its own rect that never catches raycasts.</summary>
        public static Image Solid(string name, Transform parent, out RectTransform rt)
        {
            rt = Rect(name, parent);
            Image img = rt.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            return img;
        }

        public static void Inflate(RectTransform rt, float amount, float ox = 0f, float oy = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Stretches to the parent and grows every edge by amount; ox/oy shift the whole rect,
            // e.g. amount 2 with ox 1 gives offsets (-1,-2) and (3,2).
            rt.offsetMin = new Vector2(-amount + ox, -amount + oy);
            rt.offsetMax = new Vector2(amount + ox, amount + oy);
        }

        /// <summary>TMP added while its GameObject is inactive, so it only initialises once the font is set.</summary>
        public static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font)
        {
            RectTransform rt = Rect(name, parent);
            // Deactivated so TextMeshProUGUI does not initialise before its font is assigned.
            rt.gameObject.SetActive(false);

            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;

            // Reactivating here means callers always receive an active text object.
            rt.gameObject.SetActive(true);
            return t;
        }
    }
}
