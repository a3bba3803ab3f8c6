using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using Shared.Client.App;
using Shared.Debug;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.Utility;
using Windows.Shared.Shell;
using WindowsShared.CommandLine;
using Environment = System.Environment;
using System.Diagnostics;
using System.IO;

namespace Stratus.WindowsClient
{
    internal static class Program
    {
        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
#if REGULAR
            return RunAsRegular(args);
#else
            return RunAsProxy(args);
#endif
        }

        private static int RunShared(IWindowsApplication application, string startString, WindowsOptions options)
        {
            application.SetupLog(options.GetParsedLogLevel());
            Log.Info(startString);

            try {
                var osVersion = FileVersionInfo.GetVersionInfo(Environment.SystemDirectory + "\\kernel32.dll");
                Log.Info("OSVersion: Windows " + $"{osVersion.ProductMajorPart}.{osVersion.ProductMinorPart}.{osVersion.ProductBuildPart}.{osVersion.ProductPrivatePart}");
            } catch {
                // ignored
            }
            var upgradeRequired = application.UpgradeRequired();
            var returnValue = 0;
            try
            {
                if (upgradeRequired) {
                    application.PreMigration();
                }
                WindowsLogicConfiguration windowsConfig = application.CreateConfiguration();
                if (upgradeRequired) {
                    application.PostMigration();
                }

                var updateExitCode = App.EvaluateIfRelease(() => application.CheckUpdateAvailable(windowsConfig.VersionUpdateLogic) ? 99 : 0);
                if (updateExitCode != 0) return updateExitCode;

                application.Start(windowsConfig);
            }
            catch (ApplicationException e)
            {
                Log.Error(e.Message);
            }

            return returnValue;
        }

        private static int RunAsRegular(IEnumerable<string> args)
        {
            return WindowsCommandLineParser.Parse<ClientOptions, PlapOptions, PlapBackwardCompatibilityOptions, HeadlessOptions, UtilityOptions>(args, Console.Out).MapResultWithFirstIfNoVerb
            (
                (ClientOptions opts) => RunShared(new WindowsApplication(opts), "Running as normal application.", opts),
                (PlapOptions opts) => RunShared(new PlapApplication(), "Running as Windows SSO service.", opts),
                (PlapBackwardCompatibilityOptions opts) => RunShared(new PlapApplication(), "Running as Windows SSO service.", opts),
                (HeadlessOptions opts) => RunShared(new HeadlessApplication(), "Running as Headless service.", opts),
                (UtilityOptions opts) => UtilityProgram(new WindowsApplication(), "Running as utility application.", opts),
                _ => -1
            );
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
        private static int RunAsProxy(IEnumerable<string> args)
        {
            WindowsProxyAutoConfig.SaveCurrentInternetConfiguration();
            return WindowsCommandLineParser.Parse<ProxyOptions, UtilityOptions>(args, Console.Out).MapResultWithFirstIfNoVerb
            (
                (ProxyOptions opts) => RunShared(new ProxyApplication(opts), "Running as proxy application.", opts),
                (UtilityOptions opts) => UtilityProgram(new WindowsApplication(), "Running as utility application.", opts),
                _ => -1
            );
        }

        private static int UtilityProgram(IWindowsApplication baseApp, string startString, UtilityOptions options)
        {
            Console.WriteLine(startString);
            if (options.WaitForWindows) {
                Console.WriteLine("Waiting for Windows tray to load.");
                var wfwResult = WaitForShell.WaitForTrayLoaded(60000) ? 0 : -1;
                Console.WriteLine($"Windows tray found res '{wfwResult}'.");
                return wfwResult;
            }
            if (!string.IsNullOrEmpty(options.OpenProcess)) {
                Process.Start(new ProcessStartInfo() { FileName = options.OpenProcess, UseShellExecute = true });
                return 0;
            }

            if (!string.IsNullOrEmpty(options.Rdp)) {
                var rdpResult = StartRdp(options.Rdp);
                if (rdpResult != 0) {
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                }

                return rdpResult;
            }

            if (!string.IsNullOrEmpty(options.Ssh)) {
                var sshResult = StartSsh(options.Ssh);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return sshResult;
            }

            Console.WriteLine("No valid utility option found.");
            return -1;
        }

        private static int StartSsh(string uri)
        {
            var openSshPath = Environment.GetEnvironmentVariable("systemroot") + "\\sysnative\\openssh\\ssh.exe";
            if (!File.Exists(openSshPath)) {
                Console.WriteLine("ssh.exe is not installed");
                return -1;
            }

            if (uri.Length < 6) {
                Console.WriteLine("URI is too short");
                return -1;
            }

            var host = uri.Substring(6).Replace("/", "");
            Console.Write("Login As: ");
            var user = Console.ReadLine();
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user)) {
                Console.WriteLine("No valid parameters");
                return -1;
            }

            if (IsUnsafeSshArgument(host) || IsUnsafeSshArgument(user)) {
                Console.WriteLine("No valid parameters");
                return -1;
            }

            if (host.IndexOf(":") > 0) {
                var hostPort = host.Split(":");
                host = hostPort[0] + " -p " + hostPort[1];
            }

            try {
                var proc = Process.Start(new ProcessStartInfo() {
                    FileName = openSshPath, UseShellExecute = false, Arguments = user + "@" + host, CreateNoWindow = false,
                });
                proc?.WaitForExit();
            }
            catch (Exception e) {
                Console.WriteLine("Failed to create the process: " + e.Message);
                return -1;
            }

            return 0;
        }

        private static bool IsUnsafeSshArgument(string value)
        {
            return value.StartsWith("-") || value.Any(c => char.IsWhiteSpace(c) || c == '"');
        }

        private static int StartRdp(string uri)
        {
            var rdpPath = Environment.GetEnvironmentVariable("systemroot") + "\\system32\\mstsc.exe";
            if (!File.Exists(rdpPath)) {
                Console.WriteLine("mstsc.exe is not installed");
                return -1;
            }

            var parameters = RdpUriParser.Parser(uri);
            if (string.IsNullOrEmpty(parameters)) {
                Console.WriteLine("No valid parameters");
                return -1;
            }

            Process.Start(new ProcessStartInfo() { FileName = rdpPath, UseShellExecute = true, Arguments = parameters });
            return 0;
        }
    }
}
