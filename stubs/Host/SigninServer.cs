// Stands in for the sign-in server that the client logic asks at the controller URL (HTTP on
// 127.0.0.1). It knows users with passwords, some of whom must on-board first: with a TOTP secret
// and a blank placeholder JPEG as barcode, or with a kind the Windows sign-in cannot do. An
// installer file, when given, is served and offered as an update on each sign-in.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvsaTixHost;

public class SigninServer : IDisposable
{
    private const string BlankJpeg = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCAAIAAgDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD3+iiigD//2Q==";
    private readonly HttpListener _listener = new();
    private readonly string[] _providers;
    private readonly Dictionary<string, string[]> _users = new();
    private readonly Dictionary<string, string> _secrets = new();
    private readonly string _installerPath;

    /// <summary>
    /// Users are "name:password" or "name:password:kind", where kind is the on-boarding the user
    /// still needs ("totp", or any other kind).
    /// </summary>
    public SigninServer(int port, string[] providers, IEnumerable<string> users, string installerPath = null)
    {
        Url = $"http://127.0.0.1:{port}/";
        _providers = providers;
        _installerPath = installerPath;
        foreach (var user in users)
        {
            var parts = user.Split(':');
            _users[parts[0]] = parts;
        }
    }

    public string Url { get; }

    public void Start()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() =>
                {
                    try
                    {
                        Handle(context);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"signin: {e.Message}");
                    }
                });
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.Trim('/');
        var body = context.Request.HasEntityBody ? JsonNode.Parse(context.Request.InputStream)!.AsObject() : new JsonObject();
        Console.WriteLine($"signin: {path} {Redact(body)}");
        if (path.StartsWith("installer/") && _installerPath != null)
        {
            Reply(context, File.ReadAllBytes(_installerPath));
            return;
        }

        JsonNode answer = path switch
        {
            "setup" => new JsonObject { ["providers"] = new JsonArray(_providers.Select(p => (JsonNode)p).ToArray()) },
            "login" => Login((string)body["username"], (string)body["password"], (string)body["provider"]),
            "onboard" => Onboard((string)body["username"], (string)body["otp"]),
            _ => null
        };
        if (answer == null)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        Console.WriteLine($"signin: -> {answer.ToJsonString()}");
        Reply(context, Encoding.UTF8.GetBytes(answer.ToJsonString()));
    }

    private JsonObject Login(string username, string password, string provider)
    {
        if (username == null || !_users.TryGetValue(username, out var user) || user[1] != password)
        {
            return Errors("Invalid username or password");
        }
        if (!_providers.Contains(provider))
        {
            return Errors($"Provider '{provider}' is not offered");
        }
        if (user.Length < 3)
        {
            return Connected();
        }
        if (user[2] != "totp")
        {
            return new JsonObject { ["onboarding"] = new JsonObject { ["kind"] = user[2] } };
        }

        var secret = _secrets[username] = new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567", 16));
        return new JsonObject
        {
            ["onboarding"] = new JsonObject
            {
                ["kind"] = "totp", ["secret"] = secret, ["barcode"] = BlankJpeg,
                ["message"] = "Scan the barcode with an authenticator app and enter its code."
            }
        };
    }

    private JsonObject Onboard(string username, string otp)
    {
        if (username == null || !_secrets.TryGetValue(username, out var secret) || otp != Totp.Code(secret, DateTime.UtcNow))
        {
            return Errors("Invalid one-time password");
        }

        _users[username] = _users[username][..2];
        return Connected();
    }

    private JsonObject Connected()
    {
        var answer = new JsonObject { ["status"] = "connected" };
        if (_installerPath != null)
        {
            answer["updateUrl"] = Url + "installer/" + Path.GetFileName(_installerPath);
        }
        return answer;
    }

    private static JsonObject Errors(string message) => new() { ["errors"] = new JsonArray(message) };

    private static string Redact(JsonObject body)
    {
        var copy = body.DeepClone();
        if (copy["password"] != null) copy["password"] = "***";
        return copy.ToJsonString();
    }

    private static void Reply(HttpListenerContext context, byte[] data)
    {
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(data);
        context.Response.Close();
    }
}

/// <summary>
/// Time-based one-time passwords (RFC 6238): HMAC-SHA1, 30 seconds, 6 digits, base32 secret.
/// </summary>
public static class Totp
{
    public static string Code(string secret, DateTime utcNow)
    {
        var bits = string.Concat(secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes((long)(utcNow - DateTime.UnixEpoch).TotalSeconds / 30);
        Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0xF;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1000000).ToString("D6");
    }
}
