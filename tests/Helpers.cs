using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

// What the tests need beside the program's own code: starting a copy under Mono, reading back the
// Windows stand-in's state, and closing another program's window as a window manager would.
static class Helpers
{
    public static readonly string Dir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr CreateDC(string driver, string device, string output, IntPtr init);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] public static extern bool GetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);
    [DllImport("Magnification.dll")] public static extern bool MagGetFullscreenColorEffect(float[] matrix);

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
    [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
    [DllImport("libX11.so.6")] static extern int XIconifyWindow(IntPtr display, IntPtr window, int screen);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] static extern IntPtr XStringToKeysym(string name);
    [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libXtst.so.6")] static extern bool XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
    [DllImport("libXtst.so.6")] static extern bool XTestFakeButtonEvent(IntPtr display, uint button, bool press, UIntPtr delay);
    [DllImport("libXtst.so.6")] static extern bool XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);

    public static ushort[] Ramp()
    {
        var ramp = new ushort[768];
        IntPtr dc = CreateDC(null, System.Windows.Forms.Screen.PrimaryScreen.DeviceName, null, IntPtr.Zero);
        GetDeviceGammaRamp(dc, ramp);
        DeleteDC(dc);
        return ramp;
    }

    public static float[] Effect()
    {
        var m = new float[25];
        MagGetFullscreenColorEffect(m);
        return m;
    }

    // The visible top-level window of a process, or zero.
    public static IntPtr WindowOf(int pid)
    {
        return Game.Window(new[] { pid });
    }

    // The close box: WM_DELETE_WINDOW in a WM_PROTOCOLS client message.
    public static void Close(IntPtr window)
    {
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        // XClientMessageEvent on 64-bit: type, serial, send_event, display, window, message_type, format, data.l[5].
        var e = new long[12];
        e[0] = 33; e[3] = (long)display; e[4] = (long)window; e[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
        e[6] = 32; e[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
        XSendEvent(display, window, false, IntPtr.Zero, e);
        XFlush(display);
        XCloseDisplay(display);
    }

    // The title bar's minimize box: the window manager is asked to iconify the window.
    public static void Minimize(IntPtr window)
    {
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        XIconifyWindow(display, window, 0);
        XFlush(display);
        XCloseDisplay(display);
    }

    // A click of the mouse's left button at a point of the screen, through the X server.
    public static void ClickAt(System.Drawing.Point at)
    {
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        XTestFakeMotionEvent(display, -1, at.X, at.Y, UIntPtr.Zero);
        XTestFakeButtonEvent(display, 1, true, UIntPtr.Zero);
        XTestFakeButtonEvent(display, 1, false, (UIntPtr)100);
        XCloseDisplay(display);
        Until(() => false, 1);
    }

    // Keys pressed together through the X server, by their X names: Press("Control_L", "Shift_L", "F1").
    public static void Press(params string[] keys)
    {
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        var codes = keys.Select(k => XKeysymToKeycode(display, XStringToKeysym(k))).ToArray();
        foreach (var code in codes) XTestFakeKeyEvent(display, code, true, UIntPtr.Zero);
        foreach (var code in codes.Reverse()) XTestFakeKeyEvent(display, code, false, UIntPtr.Zero);
        XCloseDisplay(display);
        Until(() => false, 1);
    }

    // A program run as from a terminal: its output kept, its input ours to write.
    public static Process Start(string program, string args, params string[] env)
    {
        var info = new ProcessStartInfo(program, args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = Dir
        };
        for (int i = 0; i + 1 < env.Length; i += 2) info.EnvironmentVariables[env[i]] = env[i + 1];
        var p = Process.Start(info);
        p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (p) Out(p).AppendLine(e.Data); };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (p) Out(p).AppendLine(e.Data); };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        return p;
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Process, StringBuilder> outputs = new System.Runtime.CompilerServices.ConditionalWeakTable<Process, StringBuilder>();
    static StringBuilder Out(Process p) { return outputs.GetOrCreateValue(p); }

    // Everything the process has written to stdout and stderr so far.
    public static string Output(Process p) { lock (p) return Out(p).ToString(); }

    // A plain static web server over a folder (Python's), on a free port of this machine; it logs each request.
    public static Process Serve(string dir, out string url)
    {
        var server = Start("python3", "-u -m http.server 0 --bind 127.0.0.1 --directory \"" + dir + "\"");
        string port = null;
        Assert.True(Until(() => (port = System.Text.RegularExpressions.Regex.Match(Output(server), @"port (\d+)").Groups[1].Value).Length > 0));
        url = "http://127.0.0.1:" + port;
        return server;
    }

    public static string Folder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rrt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Answers the first modal window that matches, once it is up.
    public static IDisposable Answer(Func<System.Windows.Forms.Form, bool> which, Action<System.Windows.Forms.Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Modal && which(f));
            if (form == null) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
        return timer;
    }

    // Mono's message box keeps its text in a field of its own.
    public static string MessageText(System.Windows.Forms.Form box)
    {
        return (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
    }

    public static bool Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
        {
            System.Windows.Forms.Application.DoEvents();
            if (done()) return true;
        }
        return done();
    }
}

// A window as the program builds it, behind the licence gate, on a clean slate: no settings kept,
// no autostart entry, and the game's files in a folder of the test's own.
public abstract class WindowTest : IDisposable
{
    protected readonly string Home = Helpers.Folder();
    protected System.Windows.Forms.Form Main;

    protected WindowTest()
    {
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Prefs.Key, false);
        Tweaks.SetStartWithWindows(false);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    protected void Open(bool hidden = false)
    {
        Main = new MainForm(hidden);
        bool active = hidden;
        Main.Activated += (s, e) => active = true;
        Main.Show();
        // The window manager puts a new window on the screen, in front, and it fades in.
        Assert.True(Helpers.Until(() => active && (hidden || Helpers.WindowOf(Process.GetCurrentProcess().Id) != IntPtr.Zero && Main.Opacity == 1)));
        // Mono sets the window's state properties a moment after the manager maps it.
        Helpers.Until(() => false, 1);
    }

    public virtual void Dispose()
    {
        // A question left (a preset still waiting) is answered yes.
        using (Helpers.Answer(f => f.GetType().Name == "MessageBoxForm", f => f.DialogResult = System.Windows.Forms.DialogResult.Yes))
            if (Main != null && !Main.IsDisposed) Main.Close();
        Main?.Dispose();
        // The window manager sees the window go, and the animations that were running end: the
        // animation clock is the first test thread's, and the next test may run on another.
        var clock = (System.Windows.Forms.Timer)typeof(Anim).GetField("timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        Helpers.Until(() => Helpers.WindowOf(Process.GetCurrentProcess().Id) == IntPtr.Zero && !clock.Enabled);
        Directory.Delete(Home, true);
    }

    protected static T Get<T>(object o, string name) { return (T)Member(o.GetType(), name).GetValue(o); }
    protected static void Set(object o, string name, object value) { Member(o.GetType(), name).SetValue(o, value); }
    protected static object Call(object o, string name, params object[] args)
    {
        return o.GetType().GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Invoke(o, args);
    }
    protected static void Click(System.Windows.Forms.Control c) { Call(c, "OnClick", EventArgs.Empty); }

    static System.Reflection.FieldInfo Member(Type t, string name)
    {
        return t.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    }
}
