using System;
using System.Text.RegularExpressions;

// A short code that carries your in-app settings between computers. It
// decodes into plain numbers and two option names.
class ShareCode {
    const string Prefix = "RRS-";

    public int[] Color = { 0, 100, 100, 0, 0 };
    public int Width, Height;
    public bool Stretch;
    public string Preset;          // "potato", "pvp" or null

    // Encoding clamps to these ranges and decoding rejects anything outside
    // them, so no code (edited or not) can leave the sliders out of range.
    public static readonly int[] Min = { -50, 50, 0, 0, 0 };
    public static readonly int[] Max = { 50, 150, 200, 100, 100 };

    public override string ToString() {
        // A resolution is stored only when it is in range. Otherwise flag bit 1 stays clear and
        // bytes 7 to 10 stay zero.
        bool res = Width >= 320 && Height >= 200 && Width <= 16384 && Height <= 16384;
        byte[] data = new byte[12];
        data[0] = 1;
        // Each value is clamped and stored as its offset from Min so it fits one byte. For
        // example, -50..50 becomes 0..100 and 50..150 becomes 0..100.
        for (int i = 0; i < 5; i++) data[1 + i] = (byte)(Math.Max(Min[i], Math.Min(Max[i], Color[i])) - Min[i]);
        // Flag bits: 1 is resolution, 2 is stretch (only together with resolution), 4 is potato
        // and 8 is pvp.
        data[6] = (byte)((res ? 1 : 0) | (res && Stretch ? 2 : 0) | (Preset == "potato" ? 4 : Preset == "pvp" ? 8 : 0));
        // Width and height are big-endian, so 1920 is stored as 0x07, 0x80.
        if (res) { data[7] = (byte)(Width >> 8); data[8] = (byte)Width; data[9] = (byte)(Height >> 8); data[10] = (byte)Height; }
        data[11] = Sum(data);
        return Prefix + License.ToBase32(data);
    }

    // Case and whitespace don't matter. Anything that isn't a valid code is
    // null.
    public static ShareCode Parse(string text) {
        string code = Regex.Replace(text == null ? "" : text, @"\s", "").ToUpperInvariant();
        if (!code.StartsWith(Prefix)) return null;
        byte[] data = License.FromBase32(code.Substring(Prefix.Length));
        // This rejects an unknown format byte, a bad check byte, set high flag bits, and both
        // presets at once.
        if (data == null || data.Length != 12 || data[0] != 1 || data[11] != Sum(data) || (data[6] & 0xF0) != 0 || (data[6] & 12) == 12) return null;
        ShareCode c = new ShareCode { Color = new int[5], Stretch = (data[6] & 2) != 0, Preset = (data[6] & 4) != 0 ? "potato" : ((data[6] & 8) != 0 ? "pvp" : null) };
        for (int i = 0; i < 5; i++) {
            c.Color[i] = data[1 + i] + Min[i];
            if (c.Color[i] > Max[i]) return null;
        }
        if ((data[6] & 1) != 0) {
            c.Width = data[7] << 8 | data[8];
            c.Height = data[9] << 8 | data[10];
            if (c.Width < 320 || c.Height < 200 || c.Width > 16384 || c.Height > 16384) return null;
        } else if (c.Stretch || data[7] != 0 || data[8] != 0 || data[9] != 0 || data[10] != 0) return null;
        return c;
    }

    public string Describe() {
        return "screen color" + (Width > 0 ? ", " + Width + " x " + Height + (Stretch ? " stretched" : "") : "")
            + (Preset == "potato" ? ", Ultra potato graphics" : Preset == "pvp" ? ", Competitive PvP graphics" : "");
    }

    // An eight-bit check over the first eleven bytes; 31 is odd, so a
    // changed single byte always changes the end of the code.
    static byte Sum(byte[] data) {
        int sum = 0x5A;
        for (int i = 0; i < 11; i++) sum = (sum * 31 + data[i]) & 0xFF;
        return (byte)sum;
    }
}
