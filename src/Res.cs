using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Display modes, read and switched through the graphics driver.
static class Res {
    const int ENUM_CURRENT_SETTINGS = -1, CDS_TEST = 2, CDS_FULLSCREEN = 4;
    const int DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000, DM_DISPLAYFIXEDOUTPUT = 0x20000000;
    const int DMDFO_STRETCH = 1;
    static readonly Tuple<string, double>[] Ratios = { Tuple.Create("4:3", 4 / 3.0), Tuple.Create("5:4", 1.25), Tuple.Create("3:2", 1.5),
        Tuple.Create("16:10", 1.6), Tuple.Create("16:9", 16 / 9.0), Tuple.Create("21:9", 64 / 27.0), Tuple.Create("32:9", 32 / 9.0) };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ChangeDisplaySettingsEx(string device, IntPtr dm, IntPtr hwnd, int flags, IntPtr param);

    // "1280x960", "1920 x 1080 @ 144 Hz" and the "1920x1080@144" that MainForm saves.
    public static bool Parse(string text, out int w, out int h, out int hz) {
        w = h = hz = 0;
        var m = Regex.Match(text ?? "", @"^\s*(\d{3,5})\s*[x×]\s*(\d{3,5})\s*(?:@\s*(\d{1,3})\s*(?:hz)?)?\s*$", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        w = int.Parse(m.Groups[1].Value); h = int.Parse(m.Groups[2].Value);
        if (m.Groups[3].Success) hz = int.Parse(m.Groups[3].Value);
        return true;
    }

    // The familiar name of a shape; 2560 x 1080 is sold as 21:9 though it's 64:27.
    public static string Aspect(int w, int h) {
        double r = (double)w / h;
        foreach (var k in Ratios) if (Math.Abs(r - k.Item2) / k.Item2 < 0.025) return k.Item1;
        int a = w, b = h;
        while (b != 0) { int t = a % b; a = b; b = t; }
        return w / a + ":" + h / a;
    }

    public static DEVMODE Current(string device) {
        var dm = Blank();
        EnumDisplaySettings(device, ENUM_CURRENT_SETTINGS, ref dm);
        return dm;
    }

    public static List<DEVMODE> Modes(string device) {
        var list = new List<DEVMODE>();
        for (int i = 0; ; i++) {
            var dm = Blank();
            if (!EnumDisplaySettings(device, i, ref dm)) return list;
            // Old 8 and 16 bit modes repeat every size; only true colour is offered.
            if (dm.dmBitsPerPel >= 32) list.Add(dm);
        }
    }

    // Each size once, largest first, with the best refresh rate the driver has for it.
    public static List<Tuple<int, int, int>> Sizes(string device) {
        return Modes(device).GroupBy(m => new { m.dmPelsWidth, m.dmPelsHeight })
            .Select(g => Tuple.Create(g.Key.dmPelsWidth, g.Key.dmPelsHeight, g.Max(m => m.dmDisplayFrequency)))
            .OrderByDescending(s => s.Item1).ThenByDescending(s => s.Item2).ToList();
    }

    public static List<Screen> Monitors() { return Screen.AllScreens.ToList(); }

    public static string Label(Screen screen, int index) { return "Monitor " + (index + 1) + (screen.Primary ? ", main" : ""); }

    public static DEVMODE Make(string device, int w, int h, int hz, bool stretch) {
        var now = Current(device);
        // Hz 0 keeps the refresh rate in use when the new size has it, else takes the size's best.
        if (hz == 0) {
            var rates = Modes(device).Where(m => m.dmPelsWidth == w && m.dmPelsHeight == h).Select(m => m.dmDisplayFrequency).ToList();
            hz = rates.Count == 0 || rates.Contains(now.dmDisplayFrequency) ? now.dmDisplayFrequency : rates.Max();
        }
        var dm = Blank();
        dm.dmPelsWidth = w; dm.dmPelsHeight = h; dm.dmDisplayFrequency = hz; dm.dmBitsPerPel = now.dmBitsPerPel;
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | (now.dmBitsPerPel > 0 ? DM_BITSPERPEL : 0);
        // Without its field bit Windows ignores dmDisplayFixedOutput.
        if (stretch) { dm.dmDisplayFixedOutput = DMDFO_STRETCH; dm.dmFields |= DM_DISPLAYFIXEDOUTPUT; }
        return dm;
    }

    // test only asks the driver; otherwise the switch is temporary and ends with Native or a restart.
    public static int Change(string device, DEVMODE mode, bool test) {
        return ChangeDisplaySettingsEx(device, ref mode, IntPtr.Zero, test ? CDS_TEST : CDS_FULLSCREEN, IntPtr.Zero);
    }

    // No mode at all puts back the one saved in the registry: the monitor's own.
    public static int Native(string device) { return ChangeDisplaySettingsEx(device, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero); }

    public static string Error(int code, bool stretch) {
        switch (code) {
            case 1: return "Windows needs a restart for this resolution.";
            case -2: return stretch ? "Your graphics driver doesn't offer this resolution stretched. Try it without Stretch to fill."
                : "Your graphics driver doesn't offer this resolution on this monitor.";
            case -3: return "Windows couldn't save this resolution.";
            default: return "Windows couldn't switch to this resolution (error " + code + ").";
        }
    }

    static DEVMODE Blank() { return new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) }; }
}
