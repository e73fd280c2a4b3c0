using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalneLor.Helpers
{
    // A stable identifier of this computer: SHA-256 (hex, 64 characters) of Windows' MachineGuid and the computer's name.
    internal static class PCID
    {
        internal static string fingerprint;

        internal static string GenerateFingerprint()
        {
            string machine = OperatingSystem.IsWindows()
                ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : null;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine + "|" + Environment.MachineName)));
        }
    }
}
