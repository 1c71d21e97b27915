using Microsoft.Win32;

namespace GalriTro.ScanWizard.Helpers
{
    internal static class RegistryEx
    {
        /// <summary>
        /// Reads a string value from the 32-bit view of the local machine registry.
        /// </summary>
        /// <returns>The value, or null if it is not found.</returns>
        public static string ReadString(string keyPath, string valueName)
        {
            // open the native side x86 keys
            using (var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var keyResult = localMachine32?.OpenSubKey(keyPath))
                {
                    // A missing key or value, or a non-string value, yields null.
                    return keyResult?.GetValue(valueName) as string;
                }
            }
        }
    }
}
