using HPBarheim.Config;

namespace HPBarheim.Hud
{
    /// <summary>
    /// The pivot is a fraction of the widget's size; 0 is the left or bottom edge and 1 the right
    /// or top.
    /// </summary>
    internal struct Spot
    {
        public float X, Y;          // position inside the canvas
        public float PivotX, PivotY;

        /// <summary>Where the widget's centre lands, given its size.</summary>
        public float CenterX(float w) => X + (0.5f - PivotX) * w;
        /// <summary>
        /// Example: Y 100, PivotY 0 and h 20 put the centre at 110.
        /// </summary>
        public float CenterY(float h) => Y + (0.5f - PivotY) * h;
    }

    /// <summary>
    /// Where a widget is drawn relative to a w x h box centred on the point it is anchored to.
    ///
    /// The gap is <c>Distance</c> plus any extra distance: <c>Above</c>/<c>Below</c>/<c>Left</c>/<c>Right</c>
    /// put the nearest edge of the widget that far from the matching edge of the box, and <c>Centered</c>
    /// ignores it. The alignment decides which edge of the box the widget lines up with along the other
    /// axis. The configured offsets are added last.
    /// </summary>
    internal static class Placer
    {
        public static Spot Place(Placement p, float cx, float cy, float w, float h, float extraDistance = 0f)
        {
            var s = new Spot();
            float hw = w * 0.5f, hh = h * 0.5f;
            float d = p.Distance.Value + extraDistance;
            EdgeAlign al = p.Alignment.Value;

            switch (p.Position.Value)
            {
                case BarPos.Above:
                    // PivotY 0 puts the widget's bottom edge at Y, a gap of d above the box's top
                    // edge.
                    s.Y = cy + hh + d; s.PivotY = 0f;
                    AlongX(al, cx, hw, ref s);
                    break;
                case BarPos.Below:
                    s.Y = cy - hh - d; s.PivotY = 1f;
                    AlongX(al, cx, hw, ref s);
                    break;
                case BarPos.Left:
                    s.X = cx - hw - d; s.PivotX = 1f;
                    AlongY(al, cy, hh, ref s);
                    break;
                case BarPos.Right:
                    s.X = cx + hw + d; s.PivotX = 0f;
                    AlongY(al, cy, hh, ref s);
                    break;
                // Centered ignores the distance.
                default: // Centered
                    s.Y = cy; s.PivotY = 0.5f;
                    AlongX(al, cx, hw, ref s);
                    break;
            }

            // The offsets are applied after the edge placement, so they shift any position and
            // alignment the same way.
            s.X += p.OffsetX.Value;
            s.Y += p.OffsetY.Value;
            return s;
        }

        private static void AlongX(EdgeAlign al, float cx, float hw, ref Spot s)
        {
            switch (al)
            {
                case EdgeAlign.Start: s.X = cx - hw; s.PivotX = 0f; break; // left edges aligned
                case EdgeAlign.End:   s.X = cx + hw; s.PivotX = 1f; break; // right edges aligned
                default:              s.X = cx;      s.PivotX = 0.5f; break; // centered on the point
            }
        }

        private static void AlongY(EdgeAlign al, float cy, float hh, ref Spot s)
        {
            switch (al)
            {
                case EdgeAlign.Start: s.Y = cy + hh; s.PivotY = 1f; break; // top edges aligned
                case EdgeAlign.End:   s.Y = cy - hh; s.PivotY = 0f; break; // bottom edges aligned
                default:              s.Y = cy;      s.PivotY = 0.5f; break; // centered on the point
            }
        }
    }
}
