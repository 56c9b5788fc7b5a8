// Stand-in for the WMI classes that Mono leaves unimplemented (ManagementObjectSearcher.Get()
// throws NotImplementedException there). It is compiled only off Windows. Because these classes
// are in the global namespace, the compiler picks them before the ones that
// "using System.Management;" brings in.
// It answers one query only: SELECT UUID FROM Win32_ComputerSystemProduct. The UUID comes from
// this machine's id, built the same way as in the firmware stand-in. Any other query, or a machine
// with no id, gets System.Management.ManagementException. That class has public constructors in
// both the net48 reference assemblies and Mono, so it does not need its own stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

class ManagementObjectSearcher : IDisposable
{
    readonly string query;

    public ManagementObjectSearcher(string query) { this.query = query; }

    public IEnumerable<ManagementObject> Get()
    {
        if (!string.Equals(Regex.Replace(query ?? "", @"\s+", " ").Trim(), "SELECT UUID FROM Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            throw new System.Management.ManagementException("This WMI stand-in only answers SELECT UUID FROM Win32_ComputerSystemProduct.");
        return new[] { new ManagementObject(Uuid()) };
    }

    static string Uuid()
    {
        // Linux shows the SMBIOS UUID in the same text form that Windows uses; Windows uses upper case.
        try { return File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim().ToUpperInvariant(); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        try
        {
            var id = File.ReadAllText("/etc/machine-id").Trim();
            if (!Regex.IsMatch(id, "^[0-9a-fA-F]{32}$")) throw new IOException("/etc/machine-id is not 32 hex digits");
            var bytes = new byte[16];
            for (var i = 0; i < 16; i++) bytes[i] = Convert.ToByte(id.Substring(2 * i, 2), 16);
            // Windows shows an SMBIOS UUID with its first three fields read little-endian, which
            // is what Guid(byte[]) does too.
            return new Guid(bytes).ToString().ToUpperInvariant();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            throw new System.Management.ManagementException("No machine id (neither /sys/class/dmi/id/product_uuid nor /etc/machine-id is readable).", e);
        }
    }

    public void Dispose() { }
}

class ManagementObject
{
    readonly string uuid;

    internal ManagementObject(string uuid) { this.uuid = uuid; }

    public object this[string propertyName] =>
        string.Equals(propertyName, "UUID", StringComparison.OrdinalIgnoreCase) ? uuid
            : throw new System.Management.ManagementException("Not found: " + propertyName);
}
