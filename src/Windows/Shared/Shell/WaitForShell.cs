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

        /// <summary>
        /// Polls for the taskbar window until it exists or the timeout in milliseconds passes.
        /// </summary>
        public static bool WaitForTrayLoaded(int timeoutMs)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero)
            {
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(500);
            }
            return true;
        }
    }
}
