using System;
using UnityEngine;

namespace HPBarheim.Hud
{
    // Whether a creature has noticed someone: its AI has a target, the same check the game's own
    // enemy bar makes. Tried once at start-up so a missing method turns the indicator off.
    internal static class AwarenessProbe
    {
        /// <summary>
        /// False until Init succeeds.
        /// </summary>
        public static bool Available { get; private set; }

        public static bool IsAware(BaseAI ai)
        {
            // A null AI counts as not aware without calling into it.
            return ai != null && ai.HaveTarget();
        }

        public static void Init()
        {
            try
            {
                // With null, HaveTarget is never called, but the runtime still binds it when
                // IsAware is compiled, so a missing method throws here rather than during play.
                IsAware(null);
                Available = true;
                Plugin.Log.LogInfo("Aware indicator uses BaseAI.HaveTarget() (same as vanilla's EnemyHud).");
            }
            catch (Exception e)
            {
                Available = false;
                Plugin.Log.LogWarning("Aware indicator unavailable: " + e.Message);
            }
        }
    }

    // A UI effect that colours a graphic's vertices along a gradient from one end to the other,
    // horizontally or vertically. The mesh is only repainted when the colours or direction change.
    internal sealed class BarGradient : UnityEngine.UI.BaseMeshEffect
    {
        private Color _a = Color.white, _b = Color.white;
        private bool _vertical;

        public void Set(Color a, Color b, bool vertical)
        {
            // Unchanged values skip the repaint, so calling this every frame costs nothing.
            if (a == _a && b == _b && vertical == _vertical) return;
            _a = a; _b = b; _vertical = vertical;
            // Without a Graphic on the object there is no mesh to mark.
            if (graphic != null) graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(UnityEngine.UI.VertexHelper vh)
        {
            int count = vh.currentVertCount;
            if (!IsActive() || count == 0) return;
            UnityEngine.UIVertex v = new UnityEngine.UIVertex();

            // The span is taken from the mesh's own vertices, not from the rect.
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                float t = _vertical ? v.position.y : v.position.x;
                if (t < lo) lo = t;
                if (t > hi) hi = t;
            }
            float range = hi - lo;

            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                float t = _vertical ? v.position.y : v.position.x;
                // Vertices spanning -50 to 50 give a vertex at 0 the midpoint colour; a mesh with
                // no extent takes the start colour.
                float f = range > 0.0001f ? (t - lo) / range : 0f;
                v.color = Color.Lerp(_a, _b, f);
                vh.SetUIVertex(v, i);
            }
        }
    }
}
