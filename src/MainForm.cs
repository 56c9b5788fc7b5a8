/*
 * Runs the main window of a companion utility for one game: it changes display resolution, a
 * screen color filter with a gamma shadow boost, the game's graphics presets and some Windows
 * settings, but only while the game runs. The constructor first puts back anything a previous
 * session saved as still changed. It then wires the controls and starts two timers: `watch` calls
 * Tick every two seconds to find the game's processes and monitor and calls Sync when the running
 * state changes, and `focusWatch` rechecks game focus every 250 ms for the color filter. Sync and
 * UpdateFilter apply or undo the tweaks from the shared fields, and SavePrefs stores those fields
 * after most changes. A preset chosen while the game runs is queued and written once the game
 * exits, and closing the form undoes the rest.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal class MainForm : Form {
    /// <summary>
    /// Indexes into pulse, pulseColor and Cards, so their order must match Cards: 0 is ResCard, 1
    /// GameCard, 2 ColorCard.
    /// </summary>
    const int ResPulse = 0, GamePulse = 1, ColorPulse = 2;
    const string SizeHelp = "Missing a size, like 1280 x 800 or 1440 x 1080? This list shows every size your graphics driver offers, and no app can use other sizes. Add one in your driver: NVIDIA Control Panel > Change resolution > Customize, AMD Software > Display > Custom Resolutions, or Intel Graphics Command Center > Display. Then exit this app from the tray icon and open it again.";
    /// <summary>
    /// Value of monitorChoice meaning "the monitor the game window is on", stored as is under the
    /// monitor key.
    /// </summary>
    const string Follow = "follow";
    /// <summary>
    /// Win32 RegisterHotKey modifier flags and the WM_HOTKEY message id; MOD_NOREPEAT stops a held
    /// key from firing again and again.
    /// </summary>
    const int MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000, WM_HOTKEY = 0x312;
    /// <summary>
    /// Ids given to RegisterHotKey; WndProc gets them back in WParam and OnHotkey branches on them.
    /// </summary>
    const int HotkeyColor = 1, HotkeyNext = 2;
    /// <summary>
    /// Cards stack with 12 px gaps: 70 + 148 + 12 = 230, 230 + 134 + 12 = 376, 376 + 316 + 12 =
    /// 704, and 704 + 168 leaves room for the footer text drawn at y 882.
    /// </summary>
    static readonly Rectangle ResCard = new Rectangle(16, 70, 388, 148), GameCard = new Rectangle(16, 230, 388, 134), ColorCard = new Rectangle(16, 376, 388, 316), ExtraCard = new Rectangle(16, 704, 388, 168);
    static readonly Rectangle Field = new Rectangle(34, 114, 352, 36);
    /// <summary>
    /// Pulse and PulseStep use the same index for this array and for pulse, so the order here is
    /// tied to the pulse constants.
    /// </summary>
    static readonly Rectangle[] Cards = { ResCard, GameCard, ColorCard, ExtraCard };
    const string Dot = " · ";
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, int modifiers, int key);
    readonly Picker res = new Picker { Bounds = Field, AccessibleName = "Resolution" };
    /// <summary>
    /// Width, height and refresh rate from Res.Sizes for the shown monitor; entry i matches
    /// res.Items[i], which ApplyResolution relies on.
    /// </summary>
    List<Tuple<int, int, int>> sizes = new List<Tuple<int, int, int>>();
    readonly Toggle stretch = new Toggle("Stretch to fill");
    readonly FlatButton sizeHelp = new FlatButton("", false) { Ghost = true, Icon = Icons.Help, AccessibleName = "Missing a resolution?" };
    readonly FlatButton potato = new Tile("Ultra potato", "Max FPS, lowest detail") { Bounds = new Rectangle(34, 272, 172, 52) };
    readonly FlatButton pvp = new Tile("Competitive PvP", "Clear view, no clutter") { Bounds = new Rectangle(214, 272, 172, 52) };
    readonly FlatButton mine = new FlatButton("", false) { Ghost = true, Icon = Icons.Reset, Bounds = new Rectangle(248, 238, 28, 28), AccessibleName = "Restore my graphics settings" };
    readonly StatusText gameStatus = new StatusText { Bounds = new Rectangle(34, 334, 352, 18), BackColor = Theme.Card, ForeColor = Theme.Muted, Font = Theme.Small };
    /// <summary>
    /// The defaults 0, 100, 100, 0, 0 match the initial profile arrays, and UpdateFilter scales
    /// these ranges into filter inputs.
    /// </summary>
    readonly Slider bright = new Slider("Brightness", Theme.Amber, -50, 50, 0, v => (v > 0 ? "+" : "") + v);
    readonly Slider contrast = new Slider("Contrast", Theme.Teal, 50, 150, 100, v => v + "%");
    readonly Slider sat = new Slider("Saturation", Theme.Pink, 0, 200, 100, v => v + "%");
    readonly Slider vib = new Slider("Vibrance", Theme.Violet, 0, 100, 0, v => (v > 0 ? "+" : "") + v);
    readonly Slider shadow = new Slider("Shadow boost", Theme.Sky, 0, 100, 0, v => (v > 0 ? "+" : "") + v);
    readonly FlatButton launch = new FlatButton("Launch", false) { Icon = Icons.Play, Bounds = new Rectangle(282, 238, 104, 28) };
    readonly FlatButton share = new FlatButton("Share", false) { Icon = Icons.Share, BackColor = Theme.Bg, Bounds = new Rectangle(310, 20, 94, 30) };
    /// <summary>
    /// OwnerDraw lets the Draw handler paint themed bubbles; Popup sizes them to the wrapped text.
    /// </summary>
    readonly ToolTip tips = new ToolTip { OwnerDraw = true, AutoPopDelay = 20000, InitialDelay = 400 };
    /// <summary>
    /// Text for a tooltip shown on demand with tips.Show. Popup uses it instead of the control's
    /// own tooltip and then clears it, so it lasts for one popup.
    /// </summary>
    string pendingTip;
    /// <summary>
    /// Highlight strength per card, set to 1 by Pulse and lowered toward 0 by PulseStep.
    /// </summary>
    readonly float[] pulse = new float[4];
    readonly Color[] pulseColor = new Color[4];
    /// <summary>
    /// Kept in a field so the same delegate is handed to Anim.Run on every Pulse.
    /// </summary>
    Func<bool> pulseStep;
    /// <summary>
    /// Set once from Filter.Init. When false, the color controls are disabled and UpdateFilter
    /// returns at once.
    /// </summary>
    readonly bool filterOk;
    /// <summary>
    /// True after Gamma.Set last returned false; ShowColorHint then shows an amber warning.
    /// </summary>
    bool gammaRefused;
    /// <summary>
    /// Devices whose resolution this app changed. NativeAll resets each one and clears the set, and
    /// a HashSet keeps repeat changes to one entry.
    /// </summary>
    readonly HashSet<string> changed = new HashSet<string>();
    readonly Timer watch = new Timer { Interval = 2000 }, focusWatch = new Timer { Interval = 250 };
    readonly Picker monitorPick = new Picker { Compact = true, Bounds = new Rectangle(226, 79, 160, 26), AccessibleName = "Monitor" };
    /// <summary>
    /// gameMonitor is the game window's device from the latest Tick, or null. lastGameMonitor is
    /// the last non-null value and is saved. shownMonitor is the device whose sizes fill res.
    /// </summary>
    string monitorChoice = Follow, gameMonitor, lastGameMonitor, shownMonitor;
    /// <summary>
    /// Process ids from the latest Tick; an empty array means the game isn't running.
    /// </summary>
    int[] gamePids = new int[0];
    bool gameFocused;
    /// <summary>
    /// Set when Tick first sees the game. Sync waits up to 10 s after it for the game window before
    /// applying auto resolution to a fallback monitor.
    /// </summary>
    DateTime runningSince;
    /// <summary>
    /// The button whose write waits for the game to exit, its write function, its success text, and
    /// how many tries WriteQueued has made.
    /// </summary>
    FlatButton queued; Func<string> queuedWrite; string queuedOk; int tries;
    readonly Toggle autoProfile = new Toggle("Auto resolution");
    readonly Toggle noAccel = new Toggle("Mouse Fixes");
    readonly Toggle power = new Toggle("Max power");
    readonly Toggle gpu = new Toggle("High-perf GPU");
    readonly Toggle startup = new Toggle("Start with Windows");
    readonly StatusText extraStatus = new StatusText { Bounds = new Rectangle(34, 846, 352, 18), BackColor = Theme.Card, ForeColor = Theme.Muted, Font = Theme.Small };
    readonly string gameExe = Game.Exe();
    /// <summary>
    /// profileRes is true while an auto resolution is in place. hasSettings tells whether the
    /// game's settings file was found, and it gates the preset buttons.
    /// </summary>
    bool running, appActive, profileRes, hasSettings;
    /// <summary>
    /// Kept resolution as "WxH@Hz", written by ApplyResolution and read back by Res.Parse; null
    /// until a size is kept.
    /// </summary>
    string gameRes;
    bool gameStretch;
    readonly Segmented chips = new Segmented("Day", "Night", "Custom") { Bounds = new Rectangle(184, 384, 168, 28), AccessibleName = "Color profile" };
    /// <summary>
    /// Day, Night and Custom, each holding brightness, contrast, saturation, vibrance and shadow
    /// boost in slider order; UseShare overwrites index 2.
    /// </summary>
    readonly int[][] profiles = new[] { new[] { 0, 100, 100, 0, 0 }, new[] { 0, 100, 100, 0, 0 }, new[] { 0, 100, 100, 0, 0 } };
    int profile;
    /// <summary>
    /// Hides the filter without touching profile values; toggled by the first hotkey and the tray
    /// item, and cleared by SelectProfile.
    /// </summary>
    bool colorOff;
    readonly StatusText colorHint = new StatusText { Bounds = new Rectangle(34, 660, 352, 20), BackColor = Theme.Card, ForeColor = Theme.Muted, Font = Theme.Small };
    /// <summary>
    /// Set when hotkey registration fails; this message takes priority in the color hint.
    /// </summary>
    string hotkeyProblem;
    /// <summary>
    /// started makes SetVisibleCore's first-show logic run once. trayTipShown is saved, so the
    /// minimize balloon appears only once across sessions.
    /// </summary>
    bool startHidden, started, trayTipShown;
    NotifyIcon tray;
    /// <summary>
    /// Raises Opacity by 0.14 per call and returns whether it is still below 1: from 0 it takes 8
    /// calls (7 × 0.14 = 0.98, then the 8th is clamped to 1).
    /// </summary>
    readonly Func<bool> fadeIn;

    public MainForm(bool hidden) {
        startHidden = hidden;
        Text = "ROB RUN TWEAKER"; Font = Theme.Body; BackColor = Theme.Bg; ForeColor = Theme.Text; DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 908); Icon = Logo.MakeIcon(); AllowTransparency = true;
        fadeIn = () => { Opacity = Math.Min(1, Opacity + 0.14); return Opacity < 1; };
        pulseStep = PulseStep;
        var p = Prefs.Load();
        // Ints returns null unless exactly three integers are stored, so only a complete saved
        // mouse state is restored.
        var mouse = Ints(p, "mouseRestore", 3);
        if (mouse != null) Tweaks.MouseRestore(mouse);
        Guid plan;
        if (p.ContainsKey("powerRestore") && Guid.TryParse(p["powerRestore"], out plan)) Tweaks.PowerRestore(plan);
        // SavePrefs writes gammaRestore = 1 only while Gamma.Active, so a curve left active at the
        // last save is reset here.
        if (Prefs.Num(p, "gammaRestore", 0) == 1) Gamma.Linear();
        if (p.ContainsKey("monitor")) monitorChoice = p["monitor"];
        if (p.ContainsKey("lastGameMonitor")) lastGameMonitor = p["lastGameMonitor"];
        // Checks the loaded monitor choice against connected monitors and fills the size list
        // before a saved game resolution is selected below.
        ShowMonitor();
        monitorPick.Opening += (s, e) => FillMonitors();
        // Item 0 is "Game's monitor", so item k maps to Monitors()[k - 1]. Math.Min clamps a stale
        // index: item 3 with two monitors picks Monitors()[1].
        monitorPick.SelectedIndexChanged += (s, e) => SetMonitor(monitorPick.SelectedIndex <= 0 ? Follow : Res.Monitors()[Math.Min(monitorPick.SelectedIndex, Res.Monitors().Count) - 1].DeviceName);
        int w, h, hz;
        // Preselects the kept size so Apply offers it again; if the monitor lacks it, SelectSize
        // falls back to the first entry.
        if (p.ContainsKey("gameRes") && Res.Parse(p["gameRes"], out w, out h, out hz)) { gameRes = p["gameRes"]; gameStretch = Prefs.Num(p, "gameStretch", 0) == 1; SelectSize(w, h); stretch.Checked = gameStretch; }
        stretch.SetBounds(30, 165, 156, 30);
        // Places the help button right after the "Resolution" heading, whose text starts at
        // ResCard.X + 50 as DrawCard draws it with an icon.
        sizeHelp.SetBounds(ResCard.X + 50 + TextRenderer.MeasureText("Resolution", Theme.Head).Width + 2, 79, 26, 26);
        // pendingTip is set before Show so the Popup handler sizes the bubble for this text.
        sizeHelp.Click += (s, e) => { pendingTip = SizeHelp; tips.Show(pendingTip, sizeHelp, 0, sizeHelp.Height + 6, 15000); };
        var native = new FlatButton("Native", false) { Bounds = new Rectangle(190, 162, 94, 36) };
        var apply = new FlatButton("Apply", true) { Bounds = new Rectangle(292, 162, 94, 36) };
        native.Click += (s, e) => NativeAll(); apply.Click += ApplyResolution;
        potato.Click += (s, e) => PickPreset(potato); pvp.Click += (s, e) => PickPreset(pvp);
        mine.Click += (s, e) => Pick(mine, Game.Restore, "Your own graphics settings are back.", "Your settings come back when ROB RUN closes. Keep this open.");
        // Starts the game through Steam's URL protocol; Process.Start throws Win32Exception when
        // nothing handles that scheme.
        launch.Click += delegate { try { Process.Start("steam://rungameid/" + Game.AppId); } catch (Win32Exception) { ShowGame("Couldn't start ROB RUN. Is Steam installed?", null); } };
        share.Click += delegate { using (var f = new ShareForm(MyShareCode(), UseShare)) f.ShowDialog(this); };
        watch.Tick += (s, e) => Tick();
        // The preset and restore buttons stay disabled without the game's settings file.
        hasSettings = Game.SettingsFile() != null;
        potato.Enabled = pvp.Enabled = mine.Enabled = hasSettings;
        ShowGame(hasSettings ? null : "ROB RUN's settings weren't found. Start the game once first.", "Click any time, even in a match. Applies on ROB RUN's next start.");
        var reset = new FlatButton("", false) { Ghost = true, Icon = Icons.Reset, Bounds = new Rectangle(358, 384, 28, 28), AccessibleName = "Reset sliders" };
        reset.Click += delegate { bright.Reset(); contrast.Reset(); sat.Reset(); vib.Reset(); shadow.Reset(); };
        var sliders = new[] { bright, contrast, sat, vib, shadow };
        // Sliders stack 48 px apart from y 414; the fifth one ends at 414 + 48 × 5 = 606, above
        // colorHint at 660.
        for (int i = 0; i < sliders.Length; i++) { sliders[i].SetBounds(34, 414 + 48 * i, 352, 48); }
        var cur = new[] { Prefs.Num(p, "brightness", 0), Prefs.Num(p, "contrast", 100), Prefs.Num(p, "saturation", 100), Prefs.Num(p, "vibrance", 0), 0 };
        for (int i = 0; i < profiles.Length; i++) {
            // A four-value entry is padded with a 0 shadow boost; a five-value entry is preferred
            // when present.
            var old = Ints(p, "profile" + i, 4);
            // With no stored profile at all, profile 0 takes the legacy single-slider keys
            // (brightness, contrast, saturation, vibrance), with shadow boost at 0.
            profiles[i] = Ints(p, "profile" + i, 5) ?? (old != null ? old.Concat(new[] { 0 }).ToArray() : i == 0 ? cur : profiles[i]);
        }
        chips.SelectedIndexChanged += (s, e) => SelectProfile(chips.SelectedIndex);
        autoProfile.SetBounds(30, 742, 174, 30);
        noAccel.SetBounds(212, 742, 174, 30);
        power.SetBounds(30, 776, 174, 30);
        gpu.SetBounds(212, 776, 174, 30);
        startup.SetBounds(30, 810, 200, 30);
        autoProfile.Checked = Prefs.Num(p, "autoProfile", 0) == 1;
        noAccel.Checked = Prefs.Num(p, "noAccel", 0) == 1;
        power.Checked = Prefs.Num(p, "power", 0) == 1;
        // Reads the live Windows setting for the game's executable instead of a stored pref, so
        // the toggle shows the real state.
        gpu.Checked = gameExe != null && Tweaks.GpuHigh(gameExe);
        gpu.Enabled = gameExe != null;
        startup.Checked = Tweaks.StartsWithWindows();
        trayTipShown = Prefs.Num(p, "trayTip", 0) == 1;
        // Sync reapplies the toggles at once, so a change takes effect mid-game.
        EventHandler saveExtras = (s, e) => { SavePrefs(); Sync(); };
        autoProfile.Click += saveExtras; noAccel.Click += saveExtras; power.Click += saveExtras;
        gpu.Click += (s, e) => SetGpu();
        startup.Click += (s, e) => SetStartup(true);
        tips.Popup += (s, e) => {
            string text = pendingTip ?? tips.GetToolTip(e.AssociatedControl);
            pendingTip = null;
            // Wraps at 280 px. The extra 18 × 14 matches the 9 px and 7 px inset that Draw uses on
            // each side.
            Size size = TextRenderer.MeasureText(text, Theme.Small, new Size(280, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            e.ToolTipSize = new Size(size.Width + 18, size.Height + 14);
        };
        tips.Draw += (s, e) => {
            e.Graphics.Clear(Theme.Field);
            using (var pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, Theme.Small, Rectangle.Inflate(e.Bounds, -9, -7), Theme.Text,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        };
        // Also sets AccessibleDescription, so screen readers get the same text.
        Action<Control, string> help = (c, text) => { tips.SetToolTip(c, text); c.AccessibleDescription = text; };
        help(autoProfile, "When ROB RUN starts: switches to the resolution you last kept with Apply. When the game closes, your normal resolution comes back.");
        help(apply, "Tries this resolution while ROB RUN is running. Your normal resolution comes back when the game closes.");
        help(native, "Back to your monitor's normal resolution now.");
        help(sizeHelp, SizeHelp);
        help(monitorPick, "Which monitor Apply and auto profile change. Game's monitor means the one ROB RUN's window is on.");
        help(noAccel, "Turns off Windows' \"Enhance pointer precision\" while ROB RUN runs, so the same hand movement always turns the same distance. Back on after.");
        help(power, "Switches to the High performance power plan while ROB RUN runs, then back to yours. Custom plans are left alone.");
        help(gpu, "Tells Windows to run ROB RUN on your fastest graphics card (Settings > Display > Graphics). Stays on until you turn it off.");
        help(startup, "Starts this app hidden in the tray when you sign in, so the switches above always work. Minimizing also sends it to the tray.");
        help(chips, "Each profile keeps its own sliders. Ctrl+Shift+F2 switches to the next one, even in game.");
        help(reset, "Reset this profile's sliders. Double-click a slider to reset just that one.");
        help(mine, "Restore mine: puts back the graphics settings you had before using a preset.");
        help(shadow, "Lifts dark areas so players in shadows are easier to spot, and leaves bright areas almost as they are. Uses Windows' brightness curve: works on any graphics card, but not while Windows HDR is on.");
        help(launch, "Starts ROB RUN through Steam.");
        help(share, "Copy a code with your screen color, game resolution and graphics preset, or use a friend's code.");
        Controls.AddRange(new Control[] { monitorPick, res, stretch, sizeHelp, native, apply, launch, potato, pvp, mine, gameStatus, chips, reset, bright, contrast, sat, vib, shadow, colorHint, autoProfile, noAccel, power, gpu, startup, extraStatus, share });
        filterOk = Filter.Init();
        // Without the color filter, every color control is disabled, including profile chips and
        // reset.
        chips.Enabled = reset.Enabled = shadow.Enabled = vib.Enabled = sat.Enabled = contrast.Enabled = bright.Enabled = filterOk;
        // Each slider change replaces the active profile with all five slider values and then
        // reapplies the filter.
        EventHandler update = (s, e) => { profiles[profile] = new[] { bright.Value, contrast.Value, sat.Value, vib.Value, shadow.Value }; UpdateFilter(); };
        foreach (Slider sl in sliders) sl.ValueChanged += update;
        // Clamps a stored index into 0..2 before use.
        SelectProfile(Math.Max(0, Math.Min(profiles.Length - 1, Prefs.Num(p, "activeProfile", 0))));
        // The filter also shows while this window is active, so slider changes can be seen here.
        Activated += (s, e) => { appActive = true; UpdateFilter(); };
        Deactivate += (s, e) => { appActive = false; UpdateFilter(); };
        // Runs the first poll as soon as the window shows instead of two seconds later.
        Shown += (s, e) => Tick();
        // Calls UpdateFilter only when game focus changes, not on every 250 ms tick.
        focusWatch.Tick += (s, e) => { bool focused = running && Game.Focused(gamePids); if (focused != gameFocused) { gameFocused = focused; UpdateFilter(); } };
        // Applies the loaded toggles once and saves the prefs.
        Sync();
        if (gameExe == null) ShowExtras("ROB RUN's install folder wasn't found, so the GPU switch is off.");
        watch.Start(); focusWatch.Start();
    }

    /// <summary>
    /// Picks the monitor to change. An explicit choice is used if connected, else the primary; with
    /// Follow it takes the game's current monitor, then the last known one, then the primary.
    /// </summary>
    string TargetDevice() {
        // Checked against Res.Monitors on every call, so an unplugged monitor drops out at once.
        Func<string, bool> online = d => d != null && Res.Monitors().Any(m => m.DeviceName == d);
        if (monitorChoice != Follow) return online(monitorChoice) ? monitorChoice : Screen.PrimaryScreen.DeviceName;
        if (online(gameMonitor)) return gameMonitor;
        return online(lastGameMonitor) ? lastGameMonitor : Screen.PrimaryScreen.DeviceName;
    }

    /// <summary>
    /// Called from each Tick. It updates the monitor caption, resets an unknown saved choice to
    /// Follow, and refills the size list when the target device changes.
    /// </summary>
    void ShowMonitor() {
        var mons = Res.Monitors();
        int index = mons.FindIndex(m => m.DeviceName == monitorChoice);
        if (index < 0) monitorChoice = Follow;
        // Numbers monitors from 1 in Res.Monitors order, as FillMonitors does.
        monitorPick.Caption = monitorChoice == Follow ? "Game's monitor" : "Monitor " + (index + 1);
        monitorPick.Invalidate();
        string device = TargetDevice();
        // Skips the refill when the target is unchanged, and while the size dropdown is open so
        // its list doesn't change under the user.
        if (device == shownMonitor || res.IsOpen) return;
        shownMonitor = device;
        sizes = Res.Sizes(device);
        res.Items.Clear(); res.Notes.Clear();
        foreach (var s in sizes) {
            res.Items.Add(s.Item1 + " x " + s.Item2);
            res.Notes.Add(Res.Aspect(s.Item1, s.Item2) + Dot + s.Item3 + " Hz");
        }
        var cur = Res.Current(device);
        // Preselects the device's current mode; SelectSize falls back to index 0 if that mode
        // isn't listed.
        SelectSize(cur.dmPelsWidth, cur.dmPelsHeight);
    }

    void SelectSize(int w, int h) {
        // FindIndex gives -1 for an unlisted size, which Math.Max turns into 0.
        int index = sizes.FindIndex(m => m.Item1 == w && m.Item2 == h);
        res.Select(Math.Max(0, index), false);
        res.Invalidate();
    }

    /// <summary>
    /// Rebuilt each time the dropdown opens, so monitors, their current modes and the note on which
    /// monitor the game uses are current.
    /// </summary>
    void FillMonitors() {
        var mons = Res.Monitors();
        int now = mons.FindIndex(m => m.DeviceName == TargetDevice());
        monitorPick.Items.Clear(); monitorPick.Notes.Clear();
        monitorPick.Items.Add("Game's monitor"); monitorPick.Notes.Add(now >= 0 ? "now Monitor " + (now + 1) : "");
        for (int i = 0; i < mons.Count; i++) {
            var d = Res.Current(mons[i].DeviceName);
            monitorPick.Items.Add("Monitor " + (i + 1));
            monitorPick.Notes.Add(d.dmPelsWidth + " x " + d.dmPelsHeight + (mons[i].Primary ? Dot + "main" : ""));
        }
        // A choice not in the list gives FindIndex -1, then + 1 selects item 0, "Game's monitor".
        monitorPick.Select(monitorChoice == Follow ? 0 : mons.FindIndex(m => m.DeviceName == monitorChoice) + 1, false);
    }

    void SetMonitor(string choice) {
        monitorChoice = choice;
        ShowMonitor();
        SavePrefs();
    }

    /// <summary>
    /// Only devices this app changed are set back.
    /// </summary>
    void NativeAll() {
        foreach (string device in changed) Res.Native(device);
        changed.Clear();
    }

    /// <summary>
    /// The filter shows only when it isn't turned off and either the game or this window has focus.
    /// </summary>
    bool ColorShows() { return !colorOff && (gameFocused || appActive); }

    /// <summary>
    /// Returns null when the key is missing, the count differs or any part isn't an
    /// invariant-culture integer: "0,100,100,0" with count 5 gives null, and with count 4 gives an
    /// array.
    /// </summary>
    static int[] Ints(Dictionary<string, string> p, string key, int count) {
        var parts = p.ContainsKey(key) ? p[key].Split(',') : new string[0];
        var values = new int[count];
        if (parts.Length != count) return null;
        for (int i = 0; i < count; i++) if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])) return null;
        return values;
    }

    void SelectProfile(int i) {
        // p is read once. The slider handler replaces profiles[profile] with a new array on each
        // change, so the stored values stay intact while the five sliders are set.
        var p = profiles[i];
        // Pulses only when switching to another profile or turning color back on.
        if (profile != i || colorOff) Pulse(ColorPulse, Theme.Accent);
        profile = i;
        bright.Value = p[0]; contrast.Value = p[1]; sat.Value = p[2]; vib.Value = p[3]; shadow.Value = p[4];
        chips.Select(i, false);
        colorOff = false;
        UpdateFilter();
        ShowColorHint();
    }

    /// <summary>
    /// The next-profile hotkey wraps: from 2 it goes to 0.
    /// </summary>
    void OnHotkey(int id) {
        if (id == HotkeyColor) { colorOff = !colorOff; UpdateFilter(); ShowColorHint(); }
        else if (id == HotkeyNext) SelectProfile((profile + 1) % profiles.Length);
    }

    void ShowColorHint() {
        // Priority is hotkey problem, color off, gamma refused, game running, then idle; only the
        // running and idle texts are muted.
        colorHint.ForeColor = hotkeyProblem == null && !colorOff && !gammaRefused ? Theme.Muted : Theme.Amber;
        colorHint.Text = hotkeyProblem ?? (colorOff ? "Screen color is off. {Ctrl}{Shift}{F1} turns it back on."
            : gammaRefused ? "Windows didn't accept the shadow boost on a monitor."
            : running ? "{Ctrl}{Shift}{F1} on/off   {Ctrl}{Shift}{F2} next profile"
            : "Shows in ROB RUN, and here while you adjust it.");
    }

    /// <summary>
    /// The first time visibility is set, background setup runs. When started hidden, that first
    /// show is turned into a hide, so the app lives only in the tray.
    /// </summary>
    protected override void SetVisibleCore(bool value) {
        if (!started) {
            started = true;
            StartBackground();
            if (startHidden) value = false;
        }
        base.SetVisibleCore(value);
    }

    void StartBackground() {
        int mods = MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT;
        // The & operator, not &&, makes both registrations run even when the first fails.
        // Registering on this window's Handle routes WM_HOTKEY to WndProc.
        if (!(RegisterHotKey(Handle, HotkeyColor, mods, 0x70) & RegisterHotKey(Handle, HotkeyNext, mods, 0x71)))
            hotkeyProblem = "Another app already uses Ctrl+Shift+F1 or F2, so a hotkey is off.";
        ShowColorHint();
        // Passing false rewrites the startup entry for the current setting without showing a
        // status message.
        if (startup.Checked) SetStartup(false);
        var colorItem = new ToolStripMenuItem("Screen color on");
        colorItem.Click += delegate { OnHotkey(HotkeyColor); };
        var menu = DarkMenuColors.Menu();
        menu.Items.Add("Open ROB RUN TWEAKER", null, delegate { ShowFromTray(); });
        menu.Items.Add(colorItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, delegate { Close(); });
        // Syncs the menu item with colorOff and filter availability each time the menu opens.
        menu.Opening += (s, e) => { colorItem.Checked = !colorOff; colorItem.Enabled = filterOk; };
        // The tray icon only exists from here on; OnResize checks for null before hiding to it.
        tray = new NotifyIcon { Icon = new Icon(Icon, SystemInformation.SmallIconSize), Text = "ROB RUN TWEAKER", ContextMenuStrip = menu, Visible = true };
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };
    }

    void ShowFromTray() {
        // Opacity drops to 0 only when hidden, so an already visible window doesn't blink before
        // the fade.
        if (!Visible && Anim.On) Opacity = 0;
        Show(); WindowState = FormWindowState.Normal; Activate();
        if (Anim.On) Anim.Run(fadeIn);
    }

    protected override void OnLoad(EventArgs e) {
        // Starts transparent so OnShown can fade the window in.
        if (Anim.On) Opacity = 0;
        base.OnLoad(e);
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        if (Anim.On) Anim.Run(fadeIn);
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        // Minimizing hides the window once the tray icon exists, so it leaves the taskbar but
        // keeps running.
        if (WindowState == FormWindowState.Minimized && tray != null) {
            Hide();
            if (!trayTipShown) {
                trayTipShown = true;
                // Saved right away, so the balloon isn't shown again on a later run.
                SavePrefs();
                tray.ShowBalloonTip(4000, "ROB RUN TWEAKER", "Still running here, so your switches keep working. Click the icon to open it.", ToolTipIcon.None);
            }
        }
    }

    protected override void WndProc(ref Message m) {
        if (m.Msg == WM_HOTKEY) OnHotkey(m.WParam.ToInt32());
        else if (m.Msg == Program.ShowMessage && m.Msg != 0) ShowFromTray();
        base.WndProc(ref m);
    }

    /// <summary>
    /// clicked is false for the silent rewrite at startup, which skips the status text.
    /// </summary>
    void SetStartup(bool clicked) {
        try {
            Tweaks.SetStartWithWindows(startup.Checked);
            if (!clicked) return;
            ShowExtras(null);
            extraStatus.Text = startup.Checked ? "This app will start hidden in the tray when you sign in."
                : "This app won't start with Windows anymore.";
        } catch (Exception ex) {
            // Only access and I/O failures are handled; any other exception is rethrown.
            if (!(ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is System.IO.IOException)) throw;
            // Flips the toggle back so it shows the setting that is really in place.
            startup.Checked = !startup.Checked;
            ShowExtras("Couldn't change Start with Windows: " + ex.Message);
        }
    }

    /// <summary>
    /// Each poll does four things in order: write a queued preset once the game is gone, note the
    /// start time, track the game's monitor, and run Sync on a change.
    /// </summary>
    void Tick() {
        gamePids = Game.Pids();
        bool now = gamePids.Length > 0;
        // WriteQueued checks Game.Running again itself before writing.
        if (queued != null && !now) WriteQueued();
        if (now && !running) runningSince = DateTime.Now;
        var window = now ? Game.Window(gamePids) : IntPtr.Zero;
        gameMonitor = window != IntPtr.Zero ? Screen.FromHandle(window).DeviceName : null;
        // Saved only when it changes, not every two seconds.
        if (gameMonitor != null && gameMonitor != lastGameMonitor) { lastGameMonitor = gameMonitor; SavePrefs(); }
        ShowMonitor();
        // With the state unchanged, it keeps calling Sync while an auto resolution is still
        // pending, because Sync may have waited for the game window.
        if (now != running) { running = now; Sync(); }
        else if (running && autoProfile.Checked && gameRes != null && !profileRes) Sync();
    }

    void Sync() {
        string powerProblem = null;
        // Each tweak is set from running and its toggle, so the same call both applies and undoes
        // it.
        if (running && noAccel.Checked) Tweaks.MouseOff();
        else Tweaks.MouseRestore(Tweaks.SavedMouse);
        if (running && power.Checked) powerProblem = Tweaks.PowerBoost();
        else Tweaks.PowerRestore(Tweaks.SavedPower);
        bool target = running && autoProfile.Checked && gameRes != null;
        // With Follow and no game window yet, it waits: 4 s after start this is false; after 10 s
        // it applies to TargetDevice's fallback.
        bool windowKnown = monitorChoice != Follow || gameMonitor != null || (DateTime.Now - runningSince).TotalSeconds > 10;
        if (target && !profileRes && windowKnown) { profileRes = true; ApplyGameRes(); }
        else if (!target && profileRes) { profileRes = false; NativeAll(); }
        // After the game exits, sizes set by Apply go back too, not just the auto resolution.
        if (!running && changed.Count > 0) NativeAll();
        if (!running) gameFocused = false;
        launch.Enabled = !running;
        launch.Live = running; launch.Text = running ? "Running" : "Launch";
        launch.Icon = running ? Icons.Dot : Icons.Play;
        // Power shows as live only when Tweaks.SavedPower holds a plan to return to.
        autoProfile.Live = running && autoProfile.Checked; noAccel.Live = running && noAccel.Checked; power.Live = running && power.Checked && Tweaks.SavedPower != null;
        ShowColorHint();
        UpdateFilter();
        SavePrefs();
        ShowExtras(powerProblem);
    }

    /// <summary>
    /// Applies the kept size, stretch and refresh rate to the target device. It skips a device
    /// already at that width, height and the rate Res.Make settled on.
    /// </summary>
    void ApplyGameRes() {
        int w, h, hz;
        if (!Res.Parse(gameRes, out w, out h, out hz)) return;
        string device = TargetDevice();
        var cur = Res.Current(device);
        var want = Res.Make(device, w, h, hz, gameStretch);
        if (cur.dmPelsWidth == w && cur.dmPelsHeight == h && cur.dmDisplayFrequency == want.dmDisplayFrequency) return;
        // The second call runs only if the first returns 0, and the device is recorded only when
        // both return 0, so NativeAll can undo it.
        if (Res.Change(device, want, true) == 0 && Res.Change(device, want, false) == 0) changed.Add(device);
    }

    /// <summary>
    /// A problem shows in amber; otherwise it lists the active switches or a hint for when nothing
    /// is on.
    /// </summary>
    void ShowExtras(string problem) {
        var on = new List<string>();
        if (autoProfile.Checked) on.Add("auto resolution");
        if (noAccel.Checked) on.Add("mouse fixes");
        if (power.Checked) on.Add("max power");
        extraStatus.ForeColor = problem == null ? Theme.Muted : Theme.Amber;
        extraStatus.Text = problem ?? (on.Count == 0 ? "Pick what should switch on while you play."
            : running ? "On now: " + string.Join(", ", on.ToArray()) + "."
            : "Switches on when ROB RUN starts. Keep this app open.");
    }

    /// <summary>
    /// Same pattern as SetStartup: on an access or I/O failure the toggle flips back and the error
    /// shows.
    /// </summary>
    void SetGpu() {
        try {
            Tweaks.SetGpuHigh(gameExe, gpu.Checked);
            ShowExtras(null);
            extraStatus.Text = gpu.Checked ? "ROB RUN will run on your fastest GPU from its next start." : "ROB RUN's GPU choice is back to the Windows default.";
        } catch (Exception ex) {
            if (!(ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is System.IO.IOException)) throw;
            gpu.Checked = !gpu.Checked;
            ShowExtras("Couldn't change the GPU setting: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the whole dictionary on each save. Keys for null values are left out, so the next
    /// load restores nothing for them.
    /// </summary>
    void SavePrefs() {
        var p = new Dictionary<string, string>();
        // Profiles are stored comma-separated in invariant culture, the form Ints parses back.
        for (int i = 0; i < profiles.Length; i++) p["profile" + i] = string.Join(",", profiles[i].Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray());
        Action<string, int> put = (k, v) => p[k] = v.ToString(CultureInfo.InvariantCulture);
        put("activeProfile", profile);
        put("autoProfile", autoProfile.Checked ? 1 : 0);
        put("noAccel", noAccel.Checked ? 1 : 0);
        put("power", power.Checked ? 1 : 0);
        put("trayTip", trayTipShown ? 1 : 0);
        p["monitor"] = monitorChoice;
        if (lastGameMonitor != null) p["lastGameMonitor"] = lastGameMonitor;
        if (gameRes != null) { p["gameRes"] = gameRes; put("gameStretch", gameStretch ? 1 : 0); }
        // These restore keys exist only while a tweak holds an original value; the constructor
        // uses them to put it back.
        if (Tweaks.SavedMouse != null) p["mouseRestore"] = string.Join(",", Tweaks.SavedMouse);
        if (Tweaks.SavedPower != null) p["powerRestore"] = Tweaks.SavedPower.ToString();
        if (Gamma.Active) put("gammaRestore", 1);
        Prefs.Save(p);
    }

    void PickPreset(FlatButton b) {
        if (b == potato) Pick(potato, () => Game.Apply(Game.Potato), "Ultra potato saved. Start ROB RUN to see it.", "Ultra potato applies when ROB RUN closes. Keep this open.");
        else Pick(pvp, () => Game.Apply(Game.Competitive), "Competitive PvP saved. Start ROB RUN to see it.", "Competitive PvP applies when ROB RUN closes. Keep this open.");
    }

    ShareCode MyShareCode() {
        int width = 0, height = 0, freq;
        // Width and height stay 0 when no resolution is kept or it can't be parsed.
        if (gameRes == null || !Res.Parse(gameRes, out width, out height, out freq)) width = height = 0;
        // The color array is cloned so later slider changes don't alter the code.
        return new ShareCode { Color = (int[])profiles[profile].Clone(), Width = width, Height = height, Stretch = gameStretch, Preset = Game.Active() };
    }

    /// <summary>
    /// Puts a shared code in place and returns the message ShareForm shows, built from each part
    /// that applied.
    /// </summary>
    string UseShare(ShareCode c) {
        profiles[2] = (int[])c.Color.Clone();
        SelectProfile(2);
        // Pulses explicitly, since SelectProfile skips the pulse when Custom is already active and
        // on.
        Pulse(ColorPulse, Theme.Accent);
        SavePrefs();
        string result = "Their color is now your Custom profile.";
        // The size is only selected, not applied, and only when this monitor offers it.
        if (c.Width > 0 && sizes.Any(m => m.Item1 == c.Width && m.Item2 == c.Height)) {
            SelectSize(c.Width, c.Height);
            stretch.Checked = c.Stretch;
            result = result + " " + c.Width + " x " + c.Height + " is picked: click Apply" + (running ? "" : " while ROB RUN runs") + " to try it.";
        }
        else if (c.Width > 0) result = result + " Your monitor has no " + c.Width + " x " + c.Height + ".";
        var preset = c.Preset == "potato" ? potato : c.Preset == "pvp" ? pvp : null;
        // Skips the preset when it is already queued or active, or when there is no settings file;
        // gameStatus.Text then holds the text PickPreset just set.
        if (preset != null && hasSettings && queued != preset && Game.Active() != c.Preset) {
            PickPreset(preset);
            result = result + " " + gameStatus.Text;
        }
        return result;
    }

    /// <summary>
    /// Three cases: clicking the queued button cancels it; with the game closed the write runs now;
    /// otherwise this write replaces any earlier queued one.
    /// </summary>
    void Pick(FlatButton button, Func<string> write, string okText, string waitText) {
        if (queued == button) { Unqueue(); ShowGame(null, "Canceled. Nothing was changed."); }
        else if (!Game.Running()) {
            Unqueue();
            string error = write();
            ShowGame(error, okText);
            if (error == null) Pulse(GamePulse, Theme.Green);
        } else {
            queued = button; queuedWrite = write; queuedOk = okText; tries = 0;
            ShowGame(null, waitText);
        }
    }

    void WriteQueued() {
        if (Game.Running()) return;
        var error = queuedWrite();
        // Retries on a "Couldn't save" error: tries becomes 1 through 9 and returns, so the tenth
        // attempt, about 20 s of ticks later, shows the error.
        if (error != null && error.StartsWith("Couldn't save") && ++tries < 10) return;
        Unqueue();
        ShowGame(error, queuedOk);
        if (error == null) Pulse(GamePulse, Theme.Green);
    }

    void Unqueue() { queued = null; queuedWrite = null; }

    void ShowGame(string error, string okText) {
        gameStatus.ForeColor = error == null ? Theme.Muted : Theme.Amber;
        gameStatus.Text = error ?? okText;
        // Highlights the queued button, or with nothing queued, the preset that Game.Active
        // reports.
        var active = queued != null ? null : Game.Active();
        potato.Primary = queued == potato || active == "potato";
        pvp.Primary = queued == pvp || active == "pvp";
        mine.Primary = queued == mine;
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Theme.DarkTitle(Handle);
    }

    protected override void OnHandleDestroyed(EventArgs e) {
        // Skipped when WinForms recreates the handle. A real teardown sets gamma and the filter to
        // the neutral values UpdateFilter uses when color is off.
        if (!RecreatingHandle) { Gamma.Set(0); if (filterOk) Filter.Set(0, 1, 1); }
        base.OnHandleDestroyed(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        Theme.Header(g, "Resolution, screen color and graphics presets", "TWEAKER");
        DrawCard(g, ResCard, "Resolution", Icons.Monitor);
        DrawCard(g, GameCard, "ROB RUN graphics", Icons.Gamepad);
        DrawCard(g, ColorCard, "Screen color", Icons.Drop);
        DrawCard(g, ExtraCard, "While playing", Icons.Bolt);
        for (int i = 0; i < Cards.Length; i++) if (pulse[i] > 0)
            Theme.Ring(g, RectangleF.Inflate(Cards[i], 1.5f, 1.5f), 17.5f, Color.FromArgb((int)(210 * pulse[i] * pulse[i]), pulseColor[i]), 2);
        Theme.Fill(g, Field, 10, Theme.Field);
        TextRenderer.DrawText(g, filterOk ? "Closing this app undoes it all, except presets and the GPU switch." : "The Windows color filter isn't available on this PC.",
            Theme.Small, new Rectangle(16, 882, 388, 20), Theme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    public static void DrawCard(Graphics g, Rectangle r, string title, Action<Graphics, RectangleF, Color> icon = null) {
        Theme.Fill(g, r, 16, Theme.Card);
        using (var path = Theme.Round(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 15.5f))
        using (var brush = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Theme.Edge, Theme.Border, 90) { WrapMode = WrapMode.TileFlipXY })
        using (var pen = new Pen(brush)) g.DrawPath(pen, path);
        int left = r.X + 18;
        if (icon != null) {
            var disc = new RectangleF(r.X + 16, r.Y + 9, 26, 26);
            Theme.Fill(g, disc, 8, Theme.Field);
            icon(g, RectangleF.Inflate(disc, -6, -6), Theme.Text);
            // With an icon, the title starts 50 px in, the offset the constructor uses to place
            // the help button.
            left = r.X + 50;
        }
        TextRenderer.DrawText(g, title, Theme.Head, new Point(left, r.Y + 13), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }

    void Pulse(int card, Color c) {
        // Invalidate needs a handle; with animations off no pulse is started at all.
        if (!IsHandleCreated || !Anim.On) return;
        pulse[card] = 1; pulseColor[card] = c;
        // Inflated by 4 to cover the ring drawn 1.5 px outside the card.
        Invalidate(Rectangle.Inflate(Cards[card], 4, 4), false);
        Anim.Run(pulseStep);
    }

    bool PulseStep() {
        if (IsDisposed) return false;
        // This local shadows the field and only reports whether any card is still fading.
        bool running = false;
        for (int i = 0; i < pulse.Length; i++) if (pulse[i] > 0) {
            // Falls by 0.035 per step, so a full pulse needs 29 steps to reach 0.
            pulse[i] = Math.Max(0, pulse[i] - 0.035f);
            Invalidate(Rectangle.Inflate(Cards[i], 4, 4), false);
            running = true;
        }
        return running;
    }

    void UpdateFilter() {
        if (!filterOk) return;
        bool active = ColorShows();
        bool had = Gamma.Active;
        // Brightness 50 gives 0.25; saturation 150 with vibrance 40 gives 1.5 × 1.4 = 2.1;
        // contrast 120 gives 1.2.
        if (active) Filter.Set(bright.Value / 200f, sat.Value / 100f * (1 + vib.Value / 100f), contrast.Value / 100f);
        else Filter.Set(0, 1, 1);
        bool accepted = Gamma.Set(active ? shadow.Value / 100f : 0);
        // Saves whenever the gamma state flips, so gammaRestore tracks whether a curve is in
        // effect.
        if (had != Gamma.Active) SavePrefs();
        // Equal values mean the state changed, for example accepted true while marked refused, so
        // the flag and hint update only then.
        if (accepted == gammaRefused) { gammaRefused = !accepted; ShowColorHint(); }
    }

    void ApplyResolution(object sender, EventArgs e) {
        int i = res.SelectedIndex;
        if (i < 0 || i >= sizes.Count) return;
        // Resolutions only apply while the game runs, so otherwise a tip explains that next to the
        // button.
        if (!running) {
            var near = (Control)sender;
            pendingTip = "Start ROB RUN first. A resolution only applies while the game is running, and goes back when it closes.";
            tips.Show(pendingTip, near, 0, near.Height + 6, 4500);
            return;
        }
        string device = TargetDevice();
        var old = Res.Current(device);
        // Refresh 0 is passed to Res.Make, and the chosen rate comes back in
        // want.dmDisplayFrequency.
        var want = Res.Make(device, sizes[i].Item1, sizes[i].Item2, 0, stretch.Checked);
        int r = Res.Change(device, want, true);
        if (r == 0) r = Res.Change(device, want, false);
        if (r != 0) { MessageBox.Show(this, Res.Error(r, stretch.Checked), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        changed.Add(device);
        // Reverting restores the old mode, but the device stays in changed, so NativeAll still
        // resets it later.
        if (!AskKeep()) { Res.Change(device, old, false); return; }
        // Records the mode Res.Make actually built, e.g. "1280x800@60", for auto resolution and
        // sharing.
        gameRes = want.dmPelsWidth + "x" + want.dmPelsHeight + "@" + want.dmDisplayFrequency;
        gameStretch = stretch.Checked;
        Pulse(ResPulse, Theme.Green);
        SavePrefs();
    }

    /// <summary>
    /// Modal 15 s countdown: Keep returns true; Revert, Escape or the timer reaching 0 return
    /// false. The dialog and timer are disposed on return.
    /// </summary>
    bool AskKeep() {
        var f = new Form {
            Text = Text, Icon = Icon, Font = Font, BackColor = Theme.Bg, ForeColor = Theme.Text,
            KeyPreview = true, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(340, 120), TopMost = true, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        };
        int left = 15;
        var label = new Label { Left = 20, Top = 18, Width = 300, Height = 40, Text = "Keep this resolution?\nReverting in 15 s." };
        var keep = new FlatButton("Keep", true) { BackColor = Theme.Bg };
        var revert = new FlatButton("Revert", false) { BackColor = Theme.Bg, Location = new Point(122, 68) };
        keep.Location = new Point(226, 68);
        revert.Click += (s, e) => f.DialogResult = DialogResult.No;
        keep.Click += (s, e) => f.DialogResult = DialogResult.Yes;
        f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.DialogResult = DialogResult.No; };
        f.HandleCreated += (s, e) => Theme.DarkTitle(f.Handle);
        f.Shown += (s, e) => keep.Focus();
        f.Controls.AddRange(new Control[] { label, revert, keep });
        using (f) using (var timer = new Timer { Interval = 1000 }) {
            timer.Tick += (s, e) => { if (--left <= 0) f.DialogResult = DialogResult.No; else label.Text = "Keep this resolution?\nReverting in " + left + " s."; };
            timer.Start();
            return f.ShowDialog(this) == DialogResult.Yes;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Only a user close is asked about; closes for other reasons go ahead and drop the queued
        // preset.
        if (queued != null && e.CloseReason == CloseReason.UserClosing && MessageBox.Show(this, "A graphics preset is still waiting for ROB RUN to close. If you close this app, it won't be applied.\n\nClose anyway?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
            e.Cancel = true;
            return;
        }
        // Timers stop first so a Tick can't reapply tweaks during teardown.
        watch.Stop(); focusWatch.Stop();
        Tweaks.MouseRestore(Tweaks.SavedMouse);
        Tweaks.PowerRestore(Tweaks.SavedPower);
        NativeAll();
        if (filterOk) Filter.Off();
        Gamma.Set(0);
        SavePrefs();
        // Hides and disposes the tray icon so it doesn't stay in the notification area after exit.
        if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
        base.OnFormClosing(e);
    }
}
