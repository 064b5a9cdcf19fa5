using HPBarheim.Config;

namespace HPBarheim.Hud
{
    // Where a piece of the overlay goes, in canvas units relative to the
    // Enemy HP Bar centre. (X, Y) is the point it is anchored at and may be
    // outside the bar. Pivot.x 0 = anchored at its left edge, 0.5 = centred
    // on that point, 1 = anchored at its right edge.
    internal struct Spot
    {
        public float X, Y;
        public float PivotX, PivotY;

        // Where this spot's own centre lands, given its size. The anchor is not
        // always the centre - a piece pinned to an edge is anchored at that edge.
        public float CenterX(float w) => X + (0.5f - PivotX) * w;
        public float CenterY(float h) => Y + (0.5f - PivotY) * h;
    }

    // Alignment reads along the bar's side: Start is the left edge above, below
    // or across the bar, and the TOP edge beside it.
    internal static class Placer
    {
        // extraDistance is added on top of the distance option, for pieces that have to
        // stand further out than the option alone puts them.
        public static Spot Place(Placement p, float cx, float cy, float w, float h, float extraDistance = 0f)
        {
            var s = new Spot();
            float hw = w * 0.5f, hh = h * 0.5f;
            // Example: a bar 20 high centred at cy 0 with Distance 5 puts an Above piece's bottom
            // edge at y 15.
            float d = p.Distance.Value + extraDistance;
            var al = p.Alignment.Value;

            switch (p.Position.Value)
            {
                case BarPos.Above:
                    // PivotY 0 anchors the piece at its bottom edge, so it grows upwards away from
                    // the bar.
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
                default: // Center - sits across the bar.
                    s.Y = cy; s.PivotY = 0.5f;
                    AlongX(al, cx, hw, ref s);
                    break;
            }

            // Offsets are applied last, on top of whichever side and alignment were chosen.
            s.X += p.OffsetX.Value;
            s.Y += p.OffsetY.Value;
            return s;
        }

        private static void AlongX(EdgeAlign al, float cx, float hw, ref Spot s)
        {
            switch (al)
            {
                case EdgeAlign.Start: s.X = cx - hw; s.PivotX = 0f; break;
                case EdgeAlign.End:   s.X = cx + hw; s.PivotX = 1f; break;
                default:              s.X = cx;       s.PivotX = 0.5f; break;
            }
        }

        // Vertically, Start is the TOP edge.
        private static void AlongY(EdgeAlign al, float cy, float hh, ref Spot s)
        {
            switch (al)
            {
                // Canvas Y grows upwards, so the top edge is cy + hh with the pivot at the piece's
                // top.
                case EdgeAlign.Start: s.Y = cy + hh; s.PivotY = 1f; break;
                case EdgeAlign.End:   s.Y = cy - hh; s.PivotY = 0f; break;
                default:              s.Y = cy;       s.PivotY = 0.5f; break;
            }
        }
    }
}
