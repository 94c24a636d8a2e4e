using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace CalveVia.Licensing
{
    public sealed class LicenseInfo
    {
        public Guid LicenseId { get; set; }
        public string ComputerCode { get; set; } = "";
    }

    /// <summary>
    /// The activated licence, kept as a DPAPI-protected JSON file beside the online validation cache.
    /// </summary>
    public sealed class LicenseStore
    {
        public static LicenseStore Default { get; } = new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CALVEVIA",
            "MACROPAD",
            "license.json"));

        private readonly string path;

        public LicenseStore(string path) => this.path = path;

        /// <summary>This computer's PC1 code, from the Windows machine GUID.</summary>
        public static string CurrentComputerCode()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return ComputerCode.FromMachineGuid(key?.GetValue("MachineGuid") as string ?? "");
        }

        public bool TryLoad(out LicenseInfo? license)
        {
            license = null;
            try
            {
                if (!File.Exists(path))
                    return false;

                var stored = JsonSerializer.Deserialize<LicenseInfo>(WindowsDpapi.Unprotect(File.ReadAllBytes(path)));
                if (stored is null || stored.LicenseId == Guid.Empty ||
                    ComputerCode.Normalize(stored.ComputerCode) != CurrentComputerCode())
                    return false;

                license = stored;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or
                                           CryptographicException or ArgumentException or
                                           PlatformNotSupportedException or System.Security.SecurityException)
            {
                return false;
            }
        }

        public void Save(LicenseInfo license)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var temp = path + ".tmp";
            File.WriteAllBytes(temp, WindowsDpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(license)));
            File.Move(temp, path, overwrite: true);
        }
    }

    /// <summary>Windows data protection for the current user.</summary>
    public static class WindowsDpapi
    {
        public static byte[] Protect(byte[] data) =>
            ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

        public static byte[] Unprotect(byte[] data) =>
            ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }
}
