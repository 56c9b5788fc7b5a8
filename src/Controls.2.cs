/*
 * Provides owner-drawn controls: a drop-down picker with its popup list, a status label that fades
 * in new text, and a colour table for context menus. Picker holds the items, optional per-item
 * notes and the selected index; Open builds a PickerPopup, which hosts a PickerList that reads the
 * picker's Items, Notes and SelectedIndex directly rather than copying them. While the popup is
 * open the Picker keeps keyboard focus and forwards keys and wheel turns to popup.List. A click or
 * Enter in the list sets owner.SelectedIndex and then closes the popup, whose FormClosed handler
 * clears the picker's popup field. Animations are driven by passing Anim.Run a callback that
 * reports whether anything still moved.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

class Picker : Painted
{
    // Custom replacement for the native DropDownList: a popup list that follows the
    // Mica window rather than the OS's ComboLBox (which ignores every dark-mode
    // option and paints as a white OS popup).

    public event EventHandler SelectedIndexChanged;
    /// <summary>
    /// Raised before the empty-list check in Open, so a handler can fill Items just in time; if
    /// Items is still empty afterwards, no popup is shown.
    /// </summary>
    public event EventHandler Opening;
    /// <summary>
    /// Notes pairs with Items by index and may be shorter; an index with no entry, or an empty
    /// entry, shows no note.
    /// </summary>
    public readonly List<string> Items = new List<string>();
    public readonly List<string> Notes = new List<string>();
    public bool Compact;
    public string Caption; // a fixed label that replaces the value display (for example, a verb, not a list of translated targets)

    /// <summary>
    /// -1 means no selection; once Items has entries, Select clamps every value into range, so the
    /// index can only go back to -1 when Items is empty.
    /// </summary>
    int  index = -1;
    int  closedAt;           // to not let the popup reopen when its own close is what dropped it
    float open;              // 0..1 popup arrow
    PickerPopup popup;

    public Picker() { AccessibleRole = AccessibleRole.ComboBox; }

    public int SelectedIndex
    {
        get { return index; }
        set { Select(value, true); }
    }

    public void Select(int i, bool notify)
    {
        // Out-of-range values are clamped, not rejected: with 5 items, Select(7) picks 4 and
        // Select(-3) picks 0.
        i = Items.Count == 0 ? -1 : Math.Max(0, Math.Min(Items.Count - 1, i));
        // An unchanged index returns here, so there is no repaint and no event.
        if (i == index) return;
        index = i;
        Invalidate();
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
        // With notify false the index changes silently for listeners, though accessibility clients
        // are still told.
        if (notify && SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
    }

    public bool IsOpen { get { return popup != null; } }

    /// <summary>
    /// A non-null Caption always wins, even an empty one; an index outside Items shows an empty
    /// string.
    /// </summary>
    public string Shown { get { return Caption ?? (index < 0 || index >= Items.Count ? "" : Items[index]); } }

    public void Open()
    {
        if (popup != null) return;
        if (Opening != null) Opening(this, EventArgs.Empty);
        if (Items.Count == 0) return;
        popup = new PickerPopup(this);
        // The handler clears popup first, so IsOpen is already false; it then records the close
        // time for OnMouseDown and restarts the arrow easing back toward 0.
        popup.FormClosed += delegate { popup = null; closedAt = Environment.TickCount; Animate(); };
        popup.ShowNextTo();
        Animate();
    }

    public void Close() { if (popup != null) popup.Close(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            Focus();
            // A press that has already closed the popup through deactivation or focus handling
            // arrives with IsOpen false; the 150 ms window after closedAt stops that same press
            // from reopening it.
            if (IsOpen) Close();
            else if (Environment.TickCount - closedAt > 150) Open();
        }
        base.OnMouseDown(e);
    }

    protected override bool IsInputKey(Keys k)
    {
        // the form's Enter and Escape handlers get these first otherwise
        Keys key = k & Keys.KeyCode;
        // Up and Down are always claimed; Escape and Return only while open, so the form's Enter
        // and Escape handlers still work when the picker is closed.
        if (key == Keys.Up || key == Keys.Down
            || (IsOpen && (key == Keys.Escape || key == Keys.Return))) return true;
        return base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (IsOpen)
        {
            // While open, arrows move only the list's hover; the selection changes when PickHover
            // runs. Tab and Escape close without picking.
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) popup.List.MoveHover(e.KeyCode == Keys.Up ? -1 : 1);
            else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) popup.List.PickHover();
            else if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Tab) Close();
            e.Handled = true;
        }
        else
        {
            // While closed, Up and Down go through the clamping SelectedIndex setter and raise
            // SelectedIndexChanged; Up on the first item stays at 0 and raises nothing.
            if (e.KeyCode == Keys.F4 || e.KeyCode == Keys.Return || e.KeyCode == Keys.Space
                || (e.Alt && e.KeyCode == Keys.Down)) Open();
            else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) SelectedIndex = index + (e.KeyCode == Keys.Up ? -1 : 1);
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (IsOpen) popup.List.Wheel(e.Delta);
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Without a popup, Close does nothing; with one, it closes only when neither the focus nor the
    /// cursor is on the popup.
    /// </summary>
    protected override void OnLostFocus(EventArgs e)
    {
        // Mono focuses a form it shows, even one that never activates, and the window manager
        // focuses it when it is clicked, before the click arrives: neither is a reason to close.
        if (popup == null || !popup.ContainsFocus && !popup.Bounds.Contains(MousePosition)) Close();
        base.OnLostFocus(e);
    }

    protected override bool Step()
    {
        // The non-short-circuit | makes Ease run even when base.Step already reports motion; the
        // result is true while either animation moves.
        return base.Step() | Ease(ref open, IsOpen ? 1 : 0, 0.3f);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        RectangleF box = new RectangleF(1, 1, Width - 2, Height - 2);
        // Compact pickers are drawn as pills whose radius is half their height; others use a fixed
        // 10.
        float radius = Compact ? box.Height / 2 : 10;
        // The brighter of the two cues wins: fully hot mixes 0.7 toward Hover, fully open 0.55.
        Theme.Fill(g, box, radius, Anim.Mix(Theme.Field, Theme.Hover, Math.Max(hot * 0.7f, open * 0.55f)));
        // the focus ring sits inside the outline, not over it, so the control keeps
        // its light border as well as cueing focus
        if (Ring) Theme.Ring(g, RectangleF.Inflate(box, -1.5f, -1.5f), radius - 1.5f, Theme.Accent, 1.5f);

        int arrowAt = Width - (Compact ? 17 : 22);
        // For Width 200, not Compact: arrowAt is 178, and the text starts at 14 with width 178 -
        // 14 - 14 = 150.
        Rectangle textBox = new Rectangle(Compact ? 13 : 14, 0, arrowAt - (Compact ? 13 : 14) - 14, Height);

        // the optional hint beside the value; the value shrinks around it
        string note = !Compact && index >= 0 && index < Notes.Count ? Notes[index] : null;
        // The note is right-aligned in the full box, then the box narrows by the note's width plus
        // 10 so the value's ellipsis stops short of it.
        if (!String.IsNullOrEmpty(note))
        {
            TextRenderer.DrawText(g, note, Theme.Small, textBox, Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            textBox.Width -= TextRenderer.MeasureText(note, Theme.Small).Width + 10;
        }
        TextRenderer.DrawText(g, Shown, Compact ? Theme.Bold : Theme.Field10,
            textBox, Enabled ? Theme.Text : Theme.Muted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        // arrow
        GraphicsState save = g.Save();
        g.TranslateTransform(arrowAt, Height / 2f);
        // open runs from 0 to 1, so the chevron turns a half turn, pointing up once the popup is
        // fully open.
        g.RotateTransform(180 * open);
        using (Pen p = new Pen(Anim.Mix(Theme.Muted, Theme.Text, Math.Max(hot, open)), 1.6f){ StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round})
            g.DrawLines(p, new[] { new PointF(-4.5f, -2.2f), new PointF(0, 2.2f), new PointF(4.5f, -2.2f) });
        g.Restore(save);
    }

    protected override AccessibleObject CreateAccessibilityInstance() { return new PickerAccessible(this); }

    class PickerAccessible : Control.ControlAccessibleObject
    {
        readonly Picker p;

        public PickerAccessible(Picker picker) : base(picker) { p = picker; }

        /// <summary>
        /// Screen readers get Shown, which is the Caption when one is set.
        /// </summary>
        public override string Value { get { return p.Shown; } }
    }
}

class PickerPopup : Form, IMessageFilter
{
    // The popup never takes activation (so keyboard focus stays with the Mica window's controls)

    public readonly PickerList List;
    readonly Picker owner;
    /// <summary>
    /// main may be null; then no Deactivate or Move hooks are added and Show gets no owner form.
    /// </summary>
    readonly Form main;
    readonly Func<bool> fade;

    /// <summary>
    /// Both PickerPopup and PickerList answer this message with MA_NOACTIVATE, so clicking the
    /// popup or its list never activates it.
    /// </summary>
    public const int WM_MOUSEACTIVATE = 0x21, MA_NOACTIVATE = 3;

    public PickerPopup(Picker owner)
    {
        this.owner = owner;
        main       = owner.FindForm();

        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar   = false;
        StartPosition   = FormStartPosition.Manual;
        BackColor       = Theme.Field;
        Font            = Theme.Body;

        List = new PickerList(owner) { Dock = DockStyle.Fill };
        Controls.Add(List);

        // The width is at least the picker's. Each row needs its text plus 56, and a note adds its
        // width plus 16: a 120 px item with a 40 px note needs 232.
        int width = owner.Width;
        for (int i = 0; i < owner.Items.Count; i++)
        {
            string note  = i < owner.Notes.Count ? owner.Notes[i] : "";
            int    right = TextRenderer.MeasureText(owner.Items[i], Theme.Body).Width
                + (note.Length > 0 ? TextRenderer.MeasureText(note, Theme.Small).Width + 16 : 0) + 56;
            width = Math.Max(width, right);
        }
        // At most 9 rows are visible; 12 items give 9 * 30 + 10 = 280 px, and the rest scroll. The
        // 10 matches PickerList's Pad above and below.
        ClientSize = new Size(width, Math.Min(owner.Items.Count, 9) * PickerList.RowH + 10);

        fade = Fade;
        // The filter is removed in OnFormClosed, so it is active only while the popup exists.
        Application.AddMessageFilter(this);
        if (main != null)
        {
            // the main window losing activation or moving closes the popup (clicks in
            // other applications never reach the message filter)
            main.Deactivate += CloseNow;
            main.Move       += CloseNow;
        }
    }

    // Under Mono a click on the popup activates it, and so deactivates the main window.
    void CloseNow(object sender, EventArgs e) { if (ActiveForm != this) Close(); }

    protected override bool ShowWithoutActivation { get { return true; } }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
        base.WndProc(ref m);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ClassStyle |= 0x20000;          // drop shadow
            cp.ExStyle    |= 0x08000000 | 0x80;// WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
            return cp;
        }
    }

    public void ShowNextTo()
    {
        Rectangle work = Screen.FromControl(owner).WorkingArea;
        // Compact pickers align the popup's right edge with their own right edge, others align
        // left edges; both open 4 px below.
        Point at = owner.PointToScreen(new Point(owner.Compact ? owner.Width - Width : 0, owner.Height + 4));
        // If the popup would pass the bottom of the working area, it flips above the picker with
        // the same 4 px gap.
        if (at.Y + Height > work.Bottom) at.Y = owner.PointToScreen(Point.Empty).Y - Height - 4;
        // If the popup is wider than the working area, the outer Max wins and its left edge sits
        // on the working area's left.
        at.X = Math.Max(work.Left, Math.Min(at.X, work.Right - Width));
        Location = at;

        if (Anim.On) Opacity = 0;   // shown invisible, then revealed with the window's own fade
        // showActivate == false → ShowWindow(SW_SHOWNOACTIVATE)
        Show(main);
        owner.Focus();   // Mono focuses the form it shows; keys are the picker's
        Theme.RoundCorners(Handle);
        // Called after Show so the docked list has its final height, which ScrollToSelected uses.
        List.ScrollToSelected();

        // Fade adds 0.2 opacity per step, so five steps reach 1; it returns false if the popup is
        // disposed mid-fade.
        if (Anim.On) Anim.Run(fade);
    }

    bool Fade()
    {
        if (IsDisposed) return false;
        Opacity = Math.Min(1, Opacity + 0.2);
        return Opacity < 1;
    }

    public bool PreFilterMessage(ref Message m)
    {
        // close on any press outside the popup and its button (the button's own
        // handler closes it there)
        if (m.Msg == 0x201 || m.Msg == 0x204 || m.Msg == 0x207 || m.Msg == 0xA1 || m.Msg == 0xA4)
        {
            // The owner is excluded so its own mouse handler does the toggling; a press on any
            // control inside the popup keeps it open.
            Control hit = FromHandle(m.HWnd);
            if (hit != owner && (hit == null || hit.FindForm() != this)) Close();
        }
        // Returning false lets every press continue to its target after the popup closes.
        return false;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Application.RemoveMessageFilter(this);
        if (main != null)
        {
            main.Deactivate -= CloseNow;
            main.Move       -= CloseNow;
        }
        base.OnFormClosed(e);
    }
}

class PickerList : Control
{
    /// <summary>
    /// RowH is the row height; Pad insets the rows top and bottom and the highlight left and right.
    /// </summary>
    public const int RowH = 30, Pad = 5;

    readonly Picker owner;
    readonly Func<bool> step;
    /// <summary>
    /// -1 means no row is hovered; the highlight then fades out.
    /// </summary>
    int   hover;
    /// <summary>
    /// scroll is the offset drawn now, scrollTo the target that Step eases it toward.
    /// </summary>
    float scroll, scrollTo;
    float glide, glideAlpha;   // selection highlight position and visibility

    public PickerList(Picker owner)
    {
        this.owner = owner;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Theme.Field;
        Cursor    = Cursors.Hand;
        // The list opens with the highlight on the selected row; with no selection the highlight
        // starts at row 0 and invisible.
        hover      = owner.SelectedIndex;
        glide      = Math.Max(0, hover);
        glideAlpha = hover < 0 ? 0 : 1;
        step       = Step;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == PickerPopup.WM_MOUSEACTIVATE) { m.Result = (IntPtr)PickerPopup.MA_NOACTIVATE; return; }
        base.WndProc(ref m);
    }

    int Count { get { return owner.Items.Count; } }
    float View { get { return Height - Pad * 2; } }

    /// <summary>
    /// The largest allowed offset is content height minus View, never below 0: 12 rows in 280 px
    /// give View 270, content 360, so at most 90.
    /// </summary>
    float Clamp(float v) { return Math.Max(0, Math.Min(Math.Max(0, Count * RowH - View), v)); }

    public void ScrollToSelected()
    {
        // Sets scroll and scrollTo together, so the list opens already centred with no animation.
        // Row 10 gives 300 - 135 + 15 = 180, clamped to 90; no selection gives a negative value,
        // clamped to 0.
        scroll = scrollTo = Clamp(owner.SelectedIndex * RowH - View / 2 + RowH / 2);
        Invalidate();
    }

    public void Wheel(int delta)
    {
        // Each notch moves three rows whatever the delta's size; a positive delta (wheel up)
        // scrolls toward the top.
        scrollTo = Clamp(scrollTo - Math.Sign(delta) * RowH * 3);
        Anim.Run(step);
    }

    public void PickHover()
    {
        // With no hovered row, Enter or Space does nothing and the popup stays open.
        if (hover < 0) return;
        owner.SelectedIndex = hover;
        owner.Close();
    }

    public void MoveHover(int d)
    {
        // With no hover it starts from the selection: no selection and a move of +1 lands on row
        // 0. The result stays within 0..Count-1.
        hover = Math.Max(0, Math.Min(Count - 1, (hover < 0 ? owner.SelectedIndex : hover) + d));
        float at = hover * RowH;
        // Scrolls only as far as needed to show the whole row.
        if (at < scrollTo) scrollTo = at;
        else if (at + RowH > scrollTo + View) scrollTo = at + RowH - View;
        Anim.Run(step);
    }

    int RowAt(int y)
    {
        // Uses the offset drawn now, not the target, so hits match what is on screen; floor makes
        // a y inside the top pad give -1.
        int at = (int)Math.Floor((y - Pad + scroll) / RowH);
        return at < 0 || at >= Count ? -1 : at;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int row = RowAt(e.Y);
        // Animation restarts only when the hovered row changes.
        if (row != hover) { hover = row; Anim.Run(step); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = -1;
        Anim.Run(step);
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        int row = RowAt(e.Y);
        // Picks on release, so a press dragged onto another row picks the row under the release.
        if (e.Button == MouseButtons.Left && row >= 0)
        {
            owner.SelectedIndex = row;
            owner.Close();
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        Wheel(e.Delta);
        base.OnMouseWheel(e);
    }

    bool Step()
    {
        if (IsDisposed) return false;
        float prevScroll = scroll, prevGlide = glide, prevAlpha = glideAlpha;
        scroll    = Anim.Ease(scroll, scrollTo, 0.3f);
        // glide stays put while nothing is hovered, so the highlight fades out where it was
        // instead of sliding.
        if (hover >= 0) glide = Anim.Ease(glide, hover, 0.35f);
        glideAlpha = Anim.Ease(glideAlpha, hover < 0 ? 0 : 1, 0.3f);
        // Exact comparison: returns true whenever any of the three values changed this step.
        bool moving = prevScroll != scroll || prevGlide != glide || prevAlpha != glideAlpha;
        if (moving) Invalidate();
        return moving;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        // Clipping to the band between the pads cuts partly scrolled rows at the pad edges.
        g.SetClip(new Rectangle(0, Pad, Width, Height - 2 * Pad));

        // selection / hover highlight
        if (glideAlpha > 0.01f)
            Theme.Fill(g, new RectangleF(Pad, Pad + glide * RowH - scroll + 1, Width - 2 * Pad, RowH - 2), 7,
                Anim.Mix(BackColor, Theme.Hover, glideAlpha));

        int first = Math.Max(0, (int)(scroll / RowH));
        // last uses the full Height, so one extra row may be drawn; the clip hides whatever falls
        // outside.
        int last  = Math.Min(Count - 1, (int)((scroll + Height) / RowH));
        for (int i = first; i <= last; i++)
        {
            int    y    = (int)Math.Round(Pad + i * RowH - scroll);
            bool   sel  = i == owner.SelectedIndex;
            // The note and the item text share this box, the note right-aligned; 40 px on the
            // right are kept for the check mark.
            Rectangle textBox = new Rectangle(15, y, Width - 2 * Pad - 40, RowH);   // room for the check mark
            string note = i < owner.Notes.Count ? owner.Notes[i] : "";
            if (note.Length > 0) TextRenderer.DrawText(g, note, Theme.Small, textBox, Theme.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, owner.Items[i], sel ? Theme.Bold : Theme.Body, textBox, Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (sel)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The check mark is centred 18 px left of the right pad on the selected row.
                float cx = Width - Pad - 18, cy = y + RowH / 2f;
                using (Pen p = new Pen(Theme.Accent, 2f){ StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round})
                    g.DrawLines(p, new[] { new PointF(cx - 5, cy), new PointF(cx - 1.5f, cy + 3.5f), new PointF(cx + 5, cy - 3.5f) });
            }
        }
        g.ResetClip();

        // scrollbar
        float content = Count * RowH;
        if (content > View)
        {
            // Thumb length follows the share of content in view, with at least 24: View 270 and
            // content 360 give 202.5.
            float thumb = Math.Max(24, View * View / content);
            // Maps scroll 0..content-View onto Pad..Pad+View-thumb, so the thumb reaches the
            // bottom exactly at the largest offset.
            float top   = Pad + (View - thumb) * scroll / (content - View);
            Theme.Fill(g, new RectangleF(Width - Pad, top, 3, thumb), 1.5f, Theme.Hover);
        }
    }
}

class StatusText : Control
{
    // Changes cross-fade over the background rather than snapping. Text may wrap
    // or carry {key} chips.

    readonly Func<bool> step;
    /// <summary>
    /// 1 draws the full ForeColor; 0 draws the background colour, leaving the text invisible.
    /// </summary>
    float alpha = 1;
    public bool Wrap;

    public StatusText()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        step = Step;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        AccessibleName = Text;
        // Text set before the handle exists, or with Anim.On false, shows at once without a fade.
        alpha = IsHandleCreated && Anim.On ? 0 : 1;     // the first line simply appears
        if (alpha < 1) Anim.Run(step);
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnForeColorChanged(EventArgs e)
    {
        Invalidate();
        base.OnForeColorChanged(e);
    }

    bool Step()
    {
        if (IsDisposed) return false;
        // Eases toward 1 with factor 0.14 and asks for more steps until alpha reaches 1.
        alpha = Anim.Ease(alpha, 1, 0.14f);
        Invalidate();
        return alpha < 1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The ink blends from the background, so new text fades in from nothing.
        Color ink = Anim.Mix(BackColor, ForeColor, alpha);
        // Chips are drawn only for single-line text containing a brace; wrapped text is drawn
        // plainly, braces included.
        if (!Wrap && Text.IndexOf('{') >= 0) DrawKeys(e.Graphics, ink);
        else TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ink,
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | (Wrap ? TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis));
    }

    void DrawKeys(Graphics g, Color ink)
    {
        // The capture group keeps each {…} piece in the result: "Press {Enter} to send" splits
        // into "Press ", "{Enter}" and " to send".
        string[] parts = Regex.Split(Text, @"(\{[^}]*\})");
        float x  = 0;
        bool wasKey = false;
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            if (p.Length == 0) continue;
            if (p[0] == '{')
            {
                string label  = p.Substring(1, p.Length - 2);
                float  width  = TextRenderer.MeasureText(g, label, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 10;
                // Adjacent chips get 2 px between them.
                if (wasKey) x += 2;
                RectangleF box = new RectangleF(x, 1, width, Height - 2);
                // The lower fill, one pixel down in Bg, shows as an edge beneath the upper Field
                // fill; both fade with alpha like the text.
                Theme.Fill(g, new RectangleF(box.X, box.Y + 1, box.Width, box.Height), 4, Anim.Mix(BackColor, Theme.Bg, alpha));
                Theme.Fill(g, new RectangleF(box.X, box.Y, box.Width, box.Height - 1), 4, Anim.Mix(BackColor, Theme.Field, alpha));
                TextRenderer.DrawText(g, label, Font, Rectangle.Round(new RectangleF(box.X, box.Y, box.Width, box.Height - 1)), ink,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                x += width;
                wasKey = true;
            }
            else
            {
                string t    = p.Trim();
                // In the split example, " to send" starts with a space after a chip, so 7 px are
                // added before it.
                if (p.StartsWith(" ")) x += wasKey ? 7 : 4;
                int width  = t.Length > 0 ? TextRenderer.MeasureText(g, t, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width : 0;
                TextRenderer.DrawText(g, t, Font, new Rectangle((int)x, 0, width + 4, Height), ink,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                // A trailing space adds 18 px: "Press " moves x by its measured width plus 18
                // before the {Enter} chip.
                x += width + (p.EndsWith(" ") ? 18 : 0);
                wasKey = false;
            }
        }
    }
}

// context menu colours matching the dark theme
class DarkMenuColors : ProfessionalColorTable
{
    /// <summary>
    /// The drop-down background and every stop of the image margin gradient use Field, so the
    /// margin doesn't show as a separate band.
    /// </summary>
    public override Color ToolStripDropDownBackground { get { return Theme.Field; } }
    public override Color ImageMarginGradientBegin     { get { return Theme.Field; } }
    public override Color ImageMarginGradientMiddle    { get { return Theme.Field; } }
    public override Color ImageMarginGradientEnd       { get { return Theme.Field; } }
    public override Color MenuBorder                   { get { return Theme.Border; } }
    public override Color MenuItemBorder               { get { return Theme.Hover; } }
    public override Color MenuItemSelected             { get { return Theme.Hover; } }
    public override Color SeparatorDark                { get { return Theme.Border; } }
    public override Color SeparatorLight               { get { return Theme.Field; } }
    public override Color CheckBackground              { get { return Theme.Accent; } }
    public override Color CheckSelectedBackground      { get { return Theme.AccentHover; } }
    public override Color CheckPressedBackground       { get { return Theme.AccentDown; } }

    /// <summary>
    /// Each call builds a new strip with its own renderer and colour table.
    /// </summary>
    public static ContextMenuStrip Menu()
    {
        return new ContextMenuStrip()
        {
            Renderer  = new ToolStripProfessionalRenderer(new DarkMenuColors()),
            BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.Body,
        };
    }
}
