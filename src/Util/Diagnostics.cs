/*
 * Writes a display and canvas report to the log for debugging rendering problems. Callers check
 * Due first: it answers true only when DebugLogging is on, and at most once every ten seconds of
 * unscaled time. Write then builds the report and logs it. The report covers screen, display,
 * dynamic resolution and camera figures, the mod's own canvases, and up to 40 other root
 * screen-space canvases.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Util
{
    /// <summary>
    /// Self-diagnosis for rendering problems on unusual displays / resolutions.
    /// Enable DebugLogging and the log gets a snapshot of the screen, every
    /// canvas we create, and the other root canvases that are in screen space.
    /// That tells immediately whether the camera is wrong, the scaler maps
    /// differently than expected, or something else covers the region.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// Filled by UiFactory.CreateOverlayCanvas; an entry whose canvas was later destroyed is
        /// reported as "(destroyed)".
        /// </summary>
        internal static readonly List<Canvas> Canvases = new List<Canvas>(4);

        /// <summary>
        /// Unscaled time before which Due answers false; it starts at 0, so the first enabled call
        /// passes.
        /// </summary>
        private static float _next;

        public static bool Due()
        {
            if (!Config.HPConfig.DebugLogging.Value) return false;

            float t = Time.unscaledTime;
            if (t < _next) return false;
            // For example, a call at t = 3 sets the next report to t = 13, and every call before
            // then returns false.
            _next = t + 10f;
            return true;
        }

        public static void Write(Camera cam, string extra)
        {
            // Any exception while building the report turns into one warning instead of reaching
            // the caller.
            try { Plugin.Log.LogInfo(Report(cam, extra)); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Diagnostics failed: " + e.Message); }
        }

        private static string Report(Camera cam, string extra)
        {
            var sb = new StringBuilder(1024);
            sb.AppendLine("=== HP Barheim display report ===");
            sb.AppendLine("Screen " + Screen.width + "x" + Screen.height + ", dpi " + Screen.dpi
                + ", mode " + Screen.fullScreenMode
                + ", current resolution " + Screen.currentResolution);

            // Each optional section has its own try, so one failing query does not lose the rest
            // of the report.
            try
            {
                Display d = Display.main;
                sb.AppendLine("Display.main system " + d.systemWidth + "x" + d.systemHeight
                    + ", rendering " + d.renderingWidth + "x" + d.renderingHeight
                    + ", displays " + Display.displays.Length);
            }
            catch (System.Exception e) { sb.AppendLine("Display.main: " + e.Message); }

            try { sb.AppendLine("Dynamic resolution " + ScalableBufferManager.widthScaleFactor
                + " x " + ScalableBufferManager.heightScaleFactor); }
            catch (System.Exception) { /* unsupported on some platforms */ }

            if (cam != null)
            {
                sb.AppendLine("Camera " + cam.name + ": pixels " + cam.pixelWidth + "x" + cam.pixelHeight
                    + ", scaled " + cam.scaledPixelWidth + "x" + cam.scaledPixelHeight
                    + ", rect " + cam.rect
                    + ", target texture " + (cam.targetTexture != null
                        ? cam.targetTexture.width + "x" + cam.targetTexture.height : "none")
                    + ", allowDynamicResolution " + cam.allowDynamicResolution);
            }
            else sb.AppendLine("Camera: none");

            sb.AppendLine("HP Barheim canvases:");
            for (int i = 0; i < Canvases.Count; i++) sb.AppendLine("  " + Describe(Canvases[i]));

            sb.AppendLine("Other overlay canvases (root):");
            Canvas[] all = Object.FindObjectsOfType<Canvas>();
            int shown = 0;
            for (int i = 0; i < all.Length; i++)
            {
                Canvas c = all[i];
                // Skips nested canvases, the mod's own canvases, and any destroyed entries.
                if (c == null || !c.isRootCanvas || Canvases.Contains(c)) continue;
                if (c.renderMode != RenderMode.ScreenSpaceOverlay
                    && c.renderMode != RenderMode.ScreenSpaceCamera) continue;

                sb.AppendLine("  " + Describe(c));
                // Stops after 40 listed canvases and marks the cut with "...".
                if (++shown >= 40) { sb.AppendLine("  ..."); break; }
            }

            if (!string.IsNullOrEmpty(extra)) sb.AppendLine(extra);
            return sb.ToString();
        }

        private static string Describe(Canvas c)
        {
            if (c == null) return "(destroyed)";

            // A Canvas always carries a RectTransform, so this cast holds.
            RectTransform rt = (RectTransform)c.transform;
            return c.name + ": " + c.renderMode + ", order " + c.sortingOrder + ", layer "
                + c.sortingLayerName + ", display " + c.targetDisplay
                + ", enabled " + c.enabled + ", active " + c.gameObject.activeInHierarchy
                + ", scaleFactor " + c.scaleFactor + ", pixelRect " + c.pixelRect
                + ", rect " + rt.rect.size + ", localScale " + rt.localScale
                + (c.renderMode == RenderMode.ScreenSpaceCamera
                    ? ", camera " + (c.worldCamera != null ? c.worldCamera.name : "none") : "")
                + ", children " + c.transform.childCount;
        }
    }
}
