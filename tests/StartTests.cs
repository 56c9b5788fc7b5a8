/*
 * Runs the built Program.exe under mono as separate processes, with the key server and update site
 * URLs passed in environment variables. Each of the two servers serves its own temporary folder
 * through Helpers.Serve. Tests read the program's output and the servers' request logs to see
 * which requests were made. They also check that the executable was not replaced, and that only
 * the activation window opened. The same file also checks the ICO layout written by --make-icon,
 * the --selftest output, and a second launch while the single-instance mutex is held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Program's own starts, as a user runs them, against the stand-ins of the key server (an empty
// folder) and of the update site (a version.txt the publisher didn't sign, and the program).
public class StartTests : IDisposable
{
    const string Exe = "Program.exe";
    readonly string keys = Helpers.Folder(), site = Helpers.Folder(), keyUrl, siteUrl;
    readonly Process keyServer, updateSite;

    public StartTests()
    {
        // The site folder holds the version.txt from the test folder and a copy of the program
        // under its download name.
        File.Copy(Path.Combine(Helpers.Dir, "update-site", "version.txt"), Path.Combine(site, "version.txt"));
        File.Copy(Path.Combine(Helpers.Dir, Exe), Path.Combine(site, "ROB RUN TWEAKER.exe"));
        keyServer = Helpers.Serve(keys, out keyUrl);
        updateSite = Helpers.Serve(site, out siteUrl);
    }

    public void Dispose()
    {
        keyServer.Kill(); updateSite.Kill();
        Directory.Delete(keys, true); Directory.Delete(site, true);
    }

    Process Run(string exe, string args)
    {
        // The update site URL is passed with a trailing slash; the key server URL is passed
        // without one.
        return Helpers.Start("mono", "\"" + exe + "\" " + args, "ROBRUN_KEY_SERVER", keyUrl, "ROBRUN_UPDATE_SITE", siteUrl + "/");
    }

    // The activation window is up once it has set its order-code hint; its close box ends the program.
    static void CloseActivation(Process p)
    {
        // Passing the output as the message shows what the program printed if the hint never
        // appears.
        Assert.True(Helpers.Until(() => Helpers.Output(p).Contains("Order code, like")), Helpers.Output(p));
        IntPtr window = IntPtr.Zero;
        // The assignment inside the lambda keeps the last handle found, so the window can be
        // closed once it exists.
        Assert.True(Helpers.Until(() => (window = Helpers.WindowOf(p.Id)) != IntPtr.Zero));
        Helpers.Close(window);
        Assert.True(p.WaitForExit(20000));
        Assert.Equal(0, p.ExitCode);
        // The main window registers its hotkeys as it opens; it never did.
        Assert.DoesNotContain("RegisterHotKey", Helpers.Output(p));
    }

    [Fact]
    public void TheUpdateCheckRefusesAnUnsignedVersionAndWithoutAKeyOnlyTheActivationWindowOpens()
    {
        // Bytes read before the run are compared afterwards, together with the absence of .old and
        // .new files, to show no update was installed.
        byte[] before = File.ReadAllBytes(Path.Combine(Helpers.Dir, Exe));
        using (var p = Run(Exe, ""))
        {
            CloseActivation(p);
            Assert.Contains("GET /version.txt", Helpers.Output(updateSite));
            Assert.DoesNotContain("GET /ROB", Helpers.Output(updateSite));
            Assert.Equal(before, File.ReadAllBytes(Path.Combine(Helpers.Dir, Exe)));
            Assert.False(File.Exists(Path.Combine(Helpers.Dir, Exe + ".old")) || File.Exists(Path.Combine(Helpers.Dir, Exe + ".new")));
            // Without an order code in its name, the window asks once for a key already paid for.
            Assert.Contains("GET /key?pc=" + License.PcCode(), Helpers.Output(keyServer));
        }
        using (var p = Run(Exe, "--updated"))
            CloseActivation(p);
        // The --updated start made no version check, so exactly one request for version.txt was
        // logged across both runs.
        Assert.Equal(1, Helpers.Output(updateSite).Split('\n').Count(l => l.Contains("GET /version.txt")));
    }

    [Fact]
    public void AnOrderCodeInTheProgramsFileNameIsClaimedAsTheWindowOpens()
    {
        // The order code in the file name is lower case, and the claim request carries it
        // upper-cased. The config, native library and BouncyCastle go next to it, so it runs from
        // the site folder.
        string named = Path.Combine(site, "ROB RUN TWEAKER (abcde-fgh23).exe");
        File.Copy(Path.Combine(Helpers.Dir, Exe), named);
        File.Copy(Path.Combine(Helpers.Dir, Exe + ".config"), named + ".config");
        foreach (var file in new[] { "libwindows.so", "BouncyCastle.Cryptography.dll" }) File.Copy(Path.Combine(Helpers.Dir, file), Path.Combine(site, file));
        using (var p = Run(named, "--updated"))
        {
            Assert.True(Helpers.Until(() => Helpers.Output(keyServer).Contains("GET /claim?order=ABCDE-FGH23&pc=" + License.PcCode())));
            CloseActivation(p);
        }
    }

    [Fact]
    public void MakeIconWritesAWellFormedIcoFile()
    {
        string path = Path.Combine(Path.GetTempPath(), "rrt-" + Guid.NewGuid().ToString("N") + ".ico");
        using (var p = Helpers.Start("mono", Exe + " --make-icon \"" + path + "\""))
            Assert.True(p.WaitForExit(30000) && p.ExitCode == 0);
        byte[] ico = File.ReadAllBytes(path);
        File.Delete(path);
        // The ICO header is reserved 0, type 1 for an icon, and an image count of 9, each as a
        // little-endian 16-bit value.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 9, 0 }, ico.Take(6));
        // The first image must start right after the header and the nine 16-byte directory
        // entries, at 6 + 144 = 150.
        int end = 6 + 16 * 9;
        foreach (int i in Enumerable.Range(0, 9))
        {
            // In each entry, byte 0 is the width, with 0 meaning 256. Bytes 8 and 12 hold the data
            // length and the offset.
            int at = 6 + 16 * i, size = ico[at] == 0 ? 256 : ico[at], length = BitConverter.ToInt32(ico, at + 8), offset = BitConverter.ToInt32(ico, at + 12);
            Assert.Equal(end, offset);
            // Images of 128 and up must be PNG. Smaller ones must start with a 40-byte bitmap
            // header whose height is twice the width, for the image and its mask.
            if (size >= 128) Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ico.Skip(offset).Take(4));
            else Assert.True(BitConverter.ToInt32(ico, offset) == 40 && BitConverter.ToInt32(ico, offset + 4) == size && BitConverter.ToInt32(ico, offset + 8) == 2 * size);
            // Each image must start where the one before it ended, and the last one must end at
            // the end of the file.
            end = offset + length;
        }
        Assert.Equal(ico.Length, end);
    }

    [Fact]
    public void SelftestPassesEveryCheckBeforeMonosIconLimit()
    {
        using (var p = Helpers.Start("mono", Exe + " --selftest"))
        {
            Assert.True(p.WaitForExit(60000));
            string output = Helpers.Output(p);
            Assert.DoesNotContain("FAIL", output);
            // The selftest must print no FAIL and must reach output that contains this text.
            Assert.Contains("XOR data length expected", output);
        }
    }
}

public class SecondLaunchTests : WindowTest
{
    [Fact]
    public void ASecondLaunchShowsTheFirstCopysWindowInsteadOfStarting()
    {
        bool fresh;
        // The first copy as Program.Main runs it once activated: the mutex, then the main window, here from the tray.
        using (new Mutex(true, "ROB RUN TWEAKER single instance", out fresh))
        {
            // fresh is true only if this process created the mutex, so it now holds it as a first
            // copy would.
            Assert.True(fresh);
            Open(true);
            using (var second = Helpers.Start("mono", "Program.exe"))
                Assert.True(second.WaitForExit(20000) && second.ExitCode == 0);
            Assert.True(Helpers.Until(() => Main.Visible));
        }
    }
}
