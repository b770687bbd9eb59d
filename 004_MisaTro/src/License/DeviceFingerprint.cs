using System.Security.Cryptography;
using System.Text;

namespace MisaTro.License
{
    /// <summary>
    /// PC情報からのハッシュ値 (SHA-256 の16進)。ライセンスファイルの fingerprint と完全一致で比較される。
    /// Linux: /etc/machine-id と DMI の product_uuid (読めれば)、Windows: MachineGuid。
    /// </summary>
    public static class DeviceFingerprint
    {
        public static string Generate()
        {
            var parts = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                parts.Add(key?.GetValue("MachineGuid") as string ?? "");
            }
            else
            {
                foreach (var path in new[] { "/etc/machine-id", "/sys/class/dmi/id/product_uuid" })
                {
                    // Either file may be missing or unreadable, and that source is then skipped.
                    try { parts.Add(File.ReadAllText(path).Trim()); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
            // Unset or empty values are dropped so they do not join the hash. If none are left,
            // generation throws instead of hashing nothing.
            parts.RemoveAll(string.IsNullOrEmpty);
            if (parts.Count == 0)
                throw new InvalidOperationException("No machine id found!");
            // Parts are joined with "|" in a fixed order. Adding, dropping or reordering a source
            // changes every fingerprint, so existing license files would stop matching. The result
            // is 64 lowercase hex characters.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))));
        }
    }
}
