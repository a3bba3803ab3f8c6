/*
 * Asks Windows, through WinVerifyTrust, whether a file carries an Authenticode signature that the
 * system trusts, and turns the answer into a yes or no. VerifyCert copies the file path into
 * unmanaged memory and points the trust data at it. It then runs the check with the generic verify
 * action. The unmanaged copy is freed on every way out of the method.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Windows.Shared.Updater
{
    /// <summary>
    /// Checks a file's Authenticode signature with WinVerifyTrust.
    /// </summary>
    public static class Verification
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Field order and Unicode strings must match the native WINTRUST_FILE_INFO layout, because
        /// the struct is copied byte for byte into unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProviderFlags;
            public int UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

        /// <summary>
        /// False when the file is unsigned, its signature is not trusted or the check fails.
        /// </summary>
        public static bool VerifyCert(string filePath)
        {
            var fileInfo = new WinTrustFileInfo { StructSize = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
            var fileInfoPointer = Marshal.AllocHGlobal(fileInfo.StructSize);
            try
            {
                // StructureToPtr makes a native copy of FilePath. DestroyStructure in the finally
                // block releases that copy before FreeHGlobal frees the struct itself.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                // UiChoice 2 asks for no UI, and UnionChoice 1 says that FileInfo points at file
                // information. StateAction stays 0, so no verification state is kept that would
                // need closing.
                var data = new WinTrustData
                {
                    StructSize = Marshal.SizeOf<WinTrustData>(),
                    UiChoice = 2,
                    UnionChoice = 1,
                    FileInfo = fileInfoPointer
                };
                // WinVerifyTrust takes the action by reference, so the static GUID is copied into
                // a local first.
                var action = GenericVerifyV2;
                var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                Log.Debug($"WinVerifyTrust of '{filePath}' gave 0x{result:X8}");
                // Only a zero result counts as trusted. Any other code, such as the one for an
                // unsigned file, gives false and is logged in hex.
                return result == 0;
            }
            catch (Exception e)
            {
                Log.Warn($"Verifying '{filePath}' failed: {e.Message}");
                return false;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }
}
