/*
 * Checks License signing and the PC code, Updater manifests, display modes through Res, the
 * process image path, and the colour effect and gamma ramp. The static constructor makes one P-256
 * key pair as raw CNG blobs, used by LicenseTests for both signing and checking. DisplayTests puts
 * the primary screen back to its native mode after each test.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

// What the selftest checks after Mono's icon limit, on the stand-ins.
public class LicenseTests
{
    static byte[] priv, pub;

    static LicenseTests()
    {
        using (var key = CngKey.Create(CngAlgorithm.ECDsaP256, null, new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport }))
        {
            priv = key.Export(CngKeyBlobFormat.EccPrivateBlob);
            pub = key.Export(CngKeyBlobFormat.EccPublicBlob);
        }
    }

    [Fact]
    public void AKeyWorksOnlyOnItsOwnPcAndOnlyFromItsOwnMaker()
    {
        string pc = License.PcCode(), key = License.Sign(pc, priv);
        Assert.Equal(pc, License.NormalCode(pc));
        // Verify must accept a key with spaces, lower case and CRLF, and a PC code without dashes.
        Assert.True(License.Verify(" " + key.ToLowerInvariant() + "\r\n", pc.Replace("-", ""), pub));
        Assert.False(License.Verify(key, "0000-0000-0000-0001", pub));
        // Character 20 is switched between A and B, so exactly one character differs from the
        // signed key.
        var tampered = key.ToCharArray(); tampered[20] = tampered[20] == 'A' ? 'B' : 'A';
        Assert.False(License.Verify(new string(tampered), pc, pub));
        // The built-in key is the publisher's: a key from any other maker is refused, also by Activate.
        Assert.False(License.Verify(key, pc));
        Assert.StartsWith("This key isn't for this PC", License.Activate(key));
        Assert.False(License.Activated());
    }

    [Fact]
    public void AnUpdateIsOfferedOnlyWhenNewerAndSignedAsItIs()
    {
        var file = Encoding.UTF8.GetBytes("pretend new version");
        string manifest = Updater.Manifest(file, new Version(9, 0, 0, 0), priv), hash;
        // A leading BOM and CRLF line ends are accepted. Newer returns the version and puts the
        // file's hash in hash.
        Assert.Equal("9.0.0.0", Updater.Newer("\uFEFF" + manifest.Replace("\n", "\r\n"), Updater.Current, pub, out hash));
        Assert.Equal(Updater.Sha(file), hash);
        // An equal version is not newer. Changing the version or the hash breaks the signature,
        // the built-in public key does not match the test signer, and a malformed manifest gives
        // null.
        Assert.Null(Updater.Newer(manifest, new Version(9, 0, 0, 0), pub, out hash));
        Assert.Null(Updater.Newer(manifest.Replace("9.0.0.0", "9.0.0.1"), Updater.Current, pub, out hash));
        Assert.Null(Updater.Newer(manifest.Replace(Updater.Sha(file), Updater.Sha(new byte[1])), Updater.Current, pub, out hash));
        Assert.Null(Updater.Newer(manifest, Updater.Current, Convert.FromBase64String(Updater.PublicKey), out hash));
        Assert.Null(Updater.Newer("9.0\nabc\nnot base64!", Updater.Current, pub, out hash));
    }

    [Fact]
    public void ThePcCodeComesFromTheBoardAsWindowsShowsIt()
    {
        // The UUID that WMI reports must equal the Guid built from SmbiosUuid's bytes, ignoring
        // case.
        using (var wmi = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
            Assert.Equal((string)wmi.Get().Single()["UUID"], new Guid(License.SmbiosUuid()).ToString(), StringComparer.OrdinalIgnoreCase);
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", License.PcCode());
    }
}

public class DisplayTests : IDisposable
{
    readonly string device = Screen.PrimaryScreen.DeviceName;

    /// <summary>
    /// Runs even when a test fails halfway, so the screen does not stay at 1024 x 768.
    /// </summary>
    public void Dispose() { Res.Native(device); }

    [Fact]
    public void TheDriverSwitchesToAListedModeAndBackAndRefusesOthers()
    {
        var own = Res.Current(device);
        var sizes = Res.Sizes(device);
        // The current mode must be listed, with the same refresh rate as sizes[0].
        Assert.Contains(Tuple.Create(own.dmPelsWidth, own.dmPelsHeight, sizes[0].Item3), sizes);
        Assert.Contains(sizes, s => s.Item1 == 1024 && s.Item2 == 768);
        var small = Res.Make(device, 1024, 768, 0, true);
        // A refresh rate of 0 passed to Make keeps the monitor's current rate, as this comparison
        // shows.
        Assert.Equal(own.dmDisplayFrequency, small.dmDisplayFrequency);
        // With true the change is only tested: it returns 0 and the width stays the same. With
        // false it is applied.
        Assert.Equal(0, Res.Change(device, small, true));
        Assert.Equal(own.dmPelsWidth, Res.Current(device).dmPelsWidth);
        Assert.Equal(0, Res.Change(device, small, false));
        Assert.Equal(1024, Res.Current(device).dmPelsWidth);
        Assert.Equal(1, Res.Current(device).dmDisplayFixedOutput);
        Assert.Equal(0, Res.Native(device));
        Assert.Equal(own.dmPelsWidth, Res.Current(device).dmPelsWidth);
        int refused = Res.Change(device, Res.Make(device, 1000, 700, 0, false), true);
        // 1000 x 700 is not a listed mode, so the driver refuses it and Error turns the code into
        // this message.
        Assert.Equal("Your graphics driver doesn't offer this resolution on this monitor.", Res.Error(refused, false));
    }
}

public class ProcessAndColorTests
{
    [Fact]
    public void AProcesssImageFromTheSystemListIsItsOwnPath()
    {
        Assert.Equal(Game.NtPath(Application.ExecutablePath), Game.ImagePath(Process.GetCurrentProcess().Id), StringComparer.OrdinalIgnoreCase);
        // No process has id int.MaxValue, so ImagePath returns null instead of a path.
        Assert.Null(Game.ImagePath(int.MaxValue));
    }

    [Fact]
    public void TheColorEffectAndTheGammaRampAreSetAndTakenBack()
    {
        Assert.True(Filter.Init());
        Assert.True(Filter.Set(0.1f, 1.4f, 1.2f));
        Assert.Equal(Filter.Matrix(0.1f, 1.4f, 1.2f), Helpers.Effect());
        Filter.Off();
        Assert.Equal(Filter.Matrix(0, 1, 1), Helpers.Effect());

        Assert.True(Gamma.Set(0.5f) && Gamma.Active);
        // The ramp holds 768 entries, three channels of 256, so 512 + 40 is entry 40 of the third
        // channel.
        Assert.Equal((ushort)Math.Round(Gamma.Curve(40 / 255f, 0.5f) * 65535), Helpers.Ramp()[512 + 40]);
        Assert.True(Gamma.Set(0) && !Gamma.Active);
        // Gamma.Set(0) turns the ramp off and leaves identity in every channel: i % 256 * 257.
        Assert.Equal(Enumerable.Range(0, 768).Select(i => (ushort)(i % 256 * 257)), Helpers.Ramp());
    }
}
