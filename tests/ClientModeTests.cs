/*
 * Runs the Windows client end to end in two modes. The first test calls the program's Main with
 * the proxy verb and checks what it logs to the console. The second starts the full application
 * with the websocket option, wiring the action center, configuration and logic factory by hand. It
 * then talks JSON-RPC to the client over the socket as a UI would, until closing the socket ends
 * the client.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.Config;
using Shared.Client.Logic;
using Shared.Client.Logic.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Xunit;

namespace EvsaTix.Tests;

public class ClientModeTests
{
    /// <summary>
    /// Reads what one receive call delivers, at most 4096 bytes, and decodes it as UTF-8, which is
    /// enough for the short replies these tests expect.
    /// </summary>
    private static async Task<string> Receive(ClientWebSocket socket)
    {
        var buffer = new byte[4096];
        var result = await socket.ReceiveAsync(buffer, default);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    [Fact]
    public void ProxyWithoutDeviceIdLogsItAndEnds()
    {
        // Console.Out is process wide, so it is swapped for a writer and restored in finally even
        // when the call throws. The assembly runs its tests one at a time, so no other test writes
        // to it meanwhile.
        var output = new System.IO.StringWriter();
        var consoleOut = Console.Out;
        Console.SetOut(output);
        try
        {
            // The proxy run is expected to end with exit code 0 even though it finds no device ID
            // and logs an error.
            Assert.Equal(0, UtilityTests.Call("Main", (object)new[] { "proxy", "--nologtofile", "--logtoconsole" }));
        }
        finally
        {
            Console.SetOut(consoleOut);
        }

        Assert.Contains("[Info] Running as proxy application.", output.ToString());
        Assert.Contains("[Error] Device ID not found. Please re-install.", output.ToString());
    }

    [Fact]
    public async Task WebsocketServesTheUiAndTheClientEndsWhenItCloses()
    {
        var actionCenter = new ActionCenter(new AlwaysAcceptShortcutHandler(), ClientType.Default);
        var config = new AppConfiguration(new SettingsManager(), null)
        {
            SystemInformationProvider = new SystemInformationProvider(new RegistryFirstWmicBackup())
        };
        var windowsConfig = new WindowsLogicConfiguration
        {
            ActionCenter = actionCenter, AppConfiguration = config,
            LogicFactory = new LogicFactory(config, null, actionCenter, new NullVersionUpdateLogic(), ClientType.Default)
        };
        // Start blocks while the client runs, so it goes to a pool task; the last assertion checks
        // that this task finishes.
        var client = Task.Run(() => new WindowsApplication(new ClientOptions { Websocket = true }).Start(windowsConfig));

        var socket = new ClientWebSocket();
        // Retries while the server starts: each failed connect gets a new ClientWebSocket and a
        // 100 ms pause. The filter lets the 51st failure (i = 50) escape and fail the test, about
        // five seconds in.
        for (var i = 0; socket.State != WebSocketState.Open; i++)
        {
            try { await socket.ConnectAsync(new Uri("ws://127.0.0.1:29000"), default); }
            catch (WebSocketException) when (i < 50) { socket = new ClientWebSocket(); Thread.Sleep(100); }
        }
        // The server speaks first: its first message must contain a ready_state field before any
        // request is sent.
        Assert.Contains("\"ready_state\"", await Receive(socket));
        await socket.SendAsync(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"get_status\"}"), WebSocketMessageType.Text, true, default);
        // The reply must echo id 7 and report the status as Disconnected with exactly one error
        // about the controller URL.
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":7,\"result\":{\"status\":\"Disconnected\",\"errors\":[\"Controller URL is not configured\"]}}", await Receive(socket));

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
        // WhenAny yields the client task only if it completes within 5 seconds of the close;
        // otherwise the delay task wins and Assert.Same fails.
        Assert.Same(client, await Task.WhenAny(client, Task.Delay(5000)));
    }
}
