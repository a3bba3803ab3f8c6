using System;
using System.Runtime.InteropServices;

namespace Windows.Shared.Shell
{
    public static class WaitForShell
    {
        // Imports user32.dll
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(
            string lpClassName,
            string lpWindowName);
    }
}
