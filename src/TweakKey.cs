/*
 * Drives activation and self-update. KeyForm picks one of two layouts at construction: in the
 * purchase layout Buy opens the payment page and a four-second timer fetches a key in the
 * background until one activates or thirty minutes pass, while the manual layout shows the PC code
 * to copy out and takes a typed license key. Network work runs on background threads and returns
 * through BeginInvoke, and a null result means success and closes the window. Updater accepts a
 * signed three-line manifest naming a newer version, then downloads, hash-checks and
 * version-checks the exe before swapping it in.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

// The activation window. With a buy link it offers the purchase and unlocks
// by itself once the payment shows up; without one it shows the PC code to
// send to the seller and takes the key that comes back.
class KeyForm : Form {
    public const string BuyPage = "https://buy.stripe.com/PAYMENT_LINK_ID";
    /// <summary>
    /// An environment variable overrides the key server address; without it the built-in address is
    /// used.
    /// </summary>
    public static readonly string KeyServer = Environment.GetEnvironmentVariable("ROBRUN_KEY_SERVER") ?? "https://keys.downloads.example";
    /// <summary>
    /// Edit-control message that sets grey placeholder text; sent from OnShown once the key box has
    /// a handle.
    /// </summary>
    const int EM_SETCUEBANNER = 0x1501;

    /// <summary>
    /// Card, CodeBox and Box belong to the manual layout; BuyCard, OrderCard, OrderBox and Footer
    /// to the purchase layout, and OnPaint draws only one set.
    /// </summary>
    static readonly Rectangle Card = new Rectangle(16, 70, 388, 264);
    static readonly Rectangle CodeBox = new Rectangle(34, 106, 250, 36);
    static readonly Rectangle Box = new Rectangle(34, 206, 352, 36);
    static readonly Rectangle BuyCard = new Rectangle(16, 70, 388, 156);
    static readonly Rectangle OrderCard = new Rectangle(16, 236, 388, 96);
    static readonly Rectangle OrderBox = new Rectangle(34, 278, 226, 36);
    static readonly Rectangle Footer = new Rectangle(16, 342, 388, 18);

    readonly TextBox code;
    readonly FlatButton copy;
    readonly TextBox key;
    readonly StatusText status;
    readonly FlatButton buy;
    readonly FlatButton activate;
    /// <summary>
    /// Animation step: each call adds .14 opacity and returns true until it reaches 1, so from 0 it
    /// takes eight calls (seven reach .98, the eighth clamps to 1).
    /// </summary>
    readonly Func<bool> fadeIn;
    readonly System.Windows.Forms.Timer poll;
    readonly bool canBuy;
    /// <summary>
    /// Deadline set by Wait; Fetched gives up polling once it has passed.
    /// </summary>
    DateTime waitUntil;
    /// <summary>
    /// True while a FetchKey thread runs, so timer ticks during a slow request don't start a second
    /// one. Set and cleared only on the UI thread.
    /// </summary>
    bool fetching;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);

    public KeyForm() {
        code = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.Field10, ReadOnly = true, Bounds = new Rectangle(46, 115, 226, 20), AccessibleName = "Your PC code" };
        copy = new FlatButton("Copy", false) { Bounds = new Rectangle(292, 106, 94, 36) };
        key = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.Field10, Bounds = new Rectangle(46, 215, 328, 20), AccessibleName = "License key" };
        status = new StatusText { Bounds = new Rectangle(34, 248, 352, 32), BackColor = Theme.Card, ForeColor = Theme.Muted, Font = Theme.Small, Wrap = true };
        buy = new FlatButton("Buy a key", false) { Bounds = new Rectangle(34, 284, 120, 36) };
        activate = new FlatButton("Activate", true) { Bounds = new Rectangle(266, 284, 120, 36) };
        poll = new System.Windows.Forms.Timer { Interval = 4000 };
        canBuy = BuyPage.Length > 0 && KeyServer.Length > 0;

        Text = "ROB RUN TWEAKER";
        Font = Theme.Body;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 372);
        Icon = Logo.MakeIcon();
        AllowTransparency = true;
        fadeIn = delegate { Opacity = Math.Min(1, Opacity + .14); return Opacity < 1; };

        code.Text = License.PcCode();
        copy.Click += delegate {
            Clipboard.SetText(code.Text);
            status.ForeColor = Theme.Muted;
            status.Text = "PC code copied. Send it to the seller with your order.";
        };
        buy.Visible = canBuy;
        // The purchase layout reuses the same controls: the PC code box and its Copy button are
        // hidden, Buy becomes the primary button, and the key box moves into the order card as an
        // order code field.
        if (canBuy) {
            code.Visible = copy.Visible = false;
            buy.Primary = true;
            buy.Bounds = new Rectangle(226, 176, 160, 36);
            status.Bounds = new Rectangle(34, 140, 352, 32);
            key.Bounds = new Rectangle(46, 287, 202, 20);
            key.AccessibleName = "Order code";
            activate.Text = "Unlock";
            activate.Primary = false;
            activate.Bounds = new Rectangle(266, 278, 120, 36);
            ClientSize = new Size(420, 370);
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        }
        buy.Click += delegate { Process.Start(License.BuyLink()); Wait(); };
        poll.Tick += delegate { Fetch(); };
        activate.Click += delegate { Go(); };
        key.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Go(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        };
        key.GotFocus += delegate { Invalidate(canBuy ? OrderBox : Box); };
        key.LostFocus += delegate { Invalidate(canBuy ? OrderBox : Box); };

        Controls.AddRange(new Control[] { code, copy, key, status, buy, activate });
    }

    // An order code is claimed online in the background; anything else is
    // tried as a license key right away.
    void Go() {
        // In the purchase layout empty text gets a prompt; text that NormalOrder doesn't accept as
        // an order code goes to Activate at once, and a null result from either path means
        // success.
        string text = key.Text;
        if (canBuy && text.Trim().Length == 0) {
            Done("Enter the order code from the download page.");
        } else if (License.NormalOrder(text) == null) {
            Done(License.Activate(text));
        } else {
            status.ForeColor = Theme.Muted;
            status.Text = "Unlocking with your order code...";
            // Disabled so a second claim can't start while one is running; it is re-enabled when
            // the result comes back.
            activate.Enabled = false;
            new System.Threading.Thread(delegate() {
                string problem = License.Claim(text);
                // BeginInvoke throws InvalidOperationException once the window's handle is gone,
                // so a result arriving after close is dropped.
                try { BeginInvoke((Action)delegate { activate.Enabled = true; Done(problem); }); } catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// A null problem means activation succeeded: the timer is stopped before closing so no further
    /// tick fires. Otherwise the key text is selected so typing replaces it.
    /// </summary>
    void Done(string problem) {
        if (problem == null) {
            poll.Stop();
            Close();
        } else {
            status.ForeColor = Theme.Amber;
            status.Text = problem;
            key.Focus();
            key.SelectAll();
        }
    }

    void Wait() {
        waitUntil = DateTime.Now.AddMinutes(30);
        poll.Start();
        status.ForeColor = Theme.Muted;
        status.Text = "Waiting for your payment. Keep this window open.";
    }

    void Fetch() {
        // Any tick while a fetch is outstanding is skipped rather than queued.
        if (fetching) return;
        fetching = true;
        new System.Threading.Thread(delegate() {
            string found = License.FetchKey();
            try { BeginInvoke((Action)delegate { Fetched(found); }); } catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A key that comes back but fails Activate counts as no key, so polling continues. The timeout
    /// is checked only while the timer runs, so the single Fetch from OnShown never shows the
    /// timeout message.
    /// </summary>
    void Fetched(string found) {
        fetching = false;
        if (found != null && License.Activate(found) == null) {
            poll.Stop();
            Close();
        } else if (poll.Enabled && DateTime.Now > waitUntil) {
            poll.Stop();
            status.ForeColor = Theme.Amber;
            status.Text = "No payment showed up yet. If you paid, contact the seller with the PC code below.";
        }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        Cursor = canBuy && Footer.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        if (canBuy && Footer.Contains(e.Location)) {
            Clipboard.SetText(License.PcCode());
            status.ForeColor = Theme.Muted;
            status.Text = "PC code copied.";
        }
        base.OnMouseClick(e);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Theme.DarkTitle(Handle);
    }

    protected override void OnLoad(EventArgs e) {
        // Opacity is zeroed before the base load so the window never shows at full strength before
        // the fade starts in OnShown.
        if (Anim.On) Opacity = 0;
        base.OnLoad(e);
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        (canBuy ? (Control)buy : key).Focus();
        if (Anim.On) Anim.Run(fadeIn);
        if (!canBuy) return;
        // A wParam of 1 keeps the placeholder visible while the box has focus.
        SendMessage(key.Handle, EM_SETCUEBANNER, (IntPtr)1, "Order code, like ABCDE-FGH23");
        // An order code found in the executable's file name is claimed straight away; otherwise
        // one fetch checks whether a payment already went through.
        string order = License.OrderInFileName(Application.ExecutablePath);
        if (order != null) {
            key.Text = order;
            Go();
        } else Fetch();
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        poll.Stop();
        poll.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Theme.Header(g, "Activate your copy", "TWEAKER");
        if (canBuy) {
            MainForm.DrawCard(g, BuyCard, "Unlock the app", null);
            TextRenderer.DrawText(g, "One-time purchase. After you pay, the app unlocks by itself within a minute, on this PC only.",
                Theme.Small, new Rectangle(34, 106, 352, 32), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            MainForm.DrawCard(g, OrderCard, "Bought on the website?", null);
            Theme.Fill(g, OrderBox, 10, Theme.Field);
            if (key.Focused) Theme.Ring(g, RectangleF.Inflate(OrderBox, -.75f, -.75f), 9.25f, Theme.Accent, 1.5f);
            TextRenderer.DrawText(g, "PC code for support: " + License.PcCode() + "   (click to copy)",
                Theme.Small, Footer, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        } else {
            MainForm.DrawCard(g, Card, "Your PC code", null);
            Theme.Fill(g, CodeBox, 10, Theme.Field);
            TextRenderer.DrawText(g, "Send this code to the seller with your order. The key you get back works on this PC only.",
                Theme.Small, new Rectangle(34, 150, 352, 32), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "License key", Theme.Caps, new Point(34, 184), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            Theme.Fill(g, Box, 10, Theme.Field);
            if (key.Focused) Theme.Ring(g, RectangleF.Inflate(Box, -.75f, -.75f), 9.25f, Theme.Accent, 1.5f);
            TextRenderer.DrawText(g, "New motherboard? Send the seller your new PC code for a new key.",
                Theme.Small, new Rectangle(16, 344, 388, 18), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }
}

static class Updater {
    /// <summary>
    /// Overridable by environment variable. File names are appended directly, so the address must
    /// end with a slash.
    /// </summary>
    static readonly string Site = Environment.GetEnvironmentVariable("ROBRUN_UPDATE_SITE") ?? "https://downloads.example/";
    public const string PublicKey = "RUNTMSAAAABHre4BR/+a8XdBEbaaZ006FrKPGaKnNUo/RkQ3usbw1302sF2Y7F9jfNA8NVKFxYa1X4jio8zWKCtGA3KbH/9O";

    public static Version Current { get { return typeof(Updater).Assembly.GetName().Version; } }

    // The manifest: version, the exe's hash and a signature over both, so
    // you can't swap the package for another version of the same program.
    public static string Manifest(byte[] exe, Version version, byte[] privateBlob) {
        // Three newline-terminated lines in this order: version, lowercase hex hash, and a
        // signature over both; Newer reads them in the same order.
        string v = version.ToString(), hash = Sha(exe);
        return v + "\n" + hash + "\n" + License.SignUpdate(v, hash, privateBlob) + "\n";
    }

    // What the app found online: the newest version and the exe's hash, but
    // only if the manifest carries the publisher's signature.
    public static string Newer(string manifest, Version current, byte[] publicBlob, out string sha) {
        sha = null;
        // Drops a leading byte order mark and splits on CR and LF, removing empties, so CRLF and
        // LF files give the same lines; lines after the third are ignored.
        string[] lines = (manifest ?? "").TrimStart('\uFEFF').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 3) return null;
        Version found;
        if (!Version.TryParse(lines[0].Trim(), out found) || found <= current) return null;
        string hash = lines[1].Trim().ToLowerInvariant();
        // The signature is checked over the normalized found.ToString() and the lowercased hash,
        // the same forms Manifest signs.
        if (!License.UpdateSigned(found.ToString(), hash, lines[2].Trim(), publicBlob)) return null;
        sha = hash;
        return found.ToString();
    }

    public static string Sha(byte[] data) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // Downloads the new exe and puts it in place of the current one. The old
    // copy is kept as <name>.old. Returns false on failure.
    public static bool Install(string exe) {
        string old = exe + ".old", fresh = exe + ".new";
        // A leftover .old file is removed first, since File.Move fails when the target exists.
        try { File.Delete(old); } catch { }
        try {
            string sha;
            string version = Newer(Encoding.UTF8.GetString(Get(Site + "version.txt", 4000)), Current,
                Convert.FromBase64String(PublicKey), out sha);
            if (version == null) return false;
            byte[] exeBytes = Get(Site + Uri.EscapeDataString("ROB RUN TWEAKER.exe"), 30000);
            // Compared against the hash from the signed manifest before anything is written to
            // disk.
            if (Sha(exeBytes) != sha) return false;
            File.WriteAllBytes(fresh, exeBytes);
            // The file has to be the version the signed manifest names, so an
            // old signed exe can't be served with a new manifest.
            Version got;
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(fresh).FileVersion ?? "", out got) || got.ToString() != version) throw new InvalidDataException("version.txt doesn't match the file");
            // The current file is renamed aside first; if moving the new file in fails, the old
            // one is moved back and the exception goes to the outer catch, which deletes the .new
            // file and returns false.
            File.Move(exe, old);
            try { File.Move(fresh, exe); } catch { File.Move(old, exe); throw; }
            return true;
        } catch { try { File.Delete(fresh); } catch { } return false; }
    }

    public static byte[] Get(string url, int timeoutMs) {
        // ORs TLS 1.2 into whatever protocols are already enabled instead of replacing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Timeout = request.ReadWriteTimeout = timeoutMs;
        request.UserAgent = "ROB RUN TWEAKER";
        // Bypasses caches so a stale manifest or exe isn't returned.
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (WebResponse response = request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream data = new MemoryStream()) {
            stream.CopyTo(data);
            return data.ToArray();
        }
    }
}
