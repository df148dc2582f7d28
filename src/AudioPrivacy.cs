/*
 * Reports whether Windows microphone access is denied. It reads the microphone consent store Value
 * under the machine key, the user key and the user NonPackaged subkey. Any Deny found means
 * blocked, and a registry error counts as not blocked.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace EasyCapture
{
    internal static class AudioPrivacy
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

        public static bool MicrophoneBlocked()
        {
            try
            {
                if (IsDeny(Registry.LocalMachine, Key)) return true;
                if (IsDeny(Registry.CurrentUser, Key)) return true;
                if (IsDeny(Registry.CurrentUser, Key + @"\NonPackaged")) return true;
            }
            catch { }
            return false;
        }

        private static bool IsDeny(RegistryKey root, string path)
        {
            // A missing key or a non-string value counts as not denied. The comparison with Deny
            // ignores case.
            using (var k = root.OpenSubKey(path))
                return k != null && string.Equals(k.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
        }

        public static void OpenSettings()
        {
            // Opens the microphone privacy settings page through its ms-settings URI; a failure to
            // launch is ignored.
            try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
            catch { }
        }
    }
}
