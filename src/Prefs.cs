using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

// The app's settings for this user, kept as named strings in the registry.
static class Prefs {
    public const string Key = @"Software\ROB RUN TWEAKER";

    public static Dictionary<string, string> Load() {
        var p = new Dictionary<string, string>();
        using (var key = Registry.CurrentUser.OpenSubKey(Key))
            if (key != null) foreach (string name in key.GetValueNames()) p[name] = key.GetValue(name) as string ?? "";
        return p;
    }

    // The saved set replaces the old one: a value left out (a restore that's done) is removed.
    public static void Save(Dictionary<string, string> p) {
        using (var key = Registry.CurrentUser.CreateSubKey(Key)) {
            foreach (string name in key.GetValueNames().Where(n => !p.ContainsKey(n))) key.DeleteValue(name, false);
            foreach (var pair in p) key.SetValue(pair.Key, pair.Value);
        }
    }

    public static int Num(Dictionary<string, string> p, string key, int fallback) {
        int n;
        return p.ContainsKey(key) && int.TryParse(p[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
    }
}
