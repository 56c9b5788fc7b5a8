using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Custom-painted controls: rounded flat buttons with hover/press animation,
// toggle switches, value sliders, segmented controls. Dark, blue accented.


// Rounded, animated button. Primary (filled accent) or secondary. The fill
// brightens on hover and darkens while pressed.
class FlatButton : Painted
{
    bool primary;
    bool down;
    bool live;
    protected float sel, press;
    protected float ripple = 1;   // ripple radius 0..1
    PointF rippleAt;              // press origin

    // Optional glyph drawn to the left of the label while it's centered.
    public Action<Graphics, RectangleF, Color> Icon;

    // A ghost button stays transparent until the cursor arrives.
    public bool Ghost;

    public FlatButton(string text, bool primary)
    {
        Text = text;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.PushButton;
        this.primary = primary;
        // Starting sel at its target keeps a new primary button from animating in from the
        // secondary look.
        sel = primary ? 1 : 0;
        Size = new Size(98, 36);
    }

    public bool Primary
    {
        get { return primary; }
        set
        {
            // Skips the animation when the style does not change.
            if (primary == value) return;
            primary = value;
            Animate();
        }
    }

    // Forcing a live state from the outside: green tint, no hand cursor.
    public bool Live
    {
        get { return live; }
        set
        {
            if (live == value) return;
            live = value;
            // A live button shows the default cursor to signal that clicking does nothing new.
            // Otherwise it shows the hand.
            Cursor = value ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }
    }

    // UIA Name only updates if we tell it
    protected override void OnTextChanged(EventArgs e)
    {
        // Keeps the accessible name in step with the visible label.
        AccessibleName = Text;
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        down = true;
        // Only a left press with animations on starts a ripple. Other presses still set down, so
        // the button shrinks without a ripple.
        if (e.Button == MouseButtons.Left && Anim.On) { ripple = 0; rippleAt = e.Location; }
        Animate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        down = false;
        Animate();
        base.OnMouseUp(e);
    }

    // Space/Enter don't reach OnClick on their own, so fire it here.
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Both Space and Enter raise Click on key release, so holding the key does not repeat the
        // click.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            OnClick(EventArgs.Empty);
        base.OnKeyUp(e);
    }

    // Ripple travels to the corners.
    protected override bool Step()
    {
        // Read before advancing, so the step that brings the ripple to 1 still reports motion and
        // gets one last frame drawn. From 0 at 0.05 a step, the ripple lasts 20 steps.
        bool rippling = ripple < 1;
        if (rippling) { ripple = Math.Min(1, ripple + 0.05f); Invalidate(); }
        // The non-short-circuit | runs every Ease call each step. With || the later eases would
        // stall whenever an earlier one reported motion.
        return base.Step() | Ease(ref sel, primary ? 1 : 0, 0.2f)
            | Ease(ref press, down ? 1 : 0, 0.45f) | rippling;
    }

    // Shrinks a little while pressed.
    protected RectangleF Pressed()
    {
        // At full press the shape shrinks by 1.5px on each side, so the default 98x36 button draws
        // as 93x31 at (2.5, 2.5).
        float shrink = press * 1.5f;
        return new RectangleF(1 + shrink, 1 + shrink, Width - 2 - 2 * shrink, Height - 2 - 2 * shrink);
    }

    // Ripple from the press point expands outward and fades, clipped to the
    // button. Off when animations are off.
    protected void DrawRipple(Graphics g, RectangleF r, float radius)
    {
        if (ripple >= 1) return;
        using (GraphicsPath p = Theme.Round(r, radius))
        {
            // Saved so the intersect below can be undone once the ripple is filled.
            Region clip = g.Clip;
            g.SetClip(p, CombineMode.Intersect);
            // Radius is the button diagonal scaled by an ease-out of progress. For 98x36 the
            // diagonal is about 104.4, so at ripple 0.5 the radius is 0.75 of that, about 78, and
            // alpha is 32.
            float max = (float)Math.Sqrt(Width * Width + Height * Height)
                      * (1 - (1 - ripple) * (1 - ripple));     // ease-out
            using (SolidBrush b = new SolidBrush(Color.FromArgb(
                (int)(64 * (1 - ripple)), 255, 255, 255)))
                g.FillEllipse(b, rippleAt.X - max, rippleAt.Y - max, max * 2, max * 2);
            // Restores the saved clip so the focus ring and label drawn afterwards are not
            // confined to the rounded shape.
            g.Clip = clip;
            clip.Dispose();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        RectangleF r = Pressed();
        float R = r.Height / 2;
        Color fill;
        Color text = Color.White;
        if (live)
        {
            // Tint, not solid: solid green competes with the dot for attention
            fill = Anim.Mix(BackColor, Theme.Green, 0.14f);
            text = Theme.Green;
        }
        else if (!Enabled)
        {
            fill = Ghost ? BackColor : Theme.Track;
            text = Theme.Muted;
        }
        else
        {
            Color baseCol = Anim.Mix(Ghost ? BackColor : Theme.Field, Theme.Accent, sel);
            Color hov = Anim.Mix(Theme.Hover, Theme.AccentHover, sel);
            Color dn = Anim.Mix(Theme.Track, Theme.AccentDown, sel);
            // Ghost buttons lift only 80% toward the hover colour, keeping them lighter than
            // filled ones.
            fill = Anim.Mix(Anim.Mix(baseCol, hov, Ghost ? hot * .8f : hot), dn, press);
            // Ghost: text stays muted until the cursor is there, then it wakes up
            if (Ghost) text = Anim.Mix(Anim.Mix(Theme.Muted, Theme.Text, hot), Color.White, sel);
        }
        Theme.Fill(g, r, R, fill);
        if (Enabled && !live) Theme.Sheen(g, r, R, sel);
        DrawRipple(g, r, R);
        if (Ring) Theme.Ring(g, RectangleF.Inflate(r, -2.5f, -2.5f), R - 2.5f,
            primary ? Color.White : Theme.Accent);

        if (Icon == null)
        {
            TextRenderer.DrawText(g, Text, Theme.Bold, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }
        // Centre the glyph and the label together as one unit; the icon
        // takes its colour along with the text.
        int tw = Text.Length > 0
            ? TextRenderer.MeasureText(g, Text, Theme.Bold, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width : 0;
        // Centres a 14px glyph, a 6px gap and the label as one unit. For width 98 and a label 40
        // wide, x = (98 - 14 - 46) / 2 = 19, and the text starts at 39. With an empty label only
        // the glyph is centred.
        float x = (Width - 14 - (tw > 0 ? 6 + tw : 0)) / 2f;
        Icon(g, new RectangleF(x, Height / 2f - 7, 14, 14), text);
        if (tw > 0)
            TextRenderer.DrawText(g, Text, Theme.Bold,
                new Rectangle((int)Math.Round(x) + 20, 0, tw + 2, Height), text,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
    }
}

// A wide entry-list row with a subtitle. Accent tinted when selected, dark
// when not, with a check dot that pops in.
class Tile : FlatButton
{
    readonly string sub;

    public Tile(string text, string sub) : base(text, false)
    {
        this.sub = sub;
        AccessibleDescription = sub;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        RectangleF r = Pressed();
        // Hover lifts an unselected tile 75% of the way toward the hover colour. A selected tile
        // is a 20% accent tint, rising to 28% under the cursor.
        Color unsel = Anim.Mix(Theme.Field, Theme.Hover, hot * .75f);
        Color selected = Anim.Mix(Theme.Field, Theme.Accent, .2f + .08f * hot);
        Theme.Fill(g, r, 12, !Enabled ? Theme.Track
            : Anim.Mix(Anim.Mix(unsel, selected, sel), Theme.Track, press * .5f));
        DrawRipple(g, r, 12);

        // Faint accent rim on the selected one
        if (sel > .01f) Theme.Ring(g, RectangleF.Inflate(r, -.75f, -.75f), 11.25f,
            Color.FromArgb((int)(255 * sel), Theme.Accent));
        if (Ring) Theme.Ring(g, RectangleF.Inflate(r, -3.5f, -3.5f), 8.5f,
            sel > .5f ? Color.White : Theme.Accent);

        TextRenderer.DrawText(g, Text, Theme.Bold, new Point(14, 8),
            Enabled ? Theme.Text : Theme.Muted,
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, sub, Theme.Small, new Point(14, 28),
            Anim.Mix(Theme.Muted, Theme.Text, sel * .5f),
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // 18px accent check dot at the top right with a white mark; it
        // overshoots a little as it pops in
        if (sel < .01f) return;
        // Thumb dot size: it grows to 1.12x (20.16px) at sel 0.7, then settles back to 18px at sel
        // 1. At sel 0.35 it is 10.08px.
        float ds = 18 * (sel < .7f ? sel / .7f * 1.12f : 1.12f - .12f * (sel - .7f) / .3f);
        float dx = Width - 17, dy = 17;
        using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b,
            dx - ds / 2, dy - ds / 2, ds, ds);
        Icons.Check(g, new RectangleF(dx - ds * .36f, dy - ds * .36f, ds * .72f, ds * .72f), Color.White);
    }
}

// iOS-style switch: 40x22 track with a round thumb, label to its right.
// Sliding eases, and the thumb stretches slightly while pressed.
class Toggle : Painted
{
    bool on;
    bool down;
    bool live;
    float pos;              // 0 off, 1 on
    float squish;

    public Toggle(string text)
    {
        Text = text;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.CheckButton;
        Height = 30;
    }

    public bool Checked
    {
        get { return on; }
        set
        {
            if (on == value) return;
            on = value;
            Animate();
            // Tells accessibility clients the checked state changed; ToggleAccessible reports it.
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }
    }

    // Live is independent of Checked: it shows a green dot after the label
    public bool Live
    {
        get { return live; }
        set { if (live != value) { live = value; Invalidate(); } }
    }

    protected override void OnClick(EventArgs e)
    {
        // Takes focus on click so the keyboard ring and Space handling follow the mouse.
        Focus();
        Checked = !on;
        base.OnClick(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        down = true;
        Animate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        down = false;
        Animate();
        base.OnMouseUp(e);
    }

    // Space toggles, like the real thing
    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
        base.OnKeyUp(e);
    }

    protected override bool Step()
    {
        return base.Step()
            | Ease(ref pos, on ? 1 : 0, 0.25f)
            | Ease(ref squish, down ? 1 : 0, 0.35f);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        RectangleF track = new RectangleF(4, 4, 40, 22);
        Theme.Fill(g, track, 11, !Enabled ? Theme.Track
            : Anim.Mix(Anim.Mix(Theme.Track, Theme.Hover, hot), Theme.Accent, pos));
        // The lit track reads the same sheen that puts depth on the buttons
        if (Enabled) Theme.Sheen(g, track, 11, pos);
        if (Ring) Theme.Ring(g, RectangleF.Inflate(track, 2.5f, 2.5f), 13.5f, Theme.Accent);

        // Thumb widens by 5px while pressed
        float d = 18 + 5 * squish;
        // Thumb x runs from 6 (off) to 6 + 36 - d (on). At rest that is 24, leaving the 18px thumb
        // 2px inside the 40px track's right end. While squished the travel shrinks so the thumb
        // stays inside.
        float tx = track.X + 2 + (track.Width - 4 - d) * pos;
        // Soft drop shadow under the thumb
        Theme.Fill(g, new RectangleF(tx, track.Y + 3, d, 18), 9, Color.FromArgb(55, 0, 0, 0));
        Theme.Fill(g, new RectangleF(tx, track.Y + 2, d, 18), 9,
            Enabled ? Color.White : Theme.Muted);

        TextRenderer.DrawText(g, Text, Theme.Body, new Point(54, 6),
            Enabled ? Theme.Text : Theme.Muted,
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        // 16px green dot 3px after the label, only while live
        if (live) Icons.Dot(g, new RectangleF(54 + TextRenderer.MeasureText(g, Text,
            Theme.Body, Size.Empty, TextFormatFlags.NoPrefix
            | TextFormatFlags.NoPadding).Width + 3, 7, 16, 16), Theme.Green);
    }

    protected override AccessibleObject CreateAccessibilityInstance()
        => new ToggleAccessible(this);

    class ToggleAccessible : ControlAccessibleObject
    {
        readonly Toggle t;
        public ToggleAccessible(Toggle t) : base(t) { this.t = t; }
        public override AccessibleStates State
            => base.State | (t.on ? AccessibleStates.Checked : 0);
    }
}

// Label, value, and a drag-first track: small grey track with coloured fill
// from the default to the thumb, a notch at the default, a thumb that grows
// on hover and gets a halo on keyboard focus. The value eases toward wherever
// you've dragged; the halo and the off-default dot glide on their own.
class Slider : Painted
{
    readonly int min, max, def;
    readonly Func<int, string> format;
    readonly Color color;
    int current;
    float shown;                // current, eased
    float grow;                 // 0..1: thumb's 8px -> 9.5px
    float halo;                 // 0..1: focus ring
    float tint;                 // 0..1: coloured dot inside the thumb off the default

    public event EventHandler ValueChanged;

    public Slider(string caption, Color color, int min, int max, int def,
        Func<int, string> format)
    {
        Text = caption;
        AccessibleName = caption;
        AccessibleRole = AccessibleRole.Slider;
        this.color = color; this.min = min; this.max = max; this.def = def;
        this.format = format;
        current = def;
        shown = def;
        Height = 50;
    }

    public int Value
    {
        get { return current; }
        set
        {
            // Input is clamped to min..max. An unchanged value returns early, so no accessibility
            // or ValueChanged event fires for a no-op.
            int v = Math.Max(min, Math.Min(max, value));
            if (v == current) return;
            current = v;
            if (dragging) shown = v;    // grabbing the thumb never lags
            Invalidate();
            Animate();
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }
    }

    public void Reset() { Value = def; }

    RectangleF Track => new RectangleF(15, 31, Width - 30, 6);

    float X(float v)
    {
        RectangleF r = Track;
        // Linear map from value to pixel. With min 0, max 100 and width 230, the track spans
        // 15..215, so 50 maps to x 115.
        return r.X + r.Width * (v - min) / (max - min);
    }

    // Dragging near the default snaps to it
    void SetFromX(int x)
    {
        RectangleF r = Track;
        // Maps a pixel to the nearest value along the track. Clicks outside the track give values
        // beyond the range, which the Value setter clamps.
        int v = min + (int)Math.Round((x - r.X) / r.Width * (max - min));
        // Snap window is 1.5% of the range, never under 1. For 0..200 anything within 3 of the
        // default lands on it.
        Value = Math.Abs(v - def) <= Math.Max(1, (max - min) * 0.015f) ? def : v;
    }

    protected override bool Step()
    {
        return base.Step()
            | Ease(ref shown, current, 0.3f)
            | Ease(ref grow, Hot || dragging || Ring ? 1 : 0, 0.3f)
            | Ease(ref halo, Ring ? 1 : 0, 0.25f)
            | Ease(ref tint, current != def ? 1 : 0, 0.2f);
    }

    bool dragging;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            Focus();
            dragging = true;
            SetFromX(e.X);
            // Still needed after SetFromX: if the press lands on the current value, the setter
            // returns early and would not sync shown.
            shown = current;   // no easing while the mouse is holding it
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging) SetFromX(e.X);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        dragging = false;
        Animate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // Clears any drag begun by the first click so the reset value is not overwritten by later
        // mouse moves.
        dragging = false;   // the first click of the pair may have started one
        Reset();
        base.OnMouseDoubleClick(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Only the sign of Delta counts, so each wheel event moves the value 2, however large the
        // delta.
        Value += Math.Sign(e.Delta) * 2;    // 2 a notch
        base.OnMouseWheel(e);
    }

    protected override bool IsInputKey(Keys k)
    {
        // Arrow keys are claimed as input so they adjust the value instead of moving focus to the
        // next control.
        return k == Keys.Left || k == Keys.Right
            || k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Up: case Keys.Right: Value += 1; break;
            case Keys.Down: case Keys.Left: Value -= 1; break;
            case Keys.PageUp: Value += 10; break;
            case Keys.PageDown: Value -= 10; break;
            case Keys.Home: Value = min; break;
            case Keys.End: Value = max; break;
            case Keys.Delete: case Keys.Back: Reset(); break;
        }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);

        Theme.Fill(g, new RectangleF(5, 9, 8, 8), 4, Enabled ? color : Theme.Muted);
        TextRenderer.DrawText(g, Text, Theme.Body, new Point(18, 3),
            Enabled ? Theme.Text : Theme.Muted,
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Enabled ? format(current) : "N/A", Theme.Bold,
            new Rectangle(0, 3, Width - 6, 20),
            current != def && Enabled ? color : Theme.Muted,
            TextFormatFlags.NoPrefix | TextFormatFlags.Right
            | TextFormatFlags.NoPadding);

        RectangleF track = Track;
        Theme.Fill(g, track, 3, Theme.Track);

        float x0 = X(def), xv = X(shown), cy = track.Y + track.Height / 2;
        // With the default at either end, the fill already starts at the track edge, so no notch
        // is drawn.
        if (def != min && def != max)   // notch at the default, on the ends it's just a wall
            Theme.Fill(g, new RectangleF(x0 - 1, track.Y - 3, 2, track.Height + 6), 1, Theme.Hover);
        // The fill is skipped under half a pixel so the thumb sitting on the default draws no
        // sliver.
        if (Enabled && Math.Abs(xv - x0) > 0.5f)
        {
            RectangleF fill = RectangleF.FromLTRB(Math.Min(x0, xv), track.Y, Math.Max(x0, xv), track.Bottom);
            Theme.Fill(g, RectangleF.Inflate(fill, 2, 2), 5, Color.FromArgb(40, color));
            Theme.Fill(g, fill, 3, color);
        }

        float t = 8 + 1.5f * grow;
        if (halo > .01f)
            using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(80 * halo), color)))
                g.FillEllipse(b, xv - t - 4, cy - t - 4, 2 * t + 8, 2 * t + 8);
        using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
            g.FillEllipse(sh, xv - t - .5f, cy - t + 1.5f, 2 * t + 1, 2 * t + 1);
        using (SolidBrush b = new SolidBrush(Enabled ? Color.White : Theme.Muted))
            g.FillEllipse(b, xv - t, cy - t, 2 * t, 2 * t);
        // Off the default, a coloured dot grows inside the white thumb
        float dot = t * .42f * tint;
        // Under 0.3px the dot would only smudge the thumb, so it waits until tint has grown.
        if (Enabled && dot > .3f)
            using (SolidBrush b = new SolidBrush(color))
                g.FillEllipse(b, xv - dot, cy - dot, 2 * dot, 2 * dot);
    }

    protected override AccessibleObject CreateAccessibilityInstance()
        => new SliderAccessible(this);

    class SliderAccessible : ControlAccessibleObject
    {
        readonly Slider s;
        public SliderAccessible(Slider s) : base(s) { this.s = s; }
        /// <summary>
        /// Screen readers get the same formatted text the label shows, not the raw integer.
        /// </summary>
        public override string Value => s.format(s.current);
    }
}

// Segmented picker: an accent pill slides under the chosen item
class Segmented : Painted
{
    readonly string[] items;
    int index;
    float pos;

    public int SelectedIndex => index;

    public event EventHandler SelectedIndexChanged;

    public Segmented(params string[] items)
    {
        this.items = items;
        AccessibleRole = AccessibleRole.PageTabList;
        Height = 28;
    }

    public void Select(int i, bool notify)
    {
        // The index is clamped to the item range, so arrow keys at either end do nothing.
        // Repeating the current index is a no-op.
        i = Math.Max(0, Math.Min(items.Length - 1, i));
        if (i == index) return;
        index = i;
        Animate();
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
        if (notify && SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
    }

    float SegW => (Width - 4f) / items.Length;

    /// <summary>
    /// Segment under x, clamped so edges and the 2px inset map to the first or last item. For width
    /// 204 with 3 items, SegW is about 66.7, and x 70 gives item 1.
    /// </summary>
    int At(int x) => Math.Max(0, Math.Min(items.Length - 1, (int)((x - 2) / SegW)));

    int hover = -1;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { Focus(); Select(At(e.X), true); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int over = At(e.X);
        if (over != hover) { hover = over; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Clears the hover highlight when the cursor leaves, so no segment stays lit.
        hover = -1;
        base.OnMouseLeave(e);
    }

    protected override bool IsInputKey(Keys k)
        => k == Keys.Left || k == Keys.Right || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left) Select(index - 1, true);
        else if (e.KeyCode == Keys.Right) Select(index + 1, true);
        base.OnKeyDown(e);
    }

    protected override bool Step() => base.Step() | Ease(ref pos, index, 0.28f);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        Theme.Fill(g, new RectangleF(0, 0, Width, Height), Height / 2f, Theme.Field);

        float w = SegW, r = Height - 4;
        if (hover >= 0 && hover != index && Enabled)
            Theme.Fill(g, new RectangleF(2 + hover * w, 2, w, r), r / 2,
                Anim.Mix(Theme.Field, Theme.Hover, hot * .8f));
        RectangleF pill = new RectangleF(2 + pos * w, 2, w, r);
        Theme.Fill(g, pill, r / 2, Enabled ? Theme.Accent : Theme.Track);
        if (Enabled) Theme.Sheen(g, pill, r / 2, 1);
        if (Ring) Theme.Ring(g, RectangleF.Inflate(pill, -2, -2), r / 2 - 2, Color.White);

        for (int i = 0; i < items.Length; i++)
        {
            // Brightness fades with distance from the sliding pill. The label under it is fully
            // white, and one a whole segment away is not lifted at all.
            float near = 1 - Math.Min(1, Math.Abs(pos - i));
            Color c = !Enabled ? Theme.Muted
                : Anim.Mix(i == hover ? Theme.Text : Theme.Muted, Color.White, near);
            TextRenderer.DrawText(g, items[i], Theme.Caps,
                new Rectangle((int)(2 + i * w), 0, (int)w, Height), c,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override AccessibleObject CreateAccessibilityInstance()
        => new SegmentedAccessible(this);

    class SegmentedAccessible : ControlAccessibleObject
    {
        readonly Segmented s;
        public SegmentedAccessible(Segmented s) : base(s) { this.s = s; }
        /// <summary>
        /// Reports the chosen item's text as the value of the tab list.
        /// </summary>
        public override string Value => s.items[s.index];
    }
}
