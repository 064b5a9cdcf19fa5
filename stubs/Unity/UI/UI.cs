// Stands in for UnityEngine.UI: Graphic, Image, RawImage, the mesh effects (BaseMeshEffect,
// Outline), RectMask2D and CanvasScaler. No renderer: graphics keep their values, and Mesh()
// builds the quad Unity would draw now, passed through the object's mesh effects.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        // Unity requires a RectTransform beside every graphic.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        // Nothing is cached, so there is nothing to mark: Mesh() always builds from the current values.
        public void SetVerticesDirty() { }

        public List<UIVertex> Mesh()
        {
            Rect r = rectTransform.rect;
            var vh = new VertexHelper();
            foreach (Vector2 p in new[] { r.min, new Vector2(r.xMin, r.yMax), r.max, new Vector2(r.xMax, r.yMin) })
                vh.verts.Add(new UIVertex { position = p, color = color });
            foreach (BaseMeshEffect e in GetComponents<BaseMeshEffect>()) e.ModifyMesh(vh);
            return vh.verts;
        }
    }

    public class VertexHelper
    {
        internal readonly List<UIVertex> verts = new List<UIVertex>();
        public int currentVertCount => verts.Count;
        public void PopulateUIVertex(ref UIVertex v, int i) => v = verts[i];
        public void SetUIVertex(UIVertex v, int i) => verts[i] = v;
    }

    public abstract class BaseMeshEffect : MonoBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public bool IsActive() => isActiveAndEnabled;
        public abstract void ModifyMesh(VertexHelper vh);
    }

    // Draws the mesh four more times in effectColor, shifted by +-effectDistance, under the original.
    public class Outline : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            UIVertex[] src = vh.verts.ToArray();
            vh.verts.Clear();
            Vector2 d = effectDistance;
            foreach (Vector2 o in new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d })
                foreach (UIVertex v in src)
                {
                    UIVertex c = v;
                    c.position += (Vector3)o;
                    Color k = effectColor;
                    k.a *= ((Color)v.color).a;
                    c.color = k;
                    vh.verts.Add(c);
                }
            vh.verts.AddRange(src);
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        private float _fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    // Clips its children to its rect when drawn; here only a marker the host can look for.
    public class RectMask2D : MonoBehaviour { }

    // Sets its Canvas's scaleFactor from the screen size on enable and every frame, as Unity's does.
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(1920f, 1080f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; } = 0.5f;

        void OnEnable() => Handle();
        void Update() => Handle();

        // Blends the width and height ratios in log space: 3840x1080 at match 0.5 gives sqrt(2*1).
        void Handle()
        {
            Canvas c = GetComponent<Canvas>();
            if (c == null) return;
            float s = 1f;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
                s = Mathf.Pow(2f, Mathf.Lerp(System.MathF.Log2(Screen.width / referenceResolution.x), System.MathF.Log2(Screen.height / referenceResolution.y), matchWidthOrHeight));
            c.scaleFactor = s;
        }
    }
}
