/*
 * Builds a machine identifier for log entries from the Windows registry's Cryptography MachineGuid
 * and the first network interface address, hashed with SHA-256. Off Windows, or when that value is
 * missing, the machine name is used instead of the MachineGuid.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace BelnoTo.WawiCutWrite.Logging
{
    /// <summary>
    /// Identifies the machine in log entries.
    /// </summary>
    public static class UniqueId
    {
        public static string GetMachineGuid()
        {
            if (!OperatingSystem.IsWindows()) return Environment.MachineName;
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
        }

        public static string GetMacAddress()
        {
            // Takes the first up, non-loopback interface with a non-empty address. With none it
            // returns "", and the hash then rests on the machine id alone.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => a.Length > 0) ?? "";
        }

        public static string GetHardwareId()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(GetMachineGuid() + GetMacAddress()));
            // Keeps the first 16 of the 32 hash bytes, which gives 32 hex characters.
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}
