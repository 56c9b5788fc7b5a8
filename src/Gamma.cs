using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Shadow boost: a brightness curve loaded into each monitor's gamma ramp.
static class Gamma {
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateDC(string driver, string device, string output, IntPtr init);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);

    public static bool Active { get; private set; }

    // Lifts dark tones a lot and bright ones barely: x + s * 3x(1-x)^3 keeps 0 and 1 and only rises.
    public static float Curve(float x, float strength) {
        return x + strength * 3 * x * (1 - x) * (1 - x) * (1 - x);
    }

    public static bool Set(float strength) {
        if (strength <= 0 && !Active) return true;
        bool ok = Load(strength);
        Active = strength > 0 && ok;
        return ok;
    }

    // After a crash the ramp may still be boosted; this puts every monitor back to linear.
    public static void Linear() { Load(0); Active = false; }

    static bool Load(float strength) {
        var ramp = new ushort[768];
        for (int i = 0; i < 256; i++)
            ramp[i] = ramp[256 + i] = ramp[512 + i] = (ushort)Math.Round(Math.Min(1, Curve(i / 255f, strength)) * 65535);
        bool ok = true;
        foreach (var screen in Screen.AllScreens) {
            IntPtr dc = CreateDC(null, screen.DeviceName, null, IntPtr.Zero);
            if (dc == IntPtr.Zero) { ok = false; continue; }
            ok &= SetDeviceGammaRamp(dc, ramp);
            DeleteDC(dc);
        }
        return ok;
    }
}
