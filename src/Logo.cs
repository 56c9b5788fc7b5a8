/*
 * Paints the brand mark into any square at any size, adding detail as the size grows. SaveIco and
 * MakeIcon both render Draw once per size into an ARGB bitmap and pass the frames to WriteIco.
 * WriteIco encodes each frame as PNG or as a DIB from Dib, then writes the ICO header, a directory
 * and the frame bytes. The file and the window icon therefore come from the same drawing code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// The brand mark drawn with GDI+: a monitor on a stand, a sky-and-sand screen
// and a dial with runner bars. The same code makes the window icon and the .ico file.
static class Logo {
    static readonly Color Bezel = Color.FromArgb(42, 48, 62);
    static readonly Color Edge = Color.FromArgb(122, 133, 158);
    static readonly Color Sand = Color.FromArgb(245, 168, 84);

    // x, y, s is the top-left corner and the size of a square on screen.
    public static void Draw(Graphics g, float x, float y, float s) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Maps unit coordinates, 0 to 1 across the square, to screen points.
        Func<float, float, PointF> p = (u, v) => new PointF(x + u * s, y + v * s);

        var body = new RectangleF(x + 0.04f * s, y + 0.10f * s, 0.92f * s, 0.62f * s);
        using (var shell = new SolidBrush(Bezel)) {
            // The neck and foot are filled before the body, so the body covers the top of the
            // neck, which overlaps it from 0.70 to 0.72.
            g.FillPolygon(shell, new[] { p(0.42f, 0.70f), p(0.58f, 0.70f), p(0.61f, 0.84f), p(0.39f, 0.84f) });
            using (GraphicsPath bar = Theme.Round(new RectangleF(x + 0.26f * s, y + 0.82f * s, 0.48f * s, 0.07f * s), 0.035f * s))
                g.FillPath(shell, bar);
            using (GraphicsPath b = Theme.Round(body, 0.09f * s)) {
                g.FillPath(shell, b);
                // The edge width is s/48 but at least 1: 5.33px at 256, 1px at 16.
                using (var edge = new Pen(Edge, Math.Max(1, s / 48f))) g.DrawPath(edge, b);
            }
        }

        // The inset has a floor of 1.5px. At s = 16 the scaled 0.96 would be too thin, so the
        // bezel still shows at small sizes.
        float inset = Math.Max(1.5f, 0.06f * s);
        var screen = RectangleF.Inflate(body, -inset, -inset);
        float cy = screen.Y + screen.Height * 0.62f;              // the horizon

        using (GraphicsPath scr = Theme.Round(screen, Math.Max(1, 0.04f * s)))
        using (var face = new LinearGradientBrush(screen, Color.Black, Color.Black, 90f)) {
            // Blue sky over orange sand, split hard at the horizon.
            face.InterpolationColors = new ColorBlend {
                Colors = new[] {
                    Color.FromArgb(47, 123, 234), Color.FromArgb(140, 196, 248),
                    Sand, Color.FromArgb(217, 119, 58) },
                Positions = new[] { 0f, 0.62f, 0.62f, 1f } };
            // An angle of 90 makes the gradient run from top to bottom. The two stops at 0.62 give
            // the hard horizon.
            face.WrapMode = WrapMode.TileFlipXY;
            g.FillPath(face, scr);
        }

        // The sun appears only at 24px and above, and the dune only at 32px and above, so small
        // frames stay simple.
        if (s >= 24) {
            float r0 = 0.065f * s;
            using (var star = new SolidBrush(Color.FromArgb(255, 241, 210)))
                g.FillEllipse(star, screen.X + screen.Width * 0.30f - r0,
                    screen.Y + screen.Height * 0.36f - r0, 2 * r0, 2 * r0);
        }
        if (s >= 32) {
            using (GraphicsPath dune = new GraphicsPath()) {
                // The curve rises from the horizon on the left to 0.06s above it on the right. It
                // then drops back to the horizon and closes, lifting the sand into a slope.
                dune.AddBezier(screen.X, cy, screen.X + screen.Width * 0.35f, cy,
                    screen.X + screen.Width * 0.6f, cy - 0.07f * s, screen.Right, cy - 0.06f * s);
                dune.AddLine(screen.Right, cy - 0.06f * s, screen.Right, cy);
                dune.CloseFigure();
                using (var d = new SolidBrush(Sand)) g.FillPath(d, dune);
            }
        }

        if (s < 24) return;                                   // too small for a dial

        // R is the outer radius of the dial and rp is the inner radius. At s = 32, R = 6.72, ring
        // = 1.12 and rp = 5.6.
        float R = 0.21f * s, ring = Math.Max(1, 0.035f * s), rp = R - ring;
        PointF hub = p(0.79f, 0.76f);                         // the dial's centre
        // The white disc with the smaller accent disc over it leaves a white rim ring pixels
        // thick.
        g.FillEllipse(Brushes.White, hub.X - R, hub.Y - R, 2 * R, 2 * R);
        using (var hot = new SolidBrush(Theme.Accent))
            g.FillEllipse(hot, hub.X - rp, hub.Y - rp, 2 * rp, 2 * rp);

        // Three runners at 32px and above; smaller keeps the pair.
        float[] offs = s >= 32 ? new[] { 0.25f, -0.30f, 0.10f } : new[] { 0.20f, -0.25f };
        float row = (offs.Length == 3 ? 0.40f : 0.32f) * rp;
        float dot = Math.Max(1, 0.17f * rp);
        using (var hand = new Pen(Color.FromArgb(160, 255, 255, 255),
            Math.Max(1, 0.13f * rp)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            for (int i = 0; i < offs.Length; i++) {
                // This centres the bars on the hub. Three bars sit at −1, 0 and +1 row spacings,
                // and two bars at ±0.5.
                float yy = hub.Y + (i - (offs.Length - 1) / 2f) * row;
                g.DrawLine(hand, hub.X - 0.55f * rp, yy, hub.X + 0.55f * rp, yy);
                // Each bar's knob sits at its own fraction of rp along the bar.
                g.FillEllipse(Brushes.White, hub.X + offs[i] * rp - dot, yy - dot, 2 * dot, 2 * dot);
            }
    }

    // Writes an .ico file: PNG frames for the large sizes, 32-bit DIBs for the small ones.
    public static void SaveIco(string path) {
        using (var file = File.Create(path))
            WriteIco(file, new[] { 16, 20, 24, 32, 40, 48, 64, 128, 256 }, true);
    }

    // Builds the window icon in memory from the small sizes.
    public static Icon MakeIcon() {
        using (var ms = new MemoryStream()) {
            // No size here reaches 128, so every frame is a DIB.
            WriteIco(ms, new[] { 16, 20, 24, 32, 40, 48, 64 }, false);
            ms.Position = 0;
            return new Icon(ms);
        }
    }

    static void WriteIco(Stream stream, int[] sizes, bool pngForLarge) {
        var frames = new List<byte[]>();
        foreach (int size in sizes) {
            using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb)) {
                using (Graphics gx = Graphics.FromImage(bmp)) Draw(gx, 0, 0, size);
                // PNG frames are used only when asked for and only at 128px and above.
                if (pngForLarge && size >= 128) {
                    using (var png = new MemoryStream()) {
                        bmp.Save(png, ImageFormat.Png);
                        frames.Add(png.ToArray());
                    }
                } else frames.Add(Dib(bmp));
            }
        }
        // The writer leaves the stream open, so MakeIcon can rewind its MemoryStream and read it
        // after the writer is disposed.
        using (var w = new BinaryWriter(stream, Encoding.UTF8, true)) {
            // Reserved 0, type 1 (icon), then the frame count.
            w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
            // The first frame starts after the 6-byte header and the 16-byte entries. With 9 sizes
            // it starts at 150.
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++) {
                // Width and height are single bytes, so 256 becomes 0, which the ICO format reads
                // as 256.
                w.Write((byte)(sizes[i] & 255)); w.Write((byte)(sizes[i] & 255));
                w.Write((byte)0); w.Write((byte)0);      // palette, reserved
                w.Write((short)1); w.Write((short)32);   // planes, bits
                w.Write(frames[i].Length); w.Write(offset);
                offset += frames[i].Length;
            }
            foreach (byte[] f in frames) w.Write(f);
        }
    }

    // A 32-bit BITMAPINFOHEADER DIB: the pixels bottom-up, then the AND mask.
    static byte[] Dib(Bitmap bmp) {
        int n = bmp.Width;
        // Mask rows are 1 bit per pixel, padded to 4 bytes. n = 20 gives 4 bytes and n = 48 gives
        // 8.
        int maskRow = (n + 31) / 32 * 4;
        var data = bmp.LockBits(new Rectangle(0, 0, n, n), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] px = new byte[n * n * 4];
        for (int row = 0; row < n; row++)
            Marshal.Copy(data.Scan0 + (n - 1 - row) * data.Stride, px, row * n * 4, n * 4);
        bmp.UnlockBits(data);
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms)) {
            // Icon DIBs give double the height, to count the colour rows plus the AND mask rows.
            w.Write(40); w.Write(n); w.Write(n * 2);
            w.Write((short)1); w.Write((short)32);
            // No compression, the image size (pixels plus mask), then zero resolution and
            // colour-count fields.
            w.Write(0); w.Write(px.Length + maskRow * n); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            w.Write(px);
            // An all-zero mask leaves every pixel visible, so only the alpha channel controls
            // transparency.
            w.Write(new byte[maskRow * n]);               // alpha comes from the pixels
            w.Flush();
            return ms.ToArray();
        }
    }
}
