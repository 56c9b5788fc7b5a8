/*
 * Exercises the main window end to end through WindowTest. Open builds the window, and Open(true)
 * builds it as the tray start does. Where a test needs the app counted as in front, it raises
 * OnActivated itself. Results are read back from the screen colour matrix (Helpers.Effect), the
 * gamma ramp (Helpers.Ramp), the registry and Prefs. The classes cover the resolution and monitor
 * pickers, colour sliders and profiles, hotkeys and the tray, the startup entry, share codes,
 * values kept between runs, and what closing undoes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MainFormTests : WindowTest
{
    [Fact]
    public void OpensWithTheDriversSizesAndKeepsTheMonitorChoice()
    {
        Open();
        var res = Get<Picker>(Main, "res");
        var now = Res.Current(null);
        // Items must list the driver's sizes in the order Res.Sizes returns them, each written as
        // "W x H". The shown entry must be the current mode.
        Assert.Equal(Res.Sizes(null).Select(s => s.Item1 + " x " + s.Item2), res.Items);
        Assert.Equal(now.dmPelsWidth + " x " + now.dmPelsHeight, res.Shown);
        // Notes is indexed like Items, so the note for 1280 x 1024 carries its 5:4 ratio
        // (1280/1024 reduced) and its refresh rate.
        Assert.Equal("5:4 · 144 Hz", res.Notes[res.Items.IndexOf("1280 x 1024")]);
        var monitors = Get<Picker>(Main, "monitorPick");
        Assert.Equal("Game's monitor", monitors.Shown);
        // Items is read while the list is open, and the list is closed again before index 1 is
        // chosen.
        monitors.Open();
        Assert.Equal(new[] { "Game's monitor", "Monitor 1" }, monitors.Items);
        monitors.Close();
        monitors.SelectedIndex = 1;
        Assert.Equal("Monitor 1", monitors.Shown);
        // Choosing "Monitor 1" saves the primary screen's device name under "monitor", not the
        // label that is shown.
        Assert.Equal(Screen.PrimaryScreen.DeviceName, Prefs.Load()["monitor"]);
    }

    [Fact]
    public void ATrayStartOpensHiddenWithOnlyItsTrayIcon()
    {
        Open(true);
        Assert.False(Main.Visible);
        var tray = Get<NotifyIcon>(Main, "tray");
        Assert.True(tray.Visible);
        // The first tray menu item brings the window back, and Until polls until it is visible.
        tray.ContextMenuStrip.Items[0].PerformClick();
        Assert.True(Helpers.Until(() => Main.Visible));
    }
}

public class ScreenColorTests : WindowTest
{
    /// <summary>
    /// Looks up a private Slider field of the main window by its field name.
    /// </summary>
    Slider Slider(string name) { return Get<Slider>(Main, name); }

    [Fact]
    public void SlidersSetTheColorWhileTheAppIsInFrontAndEachProfileKeepsItsOwn()
    {
        Open();
        // Sliders change the screen only while the app counts as in front, so the test raises
        // OnActivated first.
        Call(Main, "OnActivated", EventArgs.Empty);
        Slider("bright").Value = 20;
        Slider("sat").Value = 150;
        // Brightness 20 becomes 0.1 (value / 200) and saturation 150 becomes 1.5 (value / 100).
        // Vibrance at 0 leaves the third argument at 1.
        Assert.Equal(Filter.Matrix(0.1f, 1.5f, 1), Helpers.Effect());
        Slider("shadow").Value = 60;
        // Shadow 60 reaches Gamma.Curve as 0.6. Ramp entry 30 is that curve at 30/255, scaled to
        // 0..65535 and rounded.
        Assert.Equal((ushort)Math.Round(Gamma.Curve(30 / 255f, 0.6f) * 65535), Helpers.Ramp()[30]);

        var chips = Get<Segmented>(Main, "chips");
        // Chip 1 loads profile 1, whose brightness starts at 0, so the sliders now show that
        // profile and not profile 0's values.
        chips.Select(1, true);
        Assert.Equal(0, Slider("bright").Value);
        Slider("contrast").Value = 80;
        chips.Select(0, true);
        // Slider values are listed in profile order: bright, contrast, sat, vib, shadow. Contrast
        // 80, set on profile 1, must not show up in profile 0.
        Assert.Equal(new[] { 20, 100, 150, 0, 60 }, new[] { "bright", "contrast", "sat", "vib", "shadow" }.Select(s => Slider(s).Value));
        // Reset puts this profile's sliders back, and the colour with them.
        Click(Main.Controls.OfType<FlatButton>().Single(b => b.AccessibleName == "Reset sliders"));
        // A neutral matrix (0, 1, 1) and ramp entry 0 equal to 0 show that both the colour effect
        // and the shadow ramp were reset.
        Assert.Equal(Filter.Matrix(0, 1, 1), Helpers.Effect());
        Assert.Equal(0, Helpers.Ramp()[0]);
    }

    // The keys are pressed through the X server, as on a keyboard.
    [Fact]
    public void HotkeysAndTheTrayTurnTheColorOffAndOnAndPickTheNextProfile()
    {
        Open();
        Call(Main, "OnActivated", EventArgs.Empty);
        Slider("bright").Value = -20;
        // The matrix expected while colour is on, kept to compare with after the hotkey turns it
        // back on.
        var on = Filter.Matrix(-0.1f, 1, 1);
        // Ctrl+Shift+F1 toggles the colour. The first press gives the neutral matrix, and the
        // second brings brightness -20 back as -0.1.
        Helpers.Press("Control_L", "Shift_L", "F1");
        Assert.Equal(Filter.Matrix(0, 1, 1), Helpers.Effect());
        Helpers.Press("Control_L", "Shift_L", "F1");
        Assert.Equal(on, Helpers.Effect());
        // The tray item is found by its text. Two clicks turn the colour off and then on again, so
        // it is on for the part below.
        var tray = Get<NotifyIcon>(Main, "tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Screen color on");
        tray.PerformClick();
        Assert.Equal(Filter.Matrix(0, 1, 1), Helpers.Effect());
        tray.PerformClick();
        // With neither this app nor the game in front, the colour is off, and the keys still work.
        using (var other = new Form { Text = "another program" })
        {
            other.Show();
            other.Activate();
            // appActive is a private flag that drops once another window takes focus, and Until
            // waits for that focus change.
            Assert.True(Helpers.Until(() => !Get<bool>(Main, "appActive")));
            Assert.Equal(Filter.Matrix(0, 1, 1), Helpers.Effect());
            Helpers.Press("Control_L", "Shift_L", "F2");
            // Ctrl+Shift+F2 moves from profile 0 to profile 1 while another program is in front.
            Assert.Equal(1, Get<Segmented>(Main, "chips").SelectedIndex);
        }
    }
}

public class WindowJobsTests : WindowTest
{
    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunEntry()
    {
        Open();
        var startup = Get<Toggle>(Main, "startup");
        // The first click writes the Run entry: the quoted executable path followed by --tray. The
        // second click removes it, as StartsWithWindows confirms.
        Click(startup);
        using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", run.GetValue("ROB RUN TWEAKER"));
        Click(startup);
        Assert.False(Tweaks.StartsWithWindows());
    }

    [Fact]
    public void ShareCarriesYourSettingsAndUsesAFriendsCode()
    {
        // The saved prefs make profile 1 active with colour 5,90,110,10,20 and a game resolution
        // of 1024x768@60. The settings.json gives the game graphics values for the code to carry.
        Prefs.Save(new Dictionary<string, string> { { "gameRes", "1024x768@60" }, { "activeProfile", "1" }, { "profile1", "5,90,110,10,20" } });
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Home, "ROB RUN"));
        System.IO.File.WriteAllText(System.IO.Path.Combine(Home, "ROB RUN", "settings.json"), "{\"render_scale_setting\":1,\"lod_bias_setting\":0.5}");
        Open();
        // MyShareCode is private and is called by name. Its code must start with RRS- and parse
        // back to the saved colour and width.
        var mine = Call(Main, "MyShareCode");
        Assert.Equal("RRS-", mine.ToString().Substring(0, 4));
        var back = ShareCode.Parse(mine.ToString());
        Assert.Equal(new[] { 5, 90, 110, 10, 20 }, back.Color);
        Assert.Equal(1024, back.Width);
        // The Share button opens the box as a modal dialog; it is worked while it is up.
        var said = new List<string>();
        // Starts true, so the later Assert.False proves the handler really read use.Enabled.
        bool useTakesAnything = true;
        // Helpers.Answer works the ShareForm when it opens as a modal dialog. The handler runs
        // while Click(share) is still waiting, and said collects the status text after each step.
        using (Helpers.Answer(f => f is ShareForm, f =>
        {
            var friend = Get<TextBox>(f, "friend");
            var use = Get<FlatButton>(f, "use");
            var status = Get<StatusText>(f, "status");
            friend.Text = "hello";
            useTakesAnything = use.Enabled;
            said.Add(status.Text);
            // A code with colour, 800 x 600 and the "pvp" preset must be summed up with all three,
            // the preset shown as Competitive PvP.
            friend.Text = new ShareCode { Color = new[] { -10, 120, 80, 0, 40 }, Width = 800, Height = 600, Preset = "pvp" }.ToString();
            said.Add(status.Text);
            Click(use);
            said.Add(status.Text);
            // 1000 x 700 is not among the driver's sizes, so using this code ends in the message
            // checked at said[3].
            friend.Text = new ShareCode { Width = 1000, Height = 700 }.ToString();
            Click(use);
            said.Add(status.Text);
            Click(Get<FlatButton>(f, "copy"));
            f.Close();
        }))
            Click(Get<FlatButton>(Main, "share"));
        Assert.False(useTakesAnything);
        Assert.Equal("That isn't a settings code. They start with RRS-.", said[0]);
        Assert.Equal("This code has: screen color, 800 x 600, Competitive PvP graphics.", said[1]);
        Assert.StartsWith("Their color is now your Custom profile. 800 x 600 is picked", said[2]);
        Assert.EndsWith("Competitive PvP saved. Start ROB RUN to see it.", said[2]);
        // Using the friend's colour selects chip 2, the Custom profile named in said[2]. The
        // picker shows 800 x 600 and the game's settings hold the pvp preset.
        Assert.Equal(2, Get<Segmented>(Main, "chips").SelectedIndex);
        Assert.Equal("800 x 600", Get<Picker>(Main, "res").Shown);
        Assert.Equal("pvp", Game.Active());
        Assert.EndsWith("Your monitor has no 1000 x 700.", said[3]);
        // The copy button put this user's own code, not the friend's, on the clipboard.
        Assert.Equal(mine.ToString(), Clipboard.GetText());
    }
}

public class BetweenRunsTests : WindowTest
{
    [Fact]
    public void SettingsComeBackInANewWindowAndOlderFormsAreRead()
    {
        // These are older saved forms: profile 0 comes as four separate keys, and profile1 as four
        // numbers. Both are read with a fifth value, shadow 0.
        Prefs.Save(new Dictionary<string, string> { { "brightness", "-8" }, { "contrast", "120" }, { "saturation", "70" }, { "vibrance", "5" }, { "profile1", "1,90,100,3" } });
        Open();
        Assert.Equal(new[] { -8, 120, 70, 5, 0 }, Get<int[][]>(Main, "profiles")[0]);
        Assert.Equal(new[] { 1, 90, 100, 3, 0 }, Get<int[][]>(Main, "profiles")[1]);
        // Chip 2, vibrance 44, noAccel on and Monitor 1 must be saved by Close and come back in a
        // freshly opened window.
        Get<Segmented>(Main, "chips").Select(2, true);
        Get<Slider>(Main, "vib").Value = 44;
        Click(Get<Toggle>(Main, "noAccel"));
        var monitors = Get<Picker>(Main, "monitorPick");
        monitors.Open();
        monitors.SelectedIndex = 1;
        Main.Close();
        Open();
        Assert.Equal(2, Get<Segmented>(Main, "chips").SelectedIndex);
        Assert.Equal(44, Get<Slider>(Main, "vib").Value);
        Assert.True(Get<Toggle>(Main, "noAccel").Checked);
        Assert.Equal("Monitor 1", Get<Picker>(Main, "monitorPick").Shown);
    }

    [Fact]
    public void ACrashsLeftoversAreUndoneWhenTheWindowOpens()
    {
        // These calls leave the system as a crash would: mouse acceleration off, the power plan
        // changed and a gamma ramp set. Their restore values are saved in prefs first.
        Tweaks.MouseOff();
        Assert.Null(Tweaks.PowerBoost());
        Assert.True(Gamma.Set(1));
        Prefs.Save(new Dictionary<string, string> { { "mouseRestore", string.Join(",", Tweaks.SavedMouse) }, { "powerRestore", Tweaks.SavedPower.ToString() }, { "gammaRestore", "1" } });
        Open();
        Assert.True(Tweaks.MouseAccelOn());
        Assert.Equal("Balanced", Tweaks.ActivePlan());
        // Opening the window alone undoes all three. The ramp is back to identity, where entry 30
        // is 30 * 257, since 255 * 257 = 65535.
        Assert.Equal(257 * 30, Helpers.Ramp()[30]);
    }
}

public class TrayAndCloseTests : WindowTest
{
    [Fact]
    public void MinimizingHidesToTheTrayWithOneBalloonAndClosingUndoesItAll()
    {
        Open();
        // The minimize goes through the window system, so the app sees it as it would a user's
        // minimize.
        Helpers.Minimize(Helpers.WindowOf(System.Diagnostics.Process.GetCurrentProcess().Id));
        Assert.True(Helpers.Until(() => !Main.Visible));
        Assert.True(Get<bool>(Main, "trayTipShown"));
        // Saving trayTip as "1" keeps the balloon to one showing across runs, not just in this
        // window.
        Assert.Equal("1", Prefs.Load()["trayTip"]);

        Call(Main, "OnActivated", EventArgs.Empty);
        Get<Slider>(Main, "shadow").Value = 50;
        Get<Slider>(Main, "bright").Value = 10;
        Tweaks.MouseOff();
        Tweaks.PowerBoost();
        var changed = Get<HashSet<string>>(Main, "changed");
        // Switches the primary screen to 800 x 600 and adds its device to the private changed set,
        // so Close has a mode to put back.
        Res.Change(null, Res.Make(null, 800, 600, 0, false), false);
        changed.Add(Screen.PrimaryScreen.DeviceName);
        Main.Close();
        // Close puts back the mouse, the power plan, the display mode, the colour and the ramp. It
        // saves profile 0 in slider order as 10,100,100,0,50.
        Assert.True(Tweaks.MouseAccelOn());
        Assert.Equal("Balanced", Tweaks.ActivePlan());
        Assert.Equal(Res.Current(null).dmPelsWidth, Screen.PrimaryScreen.Bounds.Width);
        Assert.Equal(Filter.Matrix(0, 1, 1), Helpers.Effect());
        Assert.Equal(257 * 30, Helpers.Ramp()[30]);
        Assert.Equal("10,100,100,0,50", Prefs.Load()["profile0"]);
    }

    [Fact]
    public void ApplyWithoutTheGameOnlyShowsATip()
    {
        Open();
        var before = Res.Current(null);
        Get<Picker>(Main, "res").SelectedIndex = Get<Picker>(Main, "res").Items.IndexOf("800 x 600");
        var apply = Main.Controls.OfType<FlatButton>().Single(b => b.Text == "Apply");
        string tip = null;
        // The tip's text is taken from its Draw event, so Until waits for the tooltip to be drawn.
        Get<ToolTip>(Main, "tips").Draw += (s, e) => tip = e.ToolTipText;
        Click(apply);
        Assert.True(Helpers.Until(() => tip != null));
        Assert.StartsWith("Start ROB RUN first.", tip);
        // Without the game running, Apply only shows the tip and leaves the display mode as it
        // was.
        Assert.Equal(before.dmPelsWidth, Res.Current(null).dmPelsWidth);
    }
}
