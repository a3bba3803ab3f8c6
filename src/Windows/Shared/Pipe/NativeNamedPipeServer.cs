/*
 * Creates the server end of a local named pipe through Win32 so that its access is set by an SDDL
 * string. The string is converted to a security descriptor, passed in the security attributes of
 * CreateNamedPipe, and then freed. The pipe handle is returned as a SafePipeHandle that the caller
 * owns.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CSNamedPipeServer
{
    /// <summary>
    /// Creates a named pipe whose security descriptor is given in SDDL form.
    /// </summary>
    public static class NativeNamedPipeServer
    {
        private const uint PipeAccessDuplex = 0x00000003;
        private const uint FileFlagOverlapped = 0x40000000;
        private const uint PipeTypeByte = 0x00000000;
        /// <summary>
        /// Only clients on this machine can connect.
        /// </summary>
        private const uint PipeRejectRemoteClients = 0x00000008;
        private const int BufferSize = 4096;

        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            /// <summary>
            /// Win32 requires the struct size here; it is filled in from Marshal.SizeOf.
            /// </summary>
            public int Length;
            public IntPtr SecurityDescriptor;
            /// <summary>
            /// Left false, so the pipe handle is not inherited by child processes.
            /// </summary>
            public bool InheritHandle;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, int revision,
            out IntPtr securityDescriptor, IntPtr securityDescriptorSize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances,
            uint outBufferSize, uint inBufferSize, uint defaultTimeout, ref SecurityAttributes securityAttributes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// One instance, byte mode, overlapped; throws a Win32Exception when the pipe cannot be
        /// created.
        /// </summary>
        public static SafePipeHandle CreateNamedPipeServer(string pipeName, string sddl)
        {
            // Failing here happens before the try, so there is no descriptor to free.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out var descriptor, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var attributes = new SecurityAttributes
                {
                    Length = Marshal.SizeOf<SecurityAttributes>(),
                    SecurityDescriptor = descriptor
                };
                // With one instance allowed, a second server for the same name fails while this
                // one exists. Both directions use 4096-byte buffers.
                var handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, PipeAccessDuplex | FileFlagOverlapped,
                    PipeTypeByte | PipeRejectRemoteClients, 1, BufferSize, BufferSize, 0, ref attributes);
                if (handle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return handle;
            }
            finally
            {
                // Runs on success and on failure, releasing the descriptor that the conversion
                // call allocated.
                LocalFree(descriptor);
            }
        }
    }
}
