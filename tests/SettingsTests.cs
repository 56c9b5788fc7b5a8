/*
 * Tests the two stores the program keeps: Prefs in a registry key of the current user, and the
 * game's settings.json, which is found under XDG_DATA_HOME. Each game-settings test points that
 * variable at its own temporary folder and deletes the folder afterwards. Parallel runs are turned
 * off for the whole test assembly, because tests change process-wide environment variables, the
 * registry, the screen and the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PrefsTests
{
    [Fact]
    public void SavedSetReplacesTheOldOneAndNumbersReadBack()
    {
        // Passing false means a missing key raises no error, so the test always starts empty.
        Registry.CurrentUser.DeleteSubKeyTree(Prefs.Key, false);
        Assert.Empty(Prefs.Load());
        Prefs.Save(new Dictionary<string, string> { { "power", "1" }, { "mouseRestore", "6,10,1" } });
        // A second Save replaces the whole set, so mouseRestore from the first save is gone.
        Prefs.Save(new Dictionary<string, string> { { "power", "1" }, { "monitor", "follow" } });
        var p = Prefs.Load();
        Assert.Equal(new[] { "monitor", "power" }, new SortedSet<string>(p.Keys));
        Assert.Equal(1, Prefs.Num(p, "power", 0));
        // Num returns the given default both for a value that is not a number ("follow") and for a
        // missing key.
        Assert.Equal(7, Prefs.Num(p, "monitor", 7));
        Assert.Equal(-3, Prefs.Num(p, "missing", -3));
    }
}

// Each test gets its own folder for the game's settings (Mono's local application data).
public class GameSettingsTests : IDisposable
{
    const string Sample = "{\"a\":1, \"cast_shadow_setting\" : \"high\",\"render_scale_setting\":1,\"graphics\":{\"hdr_setting\":true},"
        + "\"lod_bias_setting\":1.0,\"hdr_setting\":true}";
    readonly string home = Path.Combine(Path.GetTempPath(), "rrt-" + Guid.NewGuid().ToString("N"));
    readonly string file;

    public GameSettingsTests()
    {
        // Set before any Game call, so the settings file resolves to home, then the game's folder,
        // then settings.json.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        file = Path.Combine(home, "ROB RUN", "settings.json");
    }

    public void Dispose() { Directory.Delete(home, true); }

    void Write(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, json);
    }

    [Fact]
    public void WithoutSettingsNothingIsWritten()
    {
        // The folder exists but holds no settings file. Apply and Restore then report that, and
        // Active is null.
        Directory.CreateDirectory(home);
        Assert.Null(Game.SettingsFile());
        Assert.StartsWith("ROB RUN's settings weren't found", Game.Apply(Game.Potato));
        Assert.StartsWith("ROB RUN's settings weren't found", Game.Restore());
        Assert.Null(Game.Active());
    }

    [Fact]
    public void PresetsSwitchAndRestoreBringsBackTheUsersOwnValues()
    {
        Write(Sample);
        Assert.Null(Game.Active());
        // Apply returns null on success, and Active then names the preset it wrote: potato, then
        // pvp.
        Assert.Null(Game.Apply(Game.Potato));
        Assert.Equal("potato", Game.Active());
        Assert.Null(Game.Apply(Game.Competitive));
        Assert.Equal("pvp", Game.Active());
        // Only top-level keys are the game's options; the nested one is left as written.
        Assert.Contains("\"graphics\":{\"hdr_setting\":true}", File.ReadAllText(file));
        Assert.Null(Game.Restore());
        // Restore gives back the exact original text, spacing and key order included. A second
        // Restore finds nothing to restore.
        Assert.Equal(Sample, File.ReadAllText(file));
        Assert.Null(Game.Active());
        Assert.StartsWith("Nothing to restore", Game.Restore());
    }

    [Fact]
    public void ALockedFileIsReportedAsCouldntSaveAndLeftAlone()
    {
        Write(Sample);
        // The open handle allows only other readers, so Apply's write fails and the file keeps its
        // content.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.StartsWith("Couldn't save", Game.Apply(Game.Potato));
        Assert.Equal(Sample, File.ReadAllText(file));
    }
}
