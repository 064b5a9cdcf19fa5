/*
 * Recolors every vertex of a UI graphic's finished mesh with a two-color linear gradient, either
 * horizontal or vertical. Set stores the colors and the axis, and marks the vertices dirty only
 * when something changed. Unity then rebuilds the mesh and calls ModifyMesh. That first measures
 * the mesh's extent along the axis, then lerps each vertex's color by where the vertex sits within
 * that extent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HPBarheim.Hud
{
    /// <summary>
    /// Linear gradient along one axis, applied by recoloring the finished vertices.
    /// </summary>
    internal sealed class BarGradient : BaseMeshEffect
    {
        private Color _a = Color.white;
        private Color _b = Color.white;
        private bool _vertical;

        public void Set(Color a, Color b, bool vertical)
        {
            if (a == _a && b == _b && vertical == _vertical)
            {
                return;
            }

            _a = a;
            _b = b;
            _vertical = vertical;
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            int count = vh.currentVertCount;
            if (!IsActive() || count == 0)
            {
                return;
            }

            UIVertex vert = default;
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref vert, i);
                float v = _vertical ? vert.position.y : vert.position.x;
                if (v < min)
                {
                    min = v;
                }

                if (v > max)
                {
                    max = v;
                }
            }

            float span = max - min;
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref vert, i);
                float v = _vertical ? vert.position.y : vert.position.x;
                // A flat mesh (span near zero) gives t = 0, so every vertex takes the start color
                // instead of dividing by zero. For example, x spanning -50..50 puts a vertex at x
                // = 0 at t = 0.5.
                float t = span > 0.0001f ? (v - min) / span : 0f;
                vert.color = Color.Lerp(_a, _b, t);
                vh.SetUIVertex(vert, i);
            }
        }
    }
}
