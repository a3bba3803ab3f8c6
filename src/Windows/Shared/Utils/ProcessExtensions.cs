/*
 * Starts a program on the interactive console session's desktop under that session's user token,
 * then lets the caller wait for the program or end it. StartProcessAsCurrentUser turns the
 * session's token into a primary token, builds the user's environment from it and creates the
 * process on the default desktop. On the way out it closes both tokens and the thread handle. The
 * process handle it returns stays open: TerminateProcess closes it, but WaitForProcess does not.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Windows.Shared.Utils
{
    /// <summary>
    /// Starts processes in the active user's session from a service running as LocalSystem.
    /// </summary>
    public static class ProcessExtensions
    {
        private const int CreateUnicodeEnvironment = 0x00000400;
        private const int CreateNewConsole = 0x00000010;
        private const int CreateNoWindow = 0x08000000;
        private const int StartfUseShowWindow = 0x00000001;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// The layout must match the native Unicode STARTUPINFO, because the struct is passed by
        /// reference to CreateProcessAsUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, int access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, int creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WaitForSingleObject(IntPtr handle, int milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Gives null when the session has no user token or the process cannot be created.
        /// </summary>
        public static ProcessInformation? StartProcessAsCurrentUser(string appPath, string cmdLine, string workDir, bool visible)
        {
            // WTSQueryUserToken fails, for example, when no user is signed in to the console
            // session, and the method then returns null.
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var userToken))
            {
                Log.Warn($"No user token for the active session, error {Marshal.GetLastWin32Error()}");
                return null;
            }

            try
            {
                // Access 0 asks for the same access as the source token. The copy is made a
                // primary token because CreateProcessAsUser needs one.
                if (!DuplicateTokenEx(userToken, 0, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primaryToken))
                {
                    Log.Warn($"Duplicating the user token failed, error {Marshal.GetLastWin32Error()}");
                    return null;
                }

                try
                {
                    CreateEnvironmentBlock(out var environment, primaryToken, false);
                    // winsta0\default is the interactive user's desktop. wShowWindow 5 (show) or 0
                    // (hide) takes effect only because STARTF_USESHOWWINDOW is set.
                    var startupInfo = new StartupInfo
                    {
                        cb = Marshal.SizeOf<StartupInfo>(),
                        lpDesktop = @"winsta0\default",
                        dwFlags = StartfUseShowWindow,
                        wShowWindow = (short)(visible ? 5 : 0)
                    };
                    // CREATE_UNICODE_ENVIRONMENT matches the Unicode block that
                    // CreateEnvironmentBlock builds. A visible process gets its own console, and a
                    // hidden one gets no console window.
                    var flags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);
                    var created = CreateProcessAsUser(primaryToken, appPath, cmdLine, IntPtr.Zero, IntPtr.Zero, false, flags,
                        environment, workDir, ref startupInfo, out var processInformation);
                    // The last error is read straight after the call, before
                    // DestroyEnvironmentBlock can overwrite it.
                    var error = Marshal.GetLastWin32Error();
                    DestroyEnvironmentBlock(environment);
                    if (!created)
                    {
                        Log.Warn($"Creating process '{appPath}' failed, error {error}");
                        return null;
                    }

                    // The thread handle is not needed, so it is closed here. The process handle is
                    // returned, and from then on the caller owns it.
                    CloseHandle(processInformation.ThreadHandle);
                    return processInformation;
                }
                finally
                {
                    CloseHandle(primaryToken);
                }
            }
            finally
            {
                CloseHandle(userToken);
            }
        }

        public static void WaitForProcess(ProcessInformation? process, int timeoutMs)
        {
            if (process.HasValue)
            {
                // The wait result is not returned, so the caller cannot tell a finished process
                // from a timeout. A null process returns at once.
                WaitForSingleObject(process.Value.ProcessHandle, timeoutMs);
            }
        }

        public static void TerminateProcess(ProcessInformation process)
        {
            // The process is killed with exit code 0 and its handle is then closed, so the same
            // ProcessInformation must not be used again.
            TerminateProcess(process.ProcessHandle, 0);
            CloseHandle(process.ProcessHandle);
        }
    }
}
