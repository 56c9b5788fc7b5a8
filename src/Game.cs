using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// ROB RUN itself: its Steam install, its processes and windows, and the graphics presets
// written into its settings file.
static class Game {
    public const int AppId = 4262460;
    const string Name = "ROB RUN";
    const string NotFound = "ROB RUN's settings weren't found. Start the game once first.";
    const int SystemProcessIdInformation = 88, STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);

    // Values as JSON text. The game has dropped some keys over its updates, so a preset may
    // name one a settings file lacks; Patch never adds it.
    public static readonly Dictionary<string, string> Potato = new Dictionary<string, string> {
        { "cast_shadow_setting", "\"low\"" }, { "render_scale_setting", "0.5" }, { "lod_bias_setting", "0.3" },
        { "hdr_setting", "false" }, { "bloom_setting", "false" }, { "settings_water_quality", "\"low\"" }
    };
    public static readonly Dictionary<string, string> Competitive = new Dictionary<string, string> {
        { "cast_shadow_setting", "\"low\"" }, { "render_scale_setting", "1" }, { "lod_bias_setting", "1" },
        { "hdr_setting", "false" }, { "bloom_setting", "false" }, { "settings_water_quality", "\"medium\"" }
    };

    // Every key a preset sets: the user's own values of these are kept before the first preset.
    static readonly string[] PresetKeys = Potato.Keys.Union(Competitive.Keys).ToArray();

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessIdInfo { public IntPtr ProcessId; public ushort Length, MaximumLength; public IntPtr Buffer; }
    delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, ref ProcessIdInfo info, int length, IntPtr returned);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern int QueryDosDevice(string name, StringBuilder target, int max);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

    static string Mine { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ROB RUN TWEAKER", "my-graphics.json"); } }

    // Each top-level "key": value of the object, as the key and where the value's text starts and ends.
    static List<Tuple<string, int, int>> Members(string json) {
        var list = new List<Tuple<string, int, int>>();
        int i = json.IndexOf('{') + 1;
        while (i > 0) {
            while (i < json.Length && (char.IsWhiteSpace(json[i]) || json[i] == ',')) i++;
            if (i >= json.Length || json[i] != '"') break;
            int end = StringEnd(json, i);
            string key = json.Substring(i + 1, Math.Max(0, end - i - 2));
            i = end;
            while (i < json.Length && (char.IsWhiteSpace(json[i]) || json[i] == ':')) i++;
            end = ValueEnd(json, i);
            list.Add(Tuple.Create(key, i, end));
            i = end;
        }
        return list;
    }

    static int StringEnd(string s, int i) {
        for (i++; i < s.Length; i++) {
            if (s[i] == '\\') i++;
            else if (s[i] == '"') return i + 1;
        }
        return s.Length;
    }

    static int ValueEnd(string s, int i) {
        int depth = 0;
        for (; i < s.Length; i++) {
            char c = s[i];
            if (c == '"') { i = StringEnd(s, i) - 1; if (depth == 0) return i + 1; }
            else if (c == '{' || c == '[') depth++;
            else if (c == '}' || c == ']') { if (depth == 0) return i; if (--depth == 0) return i + 1; }
            else if (depth == 0 && (c == ',' || char.IsWhiteSpace(c))) return i;
        }
        return i;
    }

    public static Dictionary<string, string> Read(string json, IEnumerable<string> keys) {
        var wanted = new HashSet<string>(keys);
        var values = new Dictionary<string, string>();
        foreach (var m in Members(json)) if (wanted.Contains(m.Item1)) values[m.Item1] = json.Substring(m.Item2, m.Item3 - m.Item2);
        return values;
    }

    // Values are swapped in place, from the end so earlier positions stay right.
    public static string Patch(string json, Dictionary<string, string> values) {
        var text = new StringBuilder(json);
        foreach (var m in Members(json).Where(m => values.ContainsKey(m.Item1)).Reverse())
            text.Remove(m.Item2, m.Item3 - m.Item2).Insert(m.Item2, values[m.Item1]);
        return text.ToString();
    }

    // The game saves floats as floats, so 0.3 comes back as 0.300000012.
    public static bool Same(string a, string b) {
        double x, y;
        var style = System.Globalization.NumberStyles.Float;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        if (double.TryParse(a, style, culture, out x) && double.TryParse(b, style, culture, out y)) return (float)x == (float)y;
        return a == b;
    }

    public static string SettingsFile() {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name, "settings.json");
        return File.Exists(path) ? path : null;
    }

    // The Steam copy: Steam's path from the registry, its library folders, and the game's app manifest in one of them.
    public static string Exe() {
        string steam;
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) steam = key == null ? null : key.GetValue("SteamPath") as string;
        if (steam == null) return null;
        var libraries = new List<string> { steam };
        try {
            string folders = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(folders))
                libraries.AddRange(Regex.Matches(File.ReadAllText(folders), "\"path\"\\s+\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
            foreach (string library in libraries) {
                string manifest = Path.Combine(library, "steamapps", "appmanifest_" + AppId + ".acf");
                if (!File.Exists(manifest)) continue;
                var dir = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"");
                string exe = dir.Success ? Path.Combine(library, "steamapps", "common", dir.Groups[1].Value, Name + ".exe") : null;
                if (exe != null && File.Exists(exe)) return Path.GetFullPath(exe);
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        return null;
    }

    // The image path the system keeps for a process, in NT form; no handle is opened, so it
    // works on processes this app couldn't open.
    public static string ImagePath(int pid) {
        var info = new ProcessIdInfo { ProcessId = (IntPtr)pid, MaximumLength = 1024 };
        for (int tries = 0; tries < 2; tries++) {
            info.Buffer = Marshal.AllocHGlobal(info.MaximumLength);
            try {
                int status = NtQuerySystemInformation(SystemProcessIdInformation, ref info, Marshal.SizeOf(info), IntPtr.Zero);
                if (status == 0) return Marshal.PtrToStringUni(info.Buffer, info.Length / 2);
                // Too small: the call has put the size it needs in MaximumLength.
                if (status != STATUS_INFO_LENGTH_MISMATCH) return null;
            } finally { Marshal.FreeHGlobal(info.Buffer); }
        }
        return null;
    }

    // C:\Games\x.exe as \Device\HarddiskVolume3\Games\x.exe, the form ImagePath gives.
    public static string NtPath(string path) {
        string full = Path.GetFullPath(path), root = Path.GetPathRoot(full);
        var device = new StringBuilder(260);
        if (QueryDosDevice(root.TrimEnd('\\'), device, device.Capacity) == 0) return null;
        return device + "\\" + full.Substring(root.Length);
    }

    // Processes named like the game whose image is the Steam copy, not just any "ROB RUN.exe".
    public static int[] Pids() {
        string exe = Exe(), nt = exe == null ? null : NtPath(exe);
        if (nt == null) return new int[0];
        return Process.GetProcessesByName(Name).Select(p => p.Id)
            .Where(id => string.Equals(ImagePath(id), nt, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public static bool Running() { return Pids().Length > 0; }

    public static IntPtr Window(int[] pids) {
        IntPtr found = IntPtr.Zero;
        if (pids.Length > 0) EnumWindows((hwnd, l) => {
            if (IsWindowVisible(hwnd) && pids.Contains(Owner(hwnd))) found = hwnd;
            return found == IntPtr.Zero;
        }, IntPtr.Zero);
        return found;
    }

    public static bool Focused(int[] pids) {
        IntPtr front = GetForegroundWindow();
        return front != IntPtr.Zero && pids.Contains(Owner(front));
    }

    static int Owner(IntPtr hwnd) {
        int pid;
        GetWindowThreadProcessId(hwnd, out pid);
        return pid;
    }

    // "potato" or "pvp" when every key of that preset the file has holds its value.
    public static string Active() {
        string file = SettingsFile(), json;
        if (file == null || Load(file, out json) != null) return null;
        return Matches(json, Potato) ? "potato" : Matches(json, Competitive) ? "pvp" : null;
    }

    static bool Matches(string json, Dictionary<string, string> preset) {
        var now = Read(json, preset.Keys);
        return now.Count > 0 && now.All(p => Same(p.Value, preset[p.Key]));
    }

    public static string Apply(Dictionary<string, string> preset) {
        string file = SettingsFile(), json;
        if (file == null) return NotFound;
        string problem = Load(file, out json);
        if (problem != null) return problem;
        // Kept once, before the first preset replaces them.
        if (!File.Exists(Mine)) {
            var own = Read(json, PresetKeys);
            Directory.CreateDirectory(Path.GetDirectoryName(Mine));
            problem = Save(Mine, "{" + string.Join(",", own.Select(p => "\"" + p.Key + "\":" + p.Value).ToArray()) + "}");
            if (problem != null) return problem;
        }
        return Save(file, Patch(json, preset));
    }

    public static string Restore() {
        string file = SettingsFile(), json, mine, problem;
        if (file == null) return NotFound;
        if (!File.Exists(Mine)) return "Nothing to restore: your own graphics settings are still in place.";
        if ((problem = Load(file, out json)) != null || (problem = Load(Mine, out mine)) != null) return problem;
        problem = Save(file, Patch(json, Read(mine, PresetKeys)));
        if (problem == null) File.Delete(Mine);
        return problem;
    }

    static string Load(string path, out string text) {
        text = null;
        try { text = File.ReadAllText(path); return null; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return "Couldn't read ROB RUN's settings: " + ex.Message; }
    }

    static string Save(string path, string text) {
        // Opened before it's emptied, so a file the game still holds is left whole.
        try {
            using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream)) { stream.SetLength(0); writer.Write(text); }
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return "Couldn't save ROB RUN's settings: " + ex.Message; }
    }
}
