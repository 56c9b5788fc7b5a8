// Stand-in for the game ROB RUN (Steam app 4262460), for running the tweaker off Windows. Like
// the game it shows a window, reads its settings file when it starts and writes it back, as it
// read it, when it exits; "quit" on its standard input closes it as the window's close box does.
// "--install DIR" lays out a Steam install at DIR/Steam with a library at DIR/SteamLibrary that
// holds this game, and records Steam's path for this user where Steam does.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class RobRun
{
    const string Defaults = "{\"cast_shadow_setting\":\"high\",\"render_scale_setting\":1,\"lod_bias_setting\":1,\"hdr_setting\":true,"
        + "\"bloom_setting\":true,\"controls\":\"{\\u0022sensitivity\\u0022:1.2}\",\"fov_setting\":90}";

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--install") { Install(Path.GetFullPath(args[1])); return 0; }
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ROB RUN", "settings.json");
        string settings = File.Exists(file) ? File.ReadAllText(file) : Defaults;
        var form = new Form { Text = "ROB RUN", ClientSize = new Size(640, 360), BackColor = Color.FromArgb(47, 123, 234) };
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim() == "quit") { form.BeginInvoke((Action)form.Close); return; }
        }) { IsBackground = true }.Start();
        Application.Run(form);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, settings);
        return 0;
    }

    static void Install(string dir)
    {
        string steam = Path.Combine(dir, "Steam"), library = Path.Combine(dir, "SteamLibrary");
        string game = Path.Combine(library, "steamapps", "common", "ROB RUN");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        Directory.CreateDirectory(game);
        File.Copy(typeof(RobRun).Assembly.Location, Path.Combine(game, "ROB RUN.exe"), true);
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library
            + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"4262460\"\t\t\"1\"\n\t\t}\n\t}\n}\n");
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_4262460.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"4262460\"\n\t\"name\"\t\t\"ROB RUN\"\n\t\"installdir\"\t\t\"ROB RUN\"\n}\n");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.SetValue("SteamPath", steam);
        Console.WriteLine(Path.Combine(game, "ROB RUN.exe"));
    }
}
