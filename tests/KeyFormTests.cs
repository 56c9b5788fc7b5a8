/*
 * Drives the activation window against a local HTTP server that serves an empty folder. The xUnit
 * class fixture starts that server and sets its URL in an environment variable, and every test in
 * the class shares it. The fixture is created before the test class, so the URL is in place before
 * the form field is built. Each test then gets a fresh, shown KeyForm that Dispose closes again.
 * Private controls and members are reached by name through the WindowTest helpers Get, Set, Call
 * and Click.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

// The key server's stand-in: a static web server over an empty folder, so it refuses every order and knows no payment.
public class KeyServer : IDisposable
{
    readonly string folder = Helpers.Folder();
    public readonly Process Server;

    public KeyServer()
    {
        string url;
        Server = Helpers.Serve(folder, out url);
        // Read once, where KeyForm reads its constant.
        Environment.SetEnvironmentVariable("ROBRUN_KEY_SERVER", url);
    }

    public void Dispose() { Server.Kill(); Directory.Delete(folder, true); }
}

public class KeyFormTests : WindowTest, IClassFixture<KeyServer>
{
    readonly KeyServer server;
    readonly KeyForm form = new KeyForm();

    public KeyFormTests(KeyServer server)
    {
        this.server = server;
        form.Show();
    }

    public override void Dispose()
    {
        form.Dispose();
        base.Dispose();
    }

    string Status { get { return Get<StatusText>(form, "status").Text; } }

    /// <summary>
    /// Writes into the private "key" box and presses "activate", so each entry takes the same path
    /// as a user's typing and click.
    /// </summary>
    void Enter(string text)
    {
        Get<TextBox>(form, "key").Text = text;
        Click(Get<FlatButton>(form, "activate"));
    }

    [Fact]
    public void UnlockAsksTheKeyServerAndOtherInputGetsItsMessage()
    {
        Enter("");
        Assert.Equal("Enter the order code from the download page.", Status);
        Enter("hello");
        // The form must show exactly the text that License.Activate returns for this input.
        Assert.Equal(License.Activate("hello"), Status);
        using (var maker = CngKey.Create(CngAlgorithm.ECDsaP256, null, new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport }))
            Enter(License.Sign("0000-0000-0000-0001", maker.Export(CngKeyBlobFormat.EccPrivateBlob)));
        Assert.StartsWith("This key isn't for this PC.", Status);
        Enter("abcde fgh23");
        Assert.True(Helpers.Until(() => Status == "This order code wasn't found, or it's already unlocked on another PC."));
        Assert.Contains("GET /claim?order=ABCDE-FGH23&pc=" + License.PcCode(), Helpers.Output(server.Server));
        Assert.False(License.Activated());
    }

    [Fact]
    public void AfterBuyingThePollGivesUpWithItsMessageOnceThirtyMinutesPass()
    {
        Call(form, "Wait");
        Assert.Equal("Waiting for your payment. Keep this window open.", Status);
        var poll = Get<Timer>(form, "poll");
        Assert.True(poll.Enabled);
        // A deadline one second in the past plus one forced tick makes the poll give up at once,
        // with no thirty-minute wait.
        Set(form, "waitUntil", DateTime.Now.AddSeconds(-1));
        Call(poll, "OnTick", EventArgs.Empty);
        Assert.True(Helpers.Until(() => !poll.Enabled));
        Assert.Equal("No payment showed up yet. If you paid, contact the seller with the PC code below.", Status);
    }

    [Fact]
    public void TheFooterCopiesThePcCodeAndEscapeCloses()
    {
        // The left click at client point (200, 350) is expected to land on the footer, and the
        // asserts then check the clipboard and the status.
        Call(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 200, 350, 0));
        Assert.Equal(License.PcCode(), Clipboard.GetText());
        Assert.Equal("PC code copied.", Status);
        Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.True(Helpers.Until(() => !form.Visible));
    }
}
