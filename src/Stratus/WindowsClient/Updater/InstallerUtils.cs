/*
 * Runs an installer executable as a hidden child process, waits for it to end and reports whether
 * it ran to completion along with its exit code; VerifyExitCode then decides whether that code
 * means success.
 */
using System;
using System.Diagnostics;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater
{
    public static class InstallerUtils
    {
        /// <summary>
        /// Returns true only when the process started and exited, with exitCode holding its code;
        /// on a start failure or an exception it returns false and exitCode stays -1.
        /// </summary>
        public static bool RunInstaller(string installerPath, out int exitCode, string arguments = "/S /X")
        {
            exitCode = -1;
            Log.Debug($"Running installer in path {installerPath} with arguments {arguments}");

            using var process = new Process {
                StartInfo = new ProcessStartInfo(installerPath) {
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                },
                EnableRaisingEvents = true,
            };

            try {
                Log.Debug($"Start installer process");
                // These empty handlers, together with BeginOutputReadLine and BeginErrorReadLine,
                // keep the redirected pipes drained so the installer cannot stall on a full buffer
                // while WaitForExit blocks.
                process.ErrorDataReceived += (sender, e) => { };
                process.OutputDataReceived += (sender, e) => { };
                var wasStarted = process.Start();
                if (!wasStarted) {
                    Log.Warn($"Installer process could not be started");
                    return false;
                }

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                Log.Debug($"Waiting for installer process to end");
                // Waits with no timeout, so a hung installer blocks this call.
                process.WaitForExit();
                exitCode = process.ExitCode;
                return true;
            }
            catch (Exception e) {
                Log.Warn($"Failure during installation {e.Message} and reason {e.StackTrace}");
            }

            // Reached only after an exception, so an installer that is still running is killed
            // before returning false.
            Log.Info($"Installer has ended");
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                Log.Warn($"Process has already quit");
            }


            process.Dispose();
            return false;
        }

        /// <summary>
        /// Only exit code 0 counts as success.
        /// </summary>
        public static bool VerifyExitCode(int exitCode)
        {
            return exitCode == 0;
        }
    }
}
