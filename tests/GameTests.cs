using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The stand-in game, installed once in a Steam library of the tests' own, started and stopped by each test.
public abstract class GameTest : WindowTest
{
    static readonly string Library = Path.Combine(Path.GetTempPath(), "rrt-steam");
    protected static readonly string GameExe = Install();
    Process game;

    static string Install()
    {
        using (var install = Helpers.Start(Path.Combine(Helpers.Dir, "ROB RUN.exe"), "--install " + Library))
            install.WaitForExit();
        // Mono reads a registry key from disk once per process, so this process writes Steam's record too.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.SetValue("SteamPath", Path.Combine(Library, "Steam"));
        return Game.Exe();
    }

    protected void StartGame()
    {
        game = Helpers.Start(GameExe, "");
        Assert.True(Helpers.Until(() => Get<bool>(Main, "running")));
    }

    protected void QuitGame()
    {
        game.StandardInput.WriteLine("quit");
        Assert.True(game.WaitForExit(10000));
        Assert.True(Helpers.Until(() => !Get<bool>(Main, "running")));
    }

    // The game's first start writes its settings file.
    protected void RunGameOnce()
    {
        using (var once = Helpers.Start(GameExe, ""))
        {
            Assert.True(Helpers.Until(() => Helpers.WindowOf(once.Id) != IntPtr.Zero));
            once.StandardInput.WriteLine("quit");
            once.WaitForExit();
        }
    }

    public override void Dispose()
    {
        if (game != null && !game.HasExited) game.Kill();
        base.Dispose();
    }
}

public class GameTests : GameTest
{
    [DllImport("powrprof.dll")] static extern int PowerSetActiveScheme(IntPtr root, ref Guid scheme);

    [Fact]
    public void TheWindowSeesTheGameStartAndStop()
    {
        Open();
        var launch = Get<FlatButton>(Main, "launch");
        Click(launch);
        Assert.Equal("Couldn't start ROB RUN. Is Steam installed?", Get<StatusText>(Main, "gameStatus").Text);
        Click(Get<Toggle>(Main, "autoProfile"));
        StartGame();
        Assert.True(launch.Text == "Running" && !launch.Enabled && Get<Toggle>(Main, "autoProfile").Live);
        QuitGame();
        Assert.True(launch.Text == "Launch" && launch.Enabled && !Get<Toggle>(Main, "autoProfile").Live);
    }

    [Fact]
    public void MouseFixesAndMaxPowerHoldWhileTheGameRunsAndLeaveACustomPlanAlone()
    {
        Open();
        Click(Get<Toggle>(Main, "noAccel"));
        Click(Get<Toggle>(Main, "power"));
        StartGame();
        Assert.False(Tweaks.MouseAccelOn());
        Assert.Equal("High performance", Tweaks.ActivePlan());
        Assert.True(Get<Toggle>(Main, "power").Live);
        QuitGame();
        Assert.True(Tweaks.MouseAccelOn());
        Assert.Equal("Balanced", Tweaks.ActivePlan());

        var mine = new Guid("5f3c2a71-8d4e-4b9a-a61c-2e7f90b34d58");
        PowerSetActiveScheme(IntPtr.Zero, ref mine);
        StartGame();
        Assert.Equal("My gaming plan", Tweaks.ActivePlan());
        Assert.False(Get<Toggle>(Main, "power").Live);
        QuitGame();
        var balanced = new Guid("381b4222-f694-41f0-9685-ff5bb260df2e");
        PowerSetActiveScheme(IntPtr.Zero, ref balanced);
    }

    [Fact]
    public void HighPerformanceGpuSetsAndClearsWindowsChoiceForTheGame()
    {
        Open();
        var gpu = Get<Toggle>(Main, "gpu");
        Assert.True(gpu.Enabled);
        Click(gpu);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
            Assert.Equal("GpuPreference=2;", key.GetValue(GameExe));
        Click(gpu);
        Assert.False(Tweaks.GpuHigh(GameExe));
    }
}

public class GameResolutionTests : GameTest
{
    Picker Sizes { get { return Get<Picker>(Main, "res"); } }
    FlatButton Apply { get { return Main.Controls.OfType<FlatButton>().Single(b => b.Text == "Apply"); } }

    void Answer(string button)
    {
        Helpers.Answer(f => f.Controls.OfType<FlatButton>().Any(b => b.Text == "Keep"), f => Click(f.Controls.OfType<FlatButton>().Single(b => b.Text == button)));
    }

    [Fact]
    public void ApplyTestsSwitchesAndAsksKeepOrRevertAndTheGamesEndBringsTheOwnModeBack()
    {
        int own = Res.Current(null).dmPelsWidth;
        Open();
        StartGame();
        Sizes.SelectedIndex = Sizes.Items.IndexOf("1024 x 768");
        Click(Get<Toggle>(Main, "stretch"));
        Answer("Keep");
        Click(Apply);
        Assert.Equal(1024, Res.Current(null).dmPelsWidth);
        Assert.Equal(1, Res.Current(null).dmDisplayFixedOutput);
        Assert.Equal("1024x768@60", Prefs.Load()["gameRes"]);
        Assert.Equal("1", Prefs.Load()["gameStretch"]);
        Click(Main.Controls.OfType<FlatButton>().Single(b => b.Text == "Native"));
        Assert.Equal(own, Res.Current(null).dmPelsWidth);
        Answer("Keep");
        Click(Apply);

        Sizes.SelectedIndex = Sizes.Items.IndexOf("800 x 600");
        Answer("Revert");
        Click(Apply);
        Assert.Equal(1024, Res.Current(null).dmPelsWidth);
        // Nobody answers: the countdown reverts.
        Click(Apply);
        Assert.Equal(1024, Res.Current(null).dmPelsWidth);
        Assert.Equal("1024x768@60", Prefs.Load()["gameRes"]);

        // A size the driver doesn't have is refused with its message.
        Get<List<Tuple<int, int, int>>>(Main, "sizes").Add(Tuple.Create(1000, 700, 60));
        Sizes.Items.Add("1000 x 700");
        Sizes.SelectedIndex = Sizes.Items.Count - 1;
        Click(Get<Toggle>(Main, "stretch"));
        string refused = null;
        Helpers.Answer(f => f.GetType().Name == "MessageBoxForm", f => { refused = Helpers.MessageText(f); f.Close(); });
        Click(Apply);
        Assert.Equal(Res.Error(-2, false), refused);

        QuitGame();
        Assert.Equal(own, Res.Current(null).dmPelsWidth);
    }

    // Real clicks and keys through the X server, with the game in front as it comes when it starts.
    [Fact]
    public void APickersListPicksTheClickedItemClosesOnEscapeAndWhenAnotherProgramComesToTheFront()
    {
        Open();
        StartGame();
        var monitors = Get<Picker>(Main, "monitorPick");
        Func<Picker, Point> middle = p => p.PointToScreen(new Point(p.Width / 2, p.Height / 2));
        Func<Picker, Point> secondItem = p => Get<Form>(p, "popup").Controls[0].PointToScreen(new Point(40, PickerList.Pad + PickerList.RowH * 3 / 2));
        Assert.True(Helpers.Until(() => Get<bool>(Main, "gameFocused")));
        Helpers.ClickAt(middle(Sizes));
        Helpers.ClickAt(secondItem(Sizes));
        Assert.Equal(Sizes.Items[1], Sizes.Shown);

        Helpers.ClickAt(middle(Sizes));
        Assert.True(Sizes.IsOpen);
        Helpers.Press("Escape");
        Assert.False(Sizes.IsOpen);

        Helpers.ClickAt(middle(monitors));
        QuitGame();
        StartGame();
        Assert.True(Helpers.Until(() => Get<bool>(Main, "gameFocused") && !monitors.IsOpen));
        Helpers.ClickAt(middle(monitors));
        Helpers.ClickAt(secondItem(monitors));
        Assert.Equal("Monitor 1", monitors.Shown);
    }

    [Fact]
    public void AutoResolutionAppliesTheKeptResolutionWhileTheGameRuns()
    {
        int own = Res.Current(null).dmPelsWidth;
        Prefs.Save(new Dictionary<string, string> { { "gameRes", "800x600@60" }, { "autoProfile", "1" } });
        Open();
        StartGame();
        Assert.True(Helpers.Until(() => Res.Current(null).dmPelsWidth == 800));
        QuitGame();
        Assert.Equal(own, Res.Current(null).dmPelsWidth);
    }
}

public class GamePresetTests : GameTest
{
    FlatButton Potato { get { return Get<FlatButton>(Main, "potato"); } }
    FlatButton Pvp { get { return Get<FlatButton>(Main, "pvp"); } }
    string Status { get { return Get<StatusText>(Main, "gameStatus").Text; } }

    [Fact]
    public void PresetsAreWrittenAtOnceOrAfterTheGameHasWrittenItsOwnFile()
    {
        RunGameOnce();
        Open();
        Click(Potato);
        Assert.Equal("potato", Game.Active());
        Assert.True(Potato.Primary);

        StartGame();
        Click(Pvp);
        Assert.Equal("Competitive PvP applies when ROB RUN closes. Keep this open.", Status);
        Click(Pvp);
        Assert.Equal("Canceled. Nothing was changed.", Status);
        Click(Pvp);
        QuitGame();
        Assert.True(Helpers.Until(() => Game.Active() == "pvp"));
        Assert.True(Pvp.Primary && !Potato.Primary);

        Click(Get<FlatButton>(Main, "mine"));
        Assert.Equal("Your own graphics settings are back.", Status);
        Assert.Contains("\"cast_shadow_setting\":\"high\"", File.ReadAllText(Game.SettingsFile()));
    }

    [Fact]
    public void ClosingWhileAPresetWaitsAsksFirst()
    {
        RunGameOnce();
        Open();
        StartGame();
        Click(Potato);
        string asked = null;
        Helpers.Answer(f => f.GetType().Name == "MessageBoxForm", f => { asked = Helpers.MessageText(f); f.DialogResult = DialogResult.No; });
        Main.Close();
        Assert.StartsWith("A graphics preset is still waiting", asked);
        Assert.False(Main.IsDisposed);
    }
}

public class GameColorTests : GameTest
{
    [Fact]
    public void TheColorShowsWhileTheGameIsInFrontAndGoesOffWhenNeitherIs()
    {
        Open();
        Get<Slider>(Main, "bright").Value = 20;
        var on = Filter.Matrix(0.1f, 1, 1);
        StartGame();
        // The window manager puts the game in front.
        Assert.True(Helpers.Until(() => !Get<bool>(Main, "appActive") && Get<bool>(Main, "gameFocused")));
        Assert.Equal(on, Helpers.Effect());
        using (var other = new Form { Text = "another program" })
        {
            other.Show();
            other.Activate();
            Assert.True(Helpers.Until(() => !Get<bool>(Main, "gameFocused")));
            Assert.Equal(Filter.Matrix(0, 1, 1), Helpers.Effect());
        }
    }
}
