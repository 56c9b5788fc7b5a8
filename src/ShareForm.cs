/*
 * Builds a fixed dialog with the user's own share code, read-only with a Copy button, above a box
 * that reparses a friend's code on every change. The last parse is held in pasted, which enables
 * the Use button and is what both Use and Enter hand to the caller's apply function, whose
 * returned text becomes the status line. Cards, field backgrounds and the focus ring are painted
 * by the form behind borderless text boxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// The two-way box: your code on top, a friend's code underneath, and a Use
// button. Decoding the friend's code happens here so the summary updates
// while you type; applying it is whatever the caller passes in.
class ShareForm : Form {
    /// <summary>
    /// Painted backgrounds; each text box sits inside its rectangle with a 12-pixel inset, as in
    /// MineBox at x 34 holding the mine box at x 46.
    /// </summary>
    static readonly Rectangle MineCard = new Rectangle(16, 16, 388, 128);
    static readonly Rectangle MineBox = new Rectangle(34, 52, 250, 36);
    static readonly Rectangle FriendCard = new Rectangle(16, 156, 388, 180);
    static readonly Rectangle FriendBox = new Rectangle(34, 192, 352, 36);

    readonly TextBox mine;
    readonly FlatButton copy;
    readonly TextBox friend;
    readonly StatusText status;
    readonly FlatButton use;
    /// <summary>
    /// Null whenever the friend's text isn't a valid code, so go() does nothing then, even if Enter
    /// is pressed.
    /// </summary>
    ShareCode pasted;

    public ShareForm(ShareCode yours, Func<ShareCode, string> apply) {
        Text = "Share settings";
        Font = Theme.Body;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        DoubleBuffered = true;
        // Lets the form's KeyDown see Escape while a text box has focus.
        KeyPreview = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 352);

        mine = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.Field10, ReadOnly = true, Bounds = new Rectangle(46, 61, 226, 20), AccessibleName = "Your settings code" };
        copy = new FlatButton("Copy", false) { Bounds = new Rectangle(292, 52, 94, 36) };
        friend = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.Field10, Bounds = new Rectangle(46, 201, 328, 20), AccessibleName = "A friend's settings code" };
        status = new StatusText { Bounds = new Rectangle(34, 236, 352, 46), BackColor = Theme.Card, ForeColor = Theme.Muted, Font = Theme.Small, Wrap = true };
        use = new FlatButton("Use code", true) { Bounds = new Rectangle(266, 288, 120, 36), Enabled = false };

        mine.Text = yours.ToString();
        copy.Click += delegate { Clipboard.SetText(mine.Text); Say("Copied. Paste it to friends or in your stream chat.", false); };
        friend.TextChanged += delegate {
            pasted = ShareCode.Parse(friend.Text);
            use.Enabled = pasted != null;
            // Amber only for non-empty text that fails to parse; clearing the box blanks the
            // status without a warning.
            bool empty = friend.Text.Trim().Length == 0;
            Say(pasted != null ? "This code has: " + pasted.Describe() + "." : (empty ? "" : "That isn't a settings code. They start with RRS-."), pasted == null && !empty);
        };
        // The caller's returned message is always shown in the muted color, whatever it says.
        Action go = delegate { if (pasted != null) Say(apply(pasted), false); };
        use.Click += delegate { go(); };
        friend.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; go(); } };
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        // The ring is drawn by the form, so both focus changes must repaint the friend box.
        friend.GotFocus += delegate { Invalidate(FriendBox); };
        friend.LostFocus += delegate { Invalidate(FriendBox); };

        Controls.AddRange(new Control[] { mine, copy, friend, status, use });
    }

    void Say(string text, bool problem) {
        status.ForeColor = problem ? Theme.Amber : Theme.Muted;
        status.Text = text;
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Theme.DarkTitle(Handle);
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        friend.Focus();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        MainForm.DrawCard(g, MineCard, "Your code", null);
        Theme.Fill(g, MineBox, 10, Theme.Field);
        TextRenderer.DrawText(g, "Your screen color, game resolution and graphics preset. Anyone with this app can use it.",
            Theme.Small, new Rectangle(34, 98, 352, 32), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        MainForm.DrawCard(g, FriendCard, "Use a friend's code", null);
        Theme.Fill(g, FriendBox, 10, Theme.Field);
        // Inset by .75 so the 1.5-pixel stroke falls inside the fill; the radius drops to match,
        // 10 - .75 = 9.25.
        if (friend.Focused) Theme.Ring(g, RectangleF.Inflate(FriendBox, -.75f, -.75f), 9.25f, Theme.Accent, 1.5f);
    }
}
