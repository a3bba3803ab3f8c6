/*
 * Registry paths written as hive-prefixed strings (HKCU or HKLM) for the uninstall entry, the
 * run-at-logon value and stored executable and install locations.
 */
using Microsoft.Win32;

namespace Windows.Shared.Resources
{
    public static class RegistryConstants
    {
        public const string RegistryArp = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix Lite\";
        public const string RegistryArpSoftware = @"HKLM\Software\\Eldemex\\EvsaTix Lite\";

        /// <summary>
        /// Value under the per-user Run key, which Windows reads to start programs at user logon.
        /// </summary>
        public const string RegistryRunPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\EvsaTix SDP";
        public const string RegistryExecutablePath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix Lite\ExecutableLocation";
        public const string RegistryExecutableServicePath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix Lite\ExecutableServiceLocation";
        public const string RegistryInstallLocation = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix Lite\InstallLocation";
    }
}
