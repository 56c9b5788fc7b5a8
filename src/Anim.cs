using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// One shared animation clock: registered steps run on a single timer and drop
// themselves on their last frame, so an idle window costs nothing.
static class Anim {
    [DllImport("user32.dll")]
    static extern bool SystemParametersInfo(int action, int param, out bool value, int winIni);

    static readonly Timer timer;
    static readonly List<Func<bool>> steps = new List<Func<bool>>();
    // Off when Windows has "show animations" disabled (and on anything pre-Vista).
    public static readonly bool On;

    static Anim() {
        // 15 ms is about 66 frames a second.
        timer = new Timer { Interval = 15 };
        On = Enabled();
        timer.Tick += delegate {
            // Iterating a copy lets steps be removed during the loop. Steps added in a tick first
            // run on the next tick.
            foreach (Func<bool> s in steps.ToArray()) if (!s()) steps.Remove(s);
            if (steps.Count == 0) timer.Stop();
        };
    }

    static bool Enabled() {
        bool on;
        // If the query fails, animations count as on; otherwise the system flag decides.
        return !SystemParametersInfo(4162 /* SPI_GETCLIENTAREAANIMATION */, 0,
            out on, 0) || on;
    }

    // step returns false once the value has settled.
    public static void Run(Func<bool> step) {
        // The check keeps a step from running twice in one tick.
        if (!steps.Contains(step)) steps.Add(step);
        if (!timer.Enabled) timer.Start();
    }

    // One ease-out move towards a target; settles once it is near enough.
    public static float Ease(float v, float target, float share) {
        float d = target - v;
        // With a share of 0.25, the gap shrinks by 0.75 each frame and drops under 0.004 after
        // about 20 frames, roughly 300 ms. With animations off, the value jumps straight to the
        // target.
        if (!On || Math.Abs(d) < 0.004f) return target;
        return v + d * share;
    }

    public static Color Mix(Color a, Color b, float t) {
        // t is clamped to 0..1; each channel is truncated to an int.
        t = Math.Max(0f, Math.Min(1f, t));
        return Color.FromArgb(
            (int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }
}

// A user-painted, focusable control with an eased hover level.
class Painted : Control {
    protected bool Hot;
    protected float hot;                                  // 0 idle .. 1 hover
    readonly Func<bool> step;

    public Painted() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        TabStop = true;
        step = Step;
    }

    protected void Animate() {
        if (IsHandleCreated) Anim.Run(step);
        else for (int i = 0; i < 200 && Step(); i++) { }  // no handle: settle, don't queue
    }

    /// <summary>
    /// A disabled control eases back to idle even under the mouse.
    /// </summary>
    protected virtual bool Step() { return Ease(ref hot, Hot && Enabled ? 1f : 0f, 0.25f); }

    // Shared ease driver: moves one value a frame, repaints only on change.
    protected bool Ease(ref float v, float target, float share) {
        float before = v;
        v = Anim.Ease(v, target, share);
        // Exact comparison works because Anim.Ease returns the target itself once settled.
        if (v == before) return false;
        Invalidate();
        return true;
    }

    /// <summary>
    /// The focus ring shows only when focused and keyboard cues are on.
    /// </summary>
    protected bool Ring { get { return Focused && ShowFocusCues; } }

    protected override void OnChangeUICues(UICuesEventArgs e) { Invalidate(); Animate(); base.OnChangeUICues(e); }
    protected override void OnMouseEnter(EventArgs e) { Hot = true; Animate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Hot = false; Animate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); Animate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); Animate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); Animate(); base.OnEnabledChanged(e); }
}
