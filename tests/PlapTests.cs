/*
 * Drives PlapJsonRpcService directly, as the logon UI would call it, against a local sign-in
 * server on a free port. xUnit builds a new instance for each test, so every test has its own
 * server, which Dispose stops. Sign-ins follow a fixed order: request_initialize, wait for
 * check_initialize to report Initialized, request_login, then poll get_login_status until it
 * leaves Waiting. Tests change the settings object between calls to steer the provider and the
 * controller URL.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EvsaTixHost;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Config;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Cryptography;
using Shared.Service.Configurator;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Resources;
using Windows.Shared.UserSessionInfo;
using Xunit;

namespace EvsaTix.Tests;

/// <summary>
/// The PLAP RPC service built as PlapApplication builds it, over the logic stand-in and the
/// sign-in server stand-in.
/// </summary>
public class PlapTests : IDisposable
{
    /// <summary>
    /// Settings are held in memory and read through this object on each call, so assigning them in
    /// a test takes effect on the next service call. Provider starts as local, the one provider the
    /// sign-in server is given.
    /// </summary>
    private class Settings : ISettingsManager
    {
        public bool HasPendingVersionUpdate { get; set; }
        public string ControllerUrl { get; set; }
        public string Provider { get; set; } = "local";
    }

    private readonly SigninServer _signin;
    private readonly Settings _settings = new Settings();
    private readonly UserLoginContextHandler _sessions;
    private readonly PlapJsonRpcService _service;

    public PlapTests()
    {
        // The server offers only the local provider. alice signs in with a password alone, bob's
        // entry leads to TOTP on-boarding and carol's to an on-boarding the client rejects, as the
        // tests below show.
        _signin = new SigninServer(FreePort(), new[] { "local" }, new[] { "alice:secret", "bob:pw:totp", "carol:pw:sms" });
        _signin.Start();
        _settings.ControllerUrl = _signin.Url;

        var config = new AppConfiguration(_settings,
            new SecureStorage(new CertificateManager("EvsaTix"), new Keychain(ServiceConstants.ServiceKeychainTargetPrefix)));
        var actionCenter = new ActionCenter(new AlwaysAcceptShortcutHandler(), ClientType.Default);
        var logicFactory = new LogicFactory(config, null, actionCenter, new WindowsPlapVersionUpdateLogic(), ClientType.Default);
        var loginHandler = new PlapLoginHandler(actionCenter, new ConfiguratorManager(config));
        _sessions = new UserLoginContextHandler(new UserLoginContextFactory(new PlapPipeServiceListenerFactory(actionCenter), "ui.exe", "EvsaTix.exe"));
        _service = new PlapJsonRpcService(loginHandler, new ConfigureParser(_settings), _sessions);
        logicFactory.Start();
    }

    public void Dispose() => _signin.Dispose();

    /// <summary>
    /// Binding port 0 lets the system choose an unused loopback port; the listener is stopped right
    /// away so the sign-in server can bind it.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Eventually(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, about ten seconds, then asserts the condition once
        // more so a timeout fails the test.
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    private LoginContract SignIn(string username, string password)
    {
        // Any status beginning with Initializ passes, so the call may report initialization as
        // started or as already done.
        Assert.StartsWith("Initializ", _service.request_initialize(username, "CORP").Status);
        Eventually(() => _service.check_initialize(username, "CORP").Status == "Initialized");
        // Success here only means the login request was taken; Settled gives its outcome.
        Assert.True(_service.request_login(username, "CORP", password).Success);
        return Settled();
    }

    private LoginContract Settled()
    {
        // Waiting means the login is still in progress; the contract is read again once it has
        // changed.
        Eventually(() => _service.get_login_status().Status != "Waiting");
        return _service.get_login_status();
    }

    [Fact]
    public void SignInConnectsAndTheSameUserIsAlreadyLoggedIn()
    {
        Assert.True(_service.check_config().Success);

        var contract = SignIn("alice", "secret");

        Assert.Equal(("Success", ""), (contract.Status, contract.Error));
        Assert.Equal("ConnectedFull", _service.get_status().Status);
        // alice is already signed in, and ALICE in domain corp counts as the same user, so user
        // and domain are matched without regard to case.
        Assert.Equal("AlreadyLoggedIn", _service.request_initialize("ALICE", "corp").Status);
        Assert.True(_service.request_logout().Success);
        Assert.Equal("Disconnected", _service.get_status().Status);
    }

    [Theory]
    [InlineData("alice", "wrong", "local", "Error", "Invalid username or password.")]
    [InlineData("alice", "secret", "radius", "Error", "Unsupported provider.")]
    [InlineData("carol", "pw", "local", "ErrorOnboarding", "On-boarding not supported.")]
    public void FailedSignInsReportTheirError(string username, string password, string provider, string status, string error)
    {
        // The provider is changed before sign-in; with radius, which the server does not offer,
        // the login fails with Unsupported provider.
        _settings.Provider = provider;

        var contract = SignIn(username, password);

        Assert.Equal((status, error), (contract.Status, contract.Error));
        Assert.Equal("Disconnected", _service.get_status().Status);

        // Setting the provider back and signing alice in shows that a failed sign-in leaves the
        // service able to connect.
        _settings.Provider = "local";
        Assert.Equal("Success", SignIn("alice", "secret").Status);
    }

    [Fact]
    public void OnboardingShowsTheSecretAndBarcodeAndChecksThePin()
    {
        var contract = SignIn("bob", "pw");
        Assert.Equal("OnboardingRequired", contract.Status);
        Assert.StartsWith("Qk", contract.OnboardingImage);
        var pin = Totp.Code(contract.OnboardingSecret, DateTime.UtcNow);

        // Adding 1 modulo 1000000 and padding to six digits always gives a wrong code, e.g. 123456
        // becomes 123457 and 999999 becomes 000000.
        Assert.True(_service.request_onboarding(((int.Parse(pin) + 1) % 1000000).ToString("D6")).Success);
        // Settled is read twice, and both reads are expected to give the same settled error for
        // the wrong code.
        Assert.Equal(("Error", "Invalid one-time password."), (Settled().Status, Settled().Error));

        // The correct code from the same secret must still be accepted after the failed try.
        Assert.True(_service.request_onboarding(pin).Success);
        Assert.Equal("Success", Settled().Status);
    }

    [Fact]
    public void AnotherUsersActiveSessionBlocksInitializeLoginAndLogout()
    {
        SignIn("alice", "secret");
        var windowsUser = new WindowsUser("dave", "CORP");
        // A Windows session of another user, dave, makes the service refuse initialize, login and
        // logout until that session is removed.
        _sessions.NewSessionUser(windowsUser);

        Assert.Equal("OtherUserLoggedIn", _service.request_initialize("bob", "CORP").Status);
        Assert.False(_service.request_login("bob", "CORP", "pw").Success);
        Assert.False(_service.request_logout().Success);

        _sessions.RemovedSessionUser(windowsUser);
        Assert.True(_service.request_logout().Success);
    }

    [Fact]
    public void UnreachableSignInServerAndMissingConfigAreReported()
    {
        // Waits for initialization against the working server before pointing the URL at port 1 on
        // loopback, where the test expects nothing to listen.
        Eventually(() => _service.check_initialize("alice", "CORP").Status == "Initialized");
        _settings.ControllerUrl = "http://127.0.0.1:1/";

        Assert.Equal("Error", SignIn("alice", "secret").Status);
        // The failed connection is expected to show up, after a while, among the errors get_status
        // reports.
        Eventually(() => _service.get_status().Errors.Any());

        // With no controller URL, both the configuration check and the LDAP check must report
        // failure.
        _settings.ControllerUrl = null;
        Assert.False(_service.check_config().Success);
        Assert.False(_service.check_ldap_connection(false).Success);
    }
}
