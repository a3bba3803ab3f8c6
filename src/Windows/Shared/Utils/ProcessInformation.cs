using System;
using System.Runtime.InteropServices;

namespace Windows.Shared.Utils
{
    /// <summary>
    /// The PROCESS_INFORMATION of a started process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        public IntPtr ProcessHandle;
        public IntPtr ThreadHandle;
        public int ProcessId;
        public int ThreadId;
    }
}
