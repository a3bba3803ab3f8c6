/*
 * Tests the client's update flow: the start-up check for a pending update, the headless trigger
 * that downloads and verifies an installer in the background, and the helper that runs an
 * installer and judges its exit code. Script writes a small shell script named installer.exe into
 * a fresh temporary folder so that a real process can be started on Unix.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EvsaTixHost;
using Shared.Client.Config;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Resources;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.Updater;
using Xunit;

namespace EvsaTix.Tests;

public class UpdateTests
{
    private static string Script(string body)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "installer.exe");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // The script is started as a process, so it needs the owner-execute bit set.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void PendingUpdateAtStartNeedsTheInstallerAndTheUpdaterService()
    {
        // The installer path does not exist, so the first check fails with the start error.
        var settings = new SettingsManager { HasPendingVersionUpdate = true, UpdateExecutableName = "/missing/installer.exe" };
        var actionCenter = new ActionCenter(new AlwaysAcceptShortcutHandler(), ClientType.Default);
        var updateLogic = new WindowsVersionUpdateLogic(settings, actionCenter, ProgramPaths.TempEvsaTixPath);
        var application = new WindowsApplication();

        Assert.False(application.CheckUpdateAvailable(updateLogic));
        Assert.Equal(DisplayMessages.ClientUpdateStartError, actionCenter.Errors.Last());

        // Once an installer exists and exits with 0, the check still fails, and the last error is
        // now the service error.
        settings.UpdateExecutableName = Script("exit 0");
        Assert.False(application.CheckUpdateAvailable(updateLogic));
        Assert.Equal(DisplayMessages.ClientUpdateServiceError, actionCenter.Errors.Last());
    }

    [Fact]
    public void ServiceUpdateRefusesASecondTriggerAndIsReadyAgainAfterAFailure()
    {
        using var server = new SigninServer(PlapTests.FreePort(), new[] { "local" }, new string[0], Script("exit 0"));
        server.Start();
        var updateLogic = new WindowsHeadlessVersionUpdateLogic();

        // Unsigned: the verification fails, so the logic takes a trigger again.
        Assert.True(updateLogic.TriggerVersionUpdate(server.Url + "installer/installer.exe"));
        // The first download is still in progress, so a second trigger is refused straight away.
        Assert.False(updateLogic.TriggerVersionUpdate(server.Url + "installer/installer.exe"));
        // SpinUntil retries for up to 5000 ms until a trigger is accepted again, which happens
        // once the unsigned download has failed verification.
        Assert.True(SpinWait.SpinUntil(() => updateLogic.TriggerVersionUpdate(server.Url + "missing/installer.exe"), 5000));
        // The earlier download was saved as installer.exe in the system temp folder.
        Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "installer.exe")));
        Assert.True(SpinWait.SpinUntil(() => updateLogic.TriggerVersionUpdate(server.Url + "installer/installer.exe"), 5000));
    }

    [Fact]
    public void InstallerExitCodeDecidesSuccess()
    {
        // A true result means the process ran, and the exit code is reported through exitCode.
        // VerifyExitCode rejects 3.
        Assert.True(InstallerUtils.RunInstaller(Script("exit 3"), out var exitCode));
        Assert.Equal(3, exitCode);
        Assert.False(InstallerUtils.VerifyExitCode(exitCode));

        // A path that cannot be started gives false and an exit code of -1.
        Assert.False(InstallerUtils.RunInstaller("/missing/installer.exe", out exitCode));
        Assert.Equal(-1, exitCode);
    }
}
