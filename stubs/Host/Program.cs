// Stand-in for the host programs that talk to EvsaTix; the role comes from the first argument or
// from the program's own file name:
//   signin PORT PROVIDERS USER... [--installer FILE]  the sign-in server (SigninServer.cs)
//   updater                     the update service: answers update(path) on evsatix.updater.service
//                               by starting that installer
//   client TARGET REQUEST...    the UI or sign-in screen: TARGET is a pipe name or ws://host:port;
//                               REQUEST is method or method=JSON-params; prints every message
//   totp SECRET                 prints the current code of an on-boarding secret
//   copied as mstsc.exe or ssh.exe: prints the arguments it was started with and appends them to
//                               args.txt beside itself
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using EvsaTixHost;

var self = Path.GetFileNameWithoutExtension(Environment.ProcessPath)!.ToLowerInvariant();
if (self is "mstsc" or "ssh")
{
    var line = $"{self} {string.Join(" ", args)}";
    Console.WriteLine(line);
    File.AppendAllText(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "args.txt"), line + Environment.NewLine);
    return 0;
}

switch (args.FirstOrDefault())
{
    case "signin":
        var installer = Array.IndexOf(args, "--installer");
        var users = args.Skip(3).Where((_, i) => installer < 0 || i + 3 < installer);
        using (var server = new SigninServer(int.Parse(args[1]), args[2].Split(','), users, installer < 0 ? null : args[installer + 1]))
        {
            server.Start();
            Console.WriteLine($"signin: listening on {server.Url}");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    case "updater":
        RunUpdater();
        return 0;
    case "client":
        return RunClient(args[1], args.Skip(2).ToArray());
    case "totp":
        Console.WriteLine(Totp.Code(args[1], DateTime.UtcNow));
        return 0;
    default:
        Console.WriteLine("Roles: signin PORT PROVIDERS USER... [--installer FILE] | updater | client TARGET REQUEST... | totp SECRET");
        return -1;
}

static void RunUpdater()
{
    Console.WriteLine("updater: serving evsatix.updater.service");
    while (true)
    {
        using var pipe = new NamedPipeServerStream("evsatix.updater.service", PipeDirection.InOut, 1);
        pipe.WaitForConnection();
        var reader = new StreamReader(pipe);
        var request = JsonNode.Parse(reader.ReadLine() ?? "{}")!;
        var started = false;
        if ((string)request["method"] == "update")
        {
            try
            {
                started = Process.Start((string)request["params"]![0]!) != null;
            }
            catch (Exception e)
            {
                Console.WriteLine($"updater: {e.Message}");
            }
        }
        Console.WriteLine($"updater: {request.ToJsonString()} -> {started}");
        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone(), ["result"] = started };
        pipe.Write(Encoding.UTF8.GetBytes(answer.ToJsonString() + "\n"));
        pipe.Flush();
    }
}

static int RunClient(string target, string[] requests)
{
    Func<string> receive;
    Action<string> send;
    if (target.StartsWith("ws://"))
    {
        var socket = new ClientWebSocket();
        socket.ConnectAsync(new Uri(target), default).Wait();
        send = text => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default).Wait();
        receive = () =>
        {
            var buffer = new byte[65536];
            var result = socket.ReceiveAsync(buffer, default).Result;
            return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, result.Count);
        };
    }
    else
    {
        var pipe = new NamedPipeClientStream(".", target, PipeDirection.InOut);
        pipe.Connect(5000);
        var reader = new StreamReader(pipe);
        send = text => { pipe.Write(Encoding.UTF8.GetBytes(text + "\n")); pipe.Flush(); };
        receive = reader.ReadLine;
    }

    var id = 0;
    foreach (var request in requests)
    {
        var parts = request.Split('=', 2);
        var message = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++id, ["method"] = parts[0], ["params"] = parts.Length > 1 ? JsonNode.Parse(parts[1]) : new JsonArray() };
        Console.WriteLine($"client: -> {message.ToJsonString()}");
        send(message.ToJsonString());
        string line;
        do
        {
            line = receive();
            Console.WriteLine($"client: <- {line}");
        } while (line != null && (int?)JsonNode.Parse(line)!["id"] != id);
        if (line == null) return -1;
    }
    return 0;
}
