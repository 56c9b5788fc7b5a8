using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Licence keys: an ECDSA P-256 signature over this PC's code, made by the seller's private key
// and checked with the public key the app carries.
static class License {
    const string Prefix = "RRT-", Store = Prefs.Key + @"\License";
    // Base 32 without 0, 1, 8 and 9, so O, I, B and g can't be mistaken for digits.
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    const int RSMB = 0x52534D42;
    static string pc;

    [DllImport("kernel32.dll")] static extern int GetSystemFirmwareTable(int provider, int id, byte[] buffer, int size);

    // 16 hex digits from a hash of the motherboard's ID, so a new disk or Windows keeps the code.
    public static string PcCode() {
        if (pc != null) return pc;
        byte[] board = SmbiosUuid() ?? Encoding.UTF8.GetBytes(Environment.MachineName);
        using (var sha = SHA256.Create()) return pc = NormalCode(BitConverter.ToString(sha.ComputeHash(board), 0, 8));
    }

    public static string NormalCode(string text) {
        string hex = Regex.Replace(text ?? "", @"[\s-]", "").ToUpperInvariant();
        return Regex.IsMatch(hex, "^[0-9A-F]{16}$") ? Regex.Replace(hex, "(.{4})(?!$)", "$1-") : null;
    }

    // The UUID in the System Information structure (type 1) of the raw SMBIOS table.
    public static byte[] SmbiosUuid() {
        int size = GetSystemFirmwareTable(RSMB, 0, null, 0);
        if (size <= 8) return null;
        var table = new byte[size];
        if (GetSystemFirmwareTable(RSMB, 0, table, size) != size) return null;
        int end = Math.Min(size, 8 + BitConverter.ToInt32(table, 4));
        for (int i = 8; i + 4 <= end && table[i] != 127;) {
            int length = table[i + 1];
            if (length < 4) break;
            if (table[i] == 1 && length >= 0x19 && i + 24 <= end) {
                var uuid = new byte[16];
                Array.Copy(table, i + 8, uuid, 0, 16);
                // All zeros or all ones mean the maker left it unset.
                return uuid.All(b => b == 0) || uuid.All(b => b == 0xFF) ? null : uuid;
            }
            // The formatted part is followed by its strings, which end in two NULs.
            int j = i + length;
            while (j + 1 < end && (table[j] != 0 || table[j + 1] != 0)) j++;
            i = j + 2;
        }
        return null;
    }

    public static string ToBase32(byte[] data) {
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data) {
            buffer = (buffer << 8 | b) & 0xFFFF; bits += 8;
            for (; bits >= 5; bits -= 5) text.Append(Alphabet[buffer >> (bits - 5) & 31]);
        }
        if (bits > 0) text.Append(Alphabet[buffer << (5 - bits) & 31]);
        return text.ToString();
    }

    // Null for a character outside the alphabet; bits left over at the end are padding.
    public static byte[] FromBase32(string text) {
        var data = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in text) {
            int v = Alphabet.IndexOf(c);
            if (v < 0) return null;
            buffer = (buffer << 5 | v) & 0xFFFF; bits += 5;
            if (bits >= 8) { bits -= 8; data.Add((byte)(buffer >> bits)); }
        }
        return data.ToArray();
    }

    public static string Sign(string pcCode, byte[] privateBlob) {
        return Prefix + ToBase32(SignData(Encoding.ASCII.GetBytes(NormalCode(pcCode)), privateBlob));
    }

    // Without a public key, the publisher's own is used.
    public static bool Verify(string key, string pcCode, byte[] publicBlob = null) {
        string text = Regex.Replace(key ?? "", @"\s", "").ToUpperInvariant(), code = NormalCode(pcCode);
        return text.StartsWith(Prefix) && code != null
            && Verified(Encoding.ASCII.GetBytes(code), FromBase32(text.Substring(Prefix.Length)), publicBlob);
    }

    public static string SignUpdate(string version, string hash, byte[] privateBlob) {
        return Convert.ToBase64String(SignData(Encoding.ASCII.GetBytes(version + "\n" + hash), privateBlob));
    }

    public static bool UpdateSigned(string version, string hash, string signature, byte[] publicBlob) {
        try { return Verified(Encoding.ASCII.GetBytes(version + "\n" + hash), Convert.FromBase64String(signature), publicBlob); }
        catch (FormatException) { return false; }
    }

    static byte[] SignData(byte[] data, byte[] privateBlob) {
        using (var key = CngKey.Import(privateBlob, CngKeyBlobFormat.EccPrivateBlob))
        using (var dsa = new ECDsaCng(key)) return dsa.SignData(data);
    }

    static bool Verified(byte[] data, byte[] signature, byte[] publicBlob) {
        if (signature == null || signature.Length != 64) return false;
        try {
            using (var key = CngKey.Import(publicBlob ?? Convert.FromBase64String(Updater.PublicKey), CngKeyBlobFormat.EccPublicBlob))
            using (var dsa = new ECDsaCng(key)) return dsa.VerifyData(data, signature);
        } catch (CryptographicException) { return false; }
    }

    // Null when the key is accepted and kept for this user; otherwise what's wrong with it.
    public static string Activate(string key) {
        string text = Regex.Replace(key ?? "", @"\s", "").ToUpperInvariant();
        if (text.Length == 0) return "Paste your license key first.";
        if (!text.StartsWith(Prefix)) return "That's neither an order code like ABCDE-FGH23 nor a license key starting with RRT-.";
        if (!Verify(text, PcCode())) return "This key isn't for this PC. A key works only on the PC whose code it was made for.";
        using (var store = Registry.CurrentUser.CreateSubKey(Store)) store.SetValue("Key", text);
        return null;
    }

    public static bool Activated() {
        using (var store = Registry.CurrentUser.OpenSubKey(Store)) return store != null && Verify(store.GetValue("Key") as string, PcCode());
    }

    public static string BuyLink() { return KeyForm.BuyPage + "?client_reference_id=" + PcCode(); }

    // Order codes are ten characters of the key alphabet, shown as ABCDE-FGH23.
    public static string NormalOrder(string text) {
        string code = Regex.Replace(text ?? "", @"[\s-]", "").ToUpperInvariant();
        return Regex.IsMatch(code, "^[A-Z2-7]{10}$") ? code.Substring(0, 5) + "-" + code.Substring(5) : null;
    }

    // The download page names the file after the order, like "ROB RUN TWEAKER (ABCDE-FGH23).exe".
    public static string OrderInFileName(string path) {
        var m = Regex.Match(Path.GetFileName(path), @"\(([A-Za-z2-7]{5}-[A-Za-z2-7]{5})\)");
        return m.Success ? NormalOrder(m.Groups[1].Value) : null;
    }

    // Asks the key server for the key of a paid order, for this PC, and activates it.
    public static string Claim(string order) {
        string code = NormalOrder(order);
        if (code == null) return "That isn't an order code. It looks like ABCDE-FGH23.";
        try { return Activate(Encoding.UTF8.GetString(Updater.Get(KeyForm.KeyServer + "/claim?order=" + code + "&pc=" + PcCode(), 15000))); }
        catch (WebException ex) {
            var response = ex.Response as HttpWebResponse;
            if (response == null) return "Couldn't reach the key server. Check your internet connection and try again.";
            return response.StatusCode == HttpStatusCode.NotFound ? "This order code wasn't found, or it's already unlocked on another PC."
                : "The key server had a problem (" + (int)response.StatusCode + "). Try again in a minute.";
        } catch (IOException) { return "Couldn't reach the key server. Check your internet connection and try again."; }
    }

    // A key already paid for with this PC's code, or null.
    public static string FetchKey() {
        try { return Encoding.UTF8.GetString(Updater.Get(KeyForm.KeyServer + "/key?pc=" + PcCode(), 15000)).Trim(); }
        catch (WebException) { return null; }
        catch (IOException) { return null; }
    }
}
