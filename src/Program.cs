/*
 * Starts the desktop app or, with command-line switches, runs a console self-check or writes the
 * app's icon to a file. A normal start holds a named mutex so only one copy runs. It then installs
 * a pending update and restarts, shows the key screen until this PC is activated, and finally runs
 * the main window. A second copy asks the running one to show itself by broadcasting a registered
 * window message. The self-check exercises the parsing, colour, share-code, preset, license and
 * updater helpers. It also probes the live displays and the game, and its exit code is the number
 * of failed checks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    /// <summary>
    /// Count of failed checks in the self-check, raised by Check and returned as the process exit
    /// code, so 0 means every check passed.
    /// </summary>
    static int failed;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// RegisterWindowMessage gives the same id to every process that registers the same string, so
    /// a second copy and the running window agree on this message without sharing anything else.
    /// </summary>
    public static readonly int ShowMessage = RegisterWindowMessage("ROB RUN TWEAKER show");

    [STAThread]
    static int Main(string[] args)
    {
        // The self-check returns its failure count straight away, before the mutex, so it can run
        // beside an open copy of the app.
        if (args.Length > 0 && args[0] == "--selftest") return SelfTest();
        // Needs a second argument as the target path; with only "--make-icon" the app starts
        // normally.
        if (args.Length > 1 && args[0] == "--make-icon") { Logo.SaveIco(args[1]); return 0; }

        // "--tray" starts without showing the window and keeps a second copy from waking the
        // first.
        var quiet = args.Contains("--tray");
        bool fresh;
        // Whether this call created the named mutex tells the process if it is the first copy;
        // fresh is false when another copy already owns the name.
        var mutex = new Mutex(true, "ROB RUN TWEAKER single instance", out fresh);
        try
        {
            if (!fresh)
            {
                // 0xFFFF is the broadcast window handle, so every top-level window receives
                // ShowMessage and the running copy can bring itself forward.
                if (!quiet) PostMessage((IntPtr)0xFFFF, ShowMessage, IntPtr.Zero, IntPtr.Zero);
                return 0;
            }
            // "--updated" marks the restarted process so it doesn't try to install again and
            // restart in a loop.
            if (!args.Contains("--updated") && Updater.Install(Application.ExecutablePath))
            {
                // The mutex is released before the new process starts, so the restarted copy sees
                // itself as the first one instead of exiting as a duplicate.
                mutex.ReleaseMutex();
                // The "--tray" switch is passed on, so an update started from the tray comes back
                // hidden.
                Process.Start(Application.ExecutablePath, "--updated" + (quiet ? " --tray" : ""));
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // No key on this PC yet: show the key screen first.
            if (!License.Activated())
            {
                using (var keys = new KeyForm()) Application.Run(keys);
                // Closing the key screen without a working key ends the app.
                if (!License.Activated()) return 0;
                // After a fresh activation the main window is shown even if the app was started
                // for the tray, so the user sees the result.
                quiet = false;
            }
            Application.Run(new MainForm(quiet));
        }
        finally { mutex.Dispose(); }
        return 0;
    }

    /// <summary>
    /// Runs every check in order and prints each failure, then returns the count. The later part
    /// also reads the live display modes and the game's state, which only print and are not counted
    /// unless a Check wraps them.
    /// </summary>
    static int SelfTest()
    {
        int w, h, hz;
        // A plain "WxH" with no rate must give hz 0, the value that later means keep the monitor's
        // current refresh.
        if (!Res.Parse("1280x960", out w, out h, out hz) || w != 1280 || h != 960 || hz != 0) Check(false, "parse plain");
        if (!Res.Parse("1920 x 1080 @ 144 Hz", out w, out h, out hz) || w != 1920 || hz != 144) Check(false, "parse with Hz");
        if (Res.Parse("abc", out w, out h, out hz)) Check(false, "parse junk");
        if (Res.Aspect(1920, 1080) != "16:9" || Res.Aspect(1280, 960) != "4:3" || Res.Aspect(1680, 1050) != "16:10"
            || Res.Aspect(2560, 1080) != "21:9" || Res.Aspect(1280, 1024) != "5:4") Check(false, "aspect labels");

        // --- Filter matrix math (the part you can break without noticing) ---
        float[] ident = Filter.Matrix(0, 1, 1);                       // all sliders neutral
        // The matrix is 25 floats, 5 by 5 in row order; the diagonal sits at indices 0, 6, 12, 18
        // and 24, which are exactly those with i % 6 == 0.
        for (int i = 0; i < 25; i++) Check(Math.Abs(ident[i] - (i % 6 == 0 ? 1 : 0)) < 0.000001f, "identity matrix at defaults");

        float[] gray = Filter.Matrix(0, 0, 1);                        // 0% saturation = full grayscale
        // For each of the first three rows, equal entries at i*5, i*5+1 and i*5+2 feed that input
        // channel equally into red, green and blue, which is what makes the output gray.
        for (int i = 0; i < 3; i++) Check(gray[i * 5] == gray[i * 5 + 1] && gray[i * 5 + 1] == gray[i * 5 + 2], "grayscale at 0%");

        float[] hi = Filter.Matrix(0, 1.3f, 1.5f);                    // contrast pivots around mid-gray: 0.5 stays 0.5
        // Red output for a 0.5 gray input is 0.5 times column 0 of the three colour rows (indices
        // 0, 5, 10) plus the offset row entry at index 20; it must stay 0.5.
        Check(Math.Abs(0.5f * (hi[0] + hi[5] + hi[10]) + hi[20] - 0.5f) < 0.00001, "contrast pivots on mid-gray");

        // --- Shadow boost curve ---
        Check(Enumerable.Range(0, 256).All(i => Gamma.Curve(i / 255f, 0f) == i / 255f), "shadow boost 0 changes nothing");
        // The curve is sampled at all 256 byte levels with full strength, and each sample must be
        // strictly above the one before.
        var curve = Enumerable.Range(0, 256).Select(i => Gamma.Curve(i / 255f, 1f)).ToArray();
        Check(curve[0] == 0f && Math.Abs(curve[255] - 1f) < 0.000001f && Enumerable.Range(1, 255).All(i => curve[i] > curve[i - 1]),
            "shadow boost keeps black, white and the order of tones");
        Check(Gamma.Curve(0.1f, 1) > 0.3f && Gamma.Curve(0.9f, 1) < 0.92f,
            "shadow boost lifts dark tones a lot, bright ones barely");
        // Turning the boost off must succeed and leave it inactive even when nothing was applied
        // before.
        Check(Gamma.Set(0) && !Gamma.Active, "shadow boost off is a no-op when it was never on");

        // --- Share codes ---
        var code = new ShareCode { Color = new[] { -12, 115, 140, 30, 45 }, Width = 1280, Height = 960, Stretch = true, Preset = "pvp" };
        var text = code.ToString();
        var back = ShareCode.Parse("  " + text.ToLowerInvariant() + "\n");
        // A share code is 24 characters starting "RRS-"; Parse must accept it with extra
        // whitespace, a trailing newline and lowercase letters.
        Check(text.StartsWith("RRS-") && text.Length == 24 && back != null && back.Color.SequenceEqual(code.Color)
            && back.Width == 1280 && back.Height == 960 && back.Stretch && back.Preset == "pvp", "share code round trip");
        Func<int, string> typo = at => text.Substring(0, at) + (text[at] == 'A' ? 'B' : 'A') + text.Substring(at + 1);
        // Range(4, 19) flips each character at indices 4 through 22 between 'A' and 'B', and every
        // altered code must be refused.
        Check(Enumerable.Range(4, 19).All(at => ShareCode.Parse(typo(at)) == null), "share code with a typo is refused");
        // The prefix alone, free text, the first 20 characters, and the same body under the "RRT-"
        // license prefix all have to return null.
        Check(ShareCode.Parse("RRS-") == null && ShareCode.Parse("hello") == null && ShareCode.Parse(text.Substring(0, 20)) == null
            && ShareCode.Parse("RRT-" + text.Substring(4)) == null, "junk, cut-off and license keys aren't share codes");
        var bare = ShareCode.Parse(new ShareCode { Color = new[] { 99, 0, 999, -5, 50 }, Stretch = true }.ToString());
        // The worked case: sliders 99, 0, 999, -5, 50 come back as 50, 50, 200, 0, 50, and Stretch
        // set without a width comes back false with Width 0 and no preset.
        Check(bare != null && bare.Width == 0 && !bare.Stretch && bare.Preset == null
            && bare.Color.SequenceEqual(new[] { 50, 50, 200, 0, 50 }), "share code without resolution or preset, out-of-range sliders clamped");

        // --- Presets edit exactly their own keys, nothing else ---
        // The game rewrites this file itself, so keys that don't exist in it, and
        // strings where other (hidden) options are packed in, need handling:
        var sample = "{\"a\":1,\"cast_shadow_setting\":\"medium\",\"render_scale_setting\":1,\"controls\":\"{\\u0022x\\u0022:1}\",\"lod_bias_setting\":1,\"hdr_setting\":true}";
        // Read returns each value as its raw JSON text, so string values keep their quotes, as
        // "\"low\"" shows, while numbers and booleans do not.
        var patched = Game.Patch(sample, Game.Potato);
        var values = Game.Read(patched, Game.Potato.Keys);
        Check(values["cast_shadow_setting"] == "\"low\"" && values["render_scale_setting"] == "0.5"
            && values["lod_bias_setting"] == "0.3" && values["hdr_setting"] == "false", "preset patch");
        // The escaped JSON inside "controls" must survive byte for byte, and the leading "a" key
        // must still open the file.
        Check(patched.StartsWith("{\"a\":1,") && patched.Contains("\"controls\":\"{\\u0022x\\u0022:1}\""), "patch leaves other keys alone");
        Check(!patched.Contains("settings_water"), "patch never adds keys");
        // Same treats "0.300000012" and "0.3" as equal, so a float re-saved by the game still
        // counts as matching the preset.
        Check(Game.Same("0.300000012", "0.3") && !Game.Same("\"low\"", "\"medium\""), "value compare (game re-saves floats imprecisely)");

        // --- Performance toggles edit only what they own, and undo fully ---
        Check(Tweaks.GpuValue("SwapEffectUpgradeEnable=1;", true) == "GpuPreference=2;SwapEffectUpgradeEnable=1;", "gpu on keeps other options");
        Check(Tweaks.GpuValue("GpuPreference=1;", true) == "GpuPreference=2;", "gpu on replaces an older choice");
        Check(Tweaks.GpuValue("GpuPreference=2;SwapEffectUpgradeEnable=1;", false) == "SwapEffectUpgradeEnable=1;", "gpu off keeps other options");
        // When GpuPreference was the only entry, turning off leaves an empty string.
        Check(Tweaks.GpuValue("GpuPreference=2;", false) == "", "gpu off clears the value");

        // --- Logo round trip: .ico in, .ico out, icon out of it ---
        var tmp = Path.Combine(Path.GetTempPath(), "robruntweaker-selftest.ico");
        // Writes a real .ico to the temp folder, loads its 48 px image and deletes the file again.
        Logo.SaveIco(tmp);
        using (var ico = new Icon(tmp, 48, 48)) Check(ico.Width == 48, "icon file loads");
        File.Delete(tmp);
        using (var icon = Logo.MakeIcon())
        using (var small = new Icon(icon, 16, 16))
            Check(small.Width == 16, "window and tray icon has a real 16 px image");

        // --- License keys: only this signature maker's keys, tied to this PC ---
        var pc = License.PcCode();
        // The PC code must already be in normal form and must come out the same on a second read.
        Check(License.NormalCode(pc) == pc && pc == License.PcCode(), "PC code is well-formed and stable");
        // Spaces and lowercase are tidied into four dash-separated groups of four; eight
        // characters or a non-hex letter such as G give null.
        Check(License.NormalCode(" a1b2c3d4 e5f6-0718 ") == "A1B2-C3D4-E5F6-0718" && License.NormalCode("A1B2-C3D4") == null
            && License.NormalCode("G1B2-C3D4-E5F6-0718") == null, "PC code input forms");
        var board = License.SmbiosUuid();
        try
        {
            // The firmware UUID is compared after formatting through Guid, so only the text layout
            // and letter case may differ from the WMI value.
            using (var wmi = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                foreach (ManagementObject m in wmi.Get())
                    Check(board != null && string.Equals(new Guid(board).ToString(), (string)m["UUID"], StringComparison.OrdinalIgnoreCase),
                        "motherboard ID read from firmware matches Windows' own (WMI)");
        }
        catch (ManagementException) { Console.WriteLine("WMI unavailable, motherboard ID not cross-checked"); }
        var something = new byte[64];
        new Random(7).NextBytes(something);
        // 64 bytes are 512 bits, and at 5 bits per character that needs 103 characters, the last
        // one only partly used.
        Check(License.FromBase32(License.ToBase32(something)).SequenceEqual(something) && License.ToBase32(something).Length == 103, "key text round trip");

        // A throwaway P-256 key pair, exportable so its private and public blobs can be passed to
        // Sign, Verify and Manifest.
        using (var key = CngKey.Create(CngAlgorithm.ECDsaP256, null,
            new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport }))
        {
            var priv = key.Export(CngKeyBlobFormat.EccPrivateBlob);
            var pub = key.Export(CngKeyBlobFormat.EccPublicBlob);
            var mine = License.Sign(pc, priv);
            // The second form is lowercase with surrounding spaces and a line break, checked
            // against the PC code without dashes.
            Check(License.Verify(mine, pc, pub) && License.Verify(" " + mine.ToLowerInvariant() + "\r\n", pc.Replace("-", ""), pub),
                "a key works on its own PC (pasted with spaces or lowercase too)");
            Check(!License.Verify(mine, "0000-0000-0000-0001", pub), "the same key fails on another PC");
            // Character 20 is flipped between 'A' and 'B', which must break the signature.
            var tampered = mine.ToCharArray(); tampered[20] = tampered[20] == 'A' ? 'B' : 'A';
            Check(!License.Verify(new string(tampered), pc, pub), "a key with one character changed fails");
            // The two-argument Verify checks against the app's own public key, so a key signed by
            // the throwaway pair must fail.
            Check(!License.Verify(mine, pc), "a key from a different key maker fails here");

            // One-click update: version.txt carries the new version and the file's hash, signed.
            var newFile = Encoding.UTF8.GetBytes("pretend new version");
            var manifest = Updater.Manifest(newFile, new Version(9, 0, 0, 0), priv);
            string hash;
            // Newer returns the offered version string only when it is above the given version and
            // the signature checks out, and it hands back the file's hash.
            Check(Updater.Newer(manifest, Updater.Current, pub, out hash) == "9.0.0.0" && hash == Updater.Sha(newFile), "update: a newer signed version is offered, with its file hash");
            Check(Updater.Newer(manifest.Replace("\n", "\r\n"), Updater.Current, pub, out hash) == "9.0.0.0", "update: Windows line endings are fine");
            Check(Updater.Newer("\uFEFF" + manifest, Updater.Current, pub, out hash) == "9.0.0.0", "update: a version.txt saved with a BOM is fine");
            Check(Updater.Newer(manifest, new Version(9, 0, 0, 0), pub, out hash) == null && Updater.Newer(manifest, new Version(9, 1), pub, out hash) == null,
                "update: not offered when already on it or newer");
            Check(Updater.Newer(manifest.Replace("9.0.0.0", "9.0.0.1"), Updater.Current, pub, out hash) == null, "update: a changed version number breaks the signature");
            Check(Updater.Newer(manifest.Replace(Updater.Sha(newFile), Updater.Sha(something)), Updater.Current, pub, out hash) == null, "update: a changed file hash breaks the signature");
            // A public key blob that is not the throwaway pair's must make Newer refuse the same
            // manifest.
            Check(Updater.Newer(manifest, Updater.Current, Convert.FromBase64String("RUNTMSAAAABHre4BR/+a8XdBEbaaZ006FrKPGaKnNUo/RkQ3usbw1302sF2Y7F9jfNA8NVKFxYa1X4jio8zWKCtGA3KbH/9O"), out hash) == null,
                "update: one signed by another key is refused");
            Check(Updater.Newer("junk", Updater.Current, pub, out hash) == null && Updater.Newer(null, Updater.Current, pub, out hash) == null
                && Updater.Newer("9.0\nabc\nnot base64!", Updater.Current, pub, out hash) == null, "update: junk version.txt refused");
        }
        Check(!License.Verify("", pc) && !License.Verify("RRT-HELLO", pc) && !License.Verify("RRT-" + License.ToBase32(something), pc)
            && !License.Verify(null, pc), "junk keys fail (and the built-in public key loads)");
        // A non-null result from Activate means the key was refused; blank text counts as a wrong
        // key.
        Check(License.Activate("RRT-" + License.ToBase32(something)) != null && License.Activate("  ") != null, "Activate refuses a wrong key");

        // The buy link carries this PC's code (the same one the key is signed for)
        Check(License.BuyLink().EndsWith("client_reference_id=" + pc), "Buy link carries this PC's code");

        // Order codes are the bought license, not a machine, so they follow a different
        // shape and can be read back out of the download's file name
        Check(License.NormalOrder(" abcde fgh23 ") == "ABCDE-FGH23" && License.NormalOrder("ABCDE-FGH2") == null
            && License.NormalOrder("ABCDE-FGH18") == null && License.NormalOrder(pc) == null, "order codes: tidied up, wrong length, 0/1/8/9 and PC codes refused");
        // The order code sits in parentheses in the file name; letter case is tidied, and a
        // trailing "(1)" from a repeated download is skipped.
        Check(License.OrderInFileName(@"C:\Users\x\Downloads\ROB RUN TWEAKER (ABCDE-FGH23).exe") == "ABCDE-FGH23"
            && License.OrderInFileName(@"C:\d\ROB RUN TWEAKER (abcde-fgh23) (1).exe") == "ABCDE-FGH23"
            && License.OrderInFileName(@"C:\d\ROB RUN TWEAKER (1).exe") == null
            && License.OrderInFileName(@"C:\d\ROB RUN TWEAKER.exe") == null, "order code read from the download's file name, also after the browser adds (1)");
        Check(License.Claim("not a code") != null, "Claim refuses text that isn't an order code (without asking the server)");

        Console.WriteLine("license: PC code {0}, activated: {1}", pc, License.Activated());

        // A null device name reads the primary display.
        var mode = Res.Current(null);
        Console.WriteLine("current {0}x{1}@{2}, {3} modes listed", mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency, Res.Modes(null).Count);
        var screens = Res.Monitors();
        for (var s = 0; s < screens.Count; s++)
        {
            var now = Res.Current(screens[s].DeviceName);
            Console.WriteLine("{0} ({1}), {2} modes", Res.Label(screens[s], s), screens[s].DeviceName, Res.Modes(screens[s].DeviceName).Count);
            // Make with Hz 0 keeps the monitor's current refresh, and true only tests the mode, so
            // the desktop is left as it was.
            Check(Res.Change(screens[s].DeviceName, Res.Make(screens[s].DeviceName, now.dmPelsWidth, now.dmPelsHeight, 0, false), true) == 0, "driver accepts the current mode on " + screens[s].DeviceName);
        }

        // --- How the game is found: a process's path from the system list, no handle needed ---
        var self = Game.ImagePath(Process.GetCurrentProcess().Id);
        Check(self != null && string.Equals(self, Game.NtPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase),
            "a process's .exe path from the system list (no handle) matches this app's own path");
        // The game's processes, window and settings are only printed, so the self-check passes on
        // a PC where the game isn't installed or running.
        var pids = Game.Pids();
        Console.WriteLine("ROB RUN processes: {0} by name, {1} confirmed as the Steam copy",
            Process.GetProcessesByName("ROB RUN").Length, pids.Length);
        var win = Game.Window(pids);
        Console.WriteLine("ROB RUN window: {0}, on {1}, in front: {2}",
            win != IntPtr.Zero ? "found" : "none", win != IntPtr.Zero ? Screen.FromHandle(win).DeviceName : "-", Game.Focused(pids));
        Console.WriteLine("ROB RUN settings file: {0}, active preset: {1}, game running: {2}", Game.SettingsFile() != null ? "found" : "not found", Game.Active() ?? "none", Game.Running());
        var exe = Game.Exe();
        Console.WriteLine("ROB RUN exe: {0}, high-perf GPU set: {1}, mouse accel: {2}, power plan: {3}",
            exe ?? "not found", exe != null && Tweaks.GpuHigh(exe), Tweaks.MouseAccelOn() ? "on" : "off", Tweaks.ActivePlan());

        // Set back what was there; applying the same mode doesn't change anything
        Check(Res.Change(null, Res.Make(null, mode.dmPelsWidth, mode.dmPelsHeight, 0, false), true) == 0, "driver accepts current mode");

        // Stretch it to fill: ask Windows to stretch (1), not centre (2), when a mode
        // that isn't the monitor's own size is asked for.
        var asked = Res.Make(null, mode.dmPelsWidth, mode.dmPelsHeight, 0, true);
        // 0x20000000 is the dmFields bit that tells Windows dmDisplayFixedOutput is set; without
        // it the stretch value would be ignored.
        Check(asked.dmDisplayFixedOutput == 1 && (asked.dmFields & 0x20000000) != 0, "Stretch to fill asks Windows to stretch (1), not center (2)");

        // The screen's graphics settings change, and set back afterwards
        Check(Filter.Init() && Filter.Set(0, 1, 1), "screen color filter");
        Filter.Off();

        Console.WriteLine(failed == 0 ? "ALL OK" : failed + " FAILED");
        return failed;
    }

    /// <summary>
    /// Only failures are printed, so a clean run shows just the informational lines and "ALL OK".
    /// </summary>
    static void Check(bool ok, string what)
    {
        if (!ok) { failed++; Console.WriteLine("FAIL " + what); }
    }
}
