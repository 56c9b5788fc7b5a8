/*
 * Draws small line-art glyphs on a 16-unit square grid. Each public glyph hands a lambda to Draw.
 * Draw sets up smoothing, a round-capped pen and a Map that turns grid units into pixels, then
 * runs the lambda. Box turns a grid-unit rectangle into a screen rectangle through the same Map.
 * The glyphs share no state and can be called in any order.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// Vector glyphs drawn with GDI+.
static class Icons {
    delegate PointF Map(float u, float v);   // maps a 16x16 art unit to screen

    static void Draw(Graphics g, RectangleF r, Color c, Action<Pen, Map, float> draw) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Only the width sets the scale, so a non-square r still draws square art, sized by its
        // width.
        float k = r.Width / 16f;                          // art units to pixels
        // The pen grows with the scale but never below 0.8 of it. A 24px box gives k = 1.5 and a
        // 2.4px stroke. A 10px box gives k = 0.625 and a stroke held at 1.6 × 0.8 = 1.28px.
        using (var p = new Pen(c, 1.6f * Math.Max(0.8f, k)) {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            draw(p, (u, v) => new PointF(r.X + u * k, r.Y + v * k), k);
    }

    static RectangleF Box(Map m, float x, float y, float w, float h) {
        // Both corners go through m, so the box picks up the same offset and scale as every point.
        PointF a = m(x, y), b = m(x + w, y + h);
        return RectangleF.FromLTRB(a.X, a.Y, b.X, b.Y);
    }

    public static void Monitor(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            // The corner radius is given in grid units times k, so it scales with the glyph.
            using (var path = Theme.Round(Box(m, 1, 2, 14, 9.5f), 2.5f * k)) g.DrawPath(p, path);
            g.DrawLine(p, m(8, 11.5f), m(8, 14.2f));
            g.DrawLine(p, m(4.5f, 14.2f), m(11.5f, 14.2f));
        });
    }

    public static void Gamepad(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            using (var path = Theme.Round(Box(m, 1, 4, 14, 9), 4.5f * k)) g.DrawPath(p, path);
            g.DrawLine(p, m(3.8f, 8.5f), m(7.2f, 8.5f));
            g.DrawLine(p, m(5.5f, 6.8f), m(5.5f, 10.2f));
            using (var d = new SolidBrush(c)) {
                // The two filled dots sit on a diagonal, to the right of the cross drawn by the
                // two lines above.
                g.FillEllipse(d, Box(m, 9.6f, 6.4f, 2f, 2f));
                g.FillEllipse(d, Box(m, 11.4f, 8.6f, 2f, 2f));
            }
        });
    }

    public static void Drop(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            using (var path = new GraphicsPath()) {
                path.AddBezier(m(8, 1.5f), m(10, 4.5f), m(13, 7), m(13, 10));
                // GDI+ angles run clockwise with y pointing down. A sweep from 0 to 180 degrees
                // therefore traces the lower half, from (13,10) round to (3,10), joining the two
                // curves into one closed outline.
                path.AddArc(Box(m, 3, 5, 10, 10), 0, 180);
                path.AddBezier(m(3, 10), m(3, 7), m(6, 4.5f), m(8, 1.5f));
                g.DrawPath(p, path);
            }
        });
    }

    public static void Bolt(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => g.DrawPolygon(p, new[] {
            m(9.2f, 1.2f), m(3.2f, 9.2f), m(7.6f, 9.2f), m(6.8f, 14.8f),
            m(12.8f, 6.8f), m(8.4f, 6.8f) }));
    }

    public static void Share(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            g.DrawLine(p, m(5.6f, 7.1f), m(10.4f, 4.4f));
            g.DrawLine(p, m(5.6f, 8.9f), m(10.4f, 11.6f));
            foreach (var q in new[] { new PointF(12, 3.5f), new PointF(4, 8), new PointF(12, 12.5f) })
                g.DrawEllipse(p, Box(m, q.X - 2.2f, q.Y - 2.2f, 4.4f, 4.4f));
        });
    }

    public static void Play(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            var pts = new[] { m(5, 2.8f), m(13, 8), m(5, 13.2f) };
            // The fill alone would leave sharp corners. Stroking the same points afterwards rounds
            // and thickens the triangle's edge.
            using (var b = new SolidBrush(c)) g.FillPolygon(b, pts);
            g.DrawPolygon(p, pts);
        });
    }

    public static void Reset(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            // The arc starts at 200 degrees and sweeps 290, leaving a gap near the top left. The
            // three-point line below draws the arrowhead at that gap.
            g.DrawArc(p, Box(m, 2.5f, 2.5f, 11, 11), 200, 290);
            g.DrawLines(p, new[] { m(1.8f, 2.6f), m(2.4f, 6.4f), m(6.2f, 5.6f) });
        });
    }

    public static void Help(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            g.DrawEllipse(p, Box(m, 1.2f, 1.2f, 13.6f, 13.6f));
            g.DrawArc(p, Box(m, 5.7f, 3.9f, 4.6f, 4.6f), 180, 270);
            g.DrawLine(p, m(8, 8.5f), m(8, 9.6f));
            using (var d = new SolidBrush(c)) g.FillEllipse(d, Box(m, 7.1f, 11.1f, 1.8f, 1.8f));
        });
    }

    public static void Check(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => g.DrawLines(p, new[] { m(3.5f, 8.5f), m(6.8f, 11.6f), m(12.5f, 4.8f) }));
    }

    // A faint ring with a centred dot.
    public static void Dot(Graphics g, RectangleF r, Color c) {
        Draw(g, r, c, (p, m, k) => {
            // The ring keeps about 45/255 of the colour's alpha, using integer maths. A fully
            // opaque colour gives alpha 45 and alpha 100 gives 17.
            using (var ring = new SolidBrush(Color.FromArgb(c.A * 45 / 255, c.R, c.G, c.B)))
                g.FillEllipse(ring, Box(m, 2, 2, 12, 12));
            using (var d = new SolidBrush(c)) g.FillEllipse(d, Box(m, 4.5f, 4.5f, 7, 7));
        });
    }
}
