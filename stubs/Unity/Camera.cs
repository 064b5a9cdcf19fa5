// Stands in for UnityEngine.Camera (a real perspective projection of world points), Canvas,
// CanvasGroup and UIVertex.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 65f;
        /// <summary>
        /// Read-only here; Unity lets aspect be set.
        /// </summary>
        public float aspect => pixelWidth / (float)pixelHeight;
        /// <summary>
        /// Always the full screen here, whatever rect or targetTexture say; Unity sizes the camera
        /// by both.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public bool allowDynamicResolution { get; set; }

        // Unity's main camera: the first enabled one tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                foreach (GameObject g in StubEngine.objects)
                    if (g.CompareTag("MainCamera") && g.activeInHierarchy)
                    {
                        Camera c = g.GetComponent<Camera>();
                        if (c != null && c.enabled) return c;
                    }
                return null;
            }
        }

        // x, y in 0..1 across the view; z the distance along the view direction (negative behind).
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(v.x / (v.z * t * aspect) * 0.5f + 0.5f, v.y / (v.z * t) * 0.5f + 0.5f, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        /// <summary>
        /// True only without a parent Transform here; in Unity only a parent Canvas makes a Canvas
        /// non-root.
        /// </summary>
        public bool isRootCanvas => transform.parent == null;
        public string sortingLayerName { get; set; } = "Default";
        public int targetDisplay { get; set; }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }
}
