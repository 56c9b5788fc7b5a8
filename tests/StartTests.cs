using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class StartTests
{
    const string Exe = "Program.exe";

    [Fact]
    public void WithoutAKeyTheActivationWindowOpensAndClosingItEndsTheProgram()
    {
        using (var p = Helpers.Start("mono", Exe, "ROBRUN_KEY_SERVER", "http://127.0.0.1:9", "ROBRUN_UPDATE_SITE", "http://127.0.0.1:9/"))
        {
            // The order-code hint is set as the activation window is shown.
            Assert.True(Helpers.Until(() => Helpers.Output(p).Contains("Order code, like")), Helpers.Output(p));
            IntPtr window = IntPtr.Zero;
            Assert.True(Helpers.Until(() => (window = Helpers.WindowOf(p.Id)) != IntPtr.Zero));
            Helpers.Close(window);
            Assert.True(p.WaitForExit(20000));
            Assert.Equal(0, p.ExitCode);
            // The main window registers its hotkeys as it opens; it never did.
            Assert.DoesNotContain("RegisterHotKey", Helpers.Output(p));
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
        Assert.Equal(new byte[] { 0, 0, 1, 0, 9, 0 }, ico.Take(6));
        int end = 6 + 16 * 9;
        foreach (int i in Enumerable.Range(0, 9))
        {
            int at = 6 + 16 * i, size = ico[at] == 0 ? 256 : ico[at], length = BitConverter.ToInt32(ico, at + 8), offset = BitConverter.ToInt32(ico, at + 12);
            Assert.Equal(end, offset);
            if (size >= 128) Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ico.Skip(offset).Take(4));
            else Assert.True(BitConverter.ToInt32(ico, offset) == 40 && BitConverter.ToInt32(ico, offset + 4) == size && BitConverter.ToInt32(ico, offset + 8) == 2 * size);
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
            Assert.Contains("XOR data length expected", output);
        }
    }
}
