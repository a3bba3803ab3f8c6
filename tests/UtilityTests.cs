/*
 * Runs Program's utility verb and its RDP and SSH helpers against shell scripts. Each script
 * writes its own arguments to a sibling .args file. The constructor points the process-wide
 * systemroot variable at a per-test temporary folder and creates the scripts there. Because the
 * backslashes are part of the file names, no windows subfolder is ever created. RecordedArgs waits
 * for a script's .args file. Dispose restores Console.Out and deletes the folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Stratus.WindowsClient.Utility;
using Xunit;

namespace EvsaTix.Tests;

/// <summary>
/// The utility verb with stand-ins for mstsc.exe and ssh.exe: scripts at the paths the program
/// builds from %systemroot% (on Linux the backslashes are part of the file name).
/// </summary>
public class UtilityTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private string SystemRoot => Path.Combine(_folder, "windows");
    /// <summary>
    /// The SSH tests redirect the console, so the original writer is kept and restored in Dispose.
    /// </summary>
    private readonly TextWriter _consoleOut = Console.Out;

    public UtilityTests()
    {
        Environment.SetEnvironmentVariable("systemroot", SystemRoot);
        foreach (var name in new[] { @"system32\mstsc.exe", @"sysnative\openssh\ssh.exe" })
        {
            var path = SystemRoot + @"\" + name;
            // The script writes all of its arguments on one line into "$0.args", the script path
            // plus ".args".
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    public void Dispose()
    {
        Console.SetOut(_consoleOut);
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Finds a non-public static method of Program by name and invokes it, returning the boxed
    /// result. If no method has that name, the null-forgiving access throws.
    /// </summary>
    internal static object Call(string method, params object[] args) =>
        typeof(Stratus.WindowsClient.Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private string RecordedArgs(string name)
    {
        var path = SystemRoot + @"\" + name + ".args";
        // Polls up to 50 times at 100 ms, which is about 5 s, until the file exists and is not
        // empty, because the script may still be running when the call returns.
        for (var i = 0; i < 50 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++) Thread.Sleep(100);
        // Trim drops echo's newline and the parser's trailing space.
        return File.ReadAllText(path).Trim();
    }

    [Fact]
    public void RdpStartsMstscWithTheParsedParameters()
    {
        // The cast makes the string array a single argument to Main instead of being spread over
        // params.
        var result = Call("Main", (object)new[] { "utility", "--rdp", "rdp://full%20address=s:host.corp&desktopwidth=i:1280&screen%20mode%20id=i:2" });

        Assert.Equal(0, result);
        Assert.Equal("/v:host.corp /w:1280 /f", RecordedArgs(@"system32\mstsc.exe"));
    }

    [Theory]
    [InlineData("rdp://full%20address=s:h&gatewayhostname=s:gw&prompt%20for%20credentials%20on%20client=i:1", "/v:h /g:gw /prompt ")]
    [InlineData("rdp://desktopheight=i:200&use%20multimon=i:1&use%20multimon=i:0&screen%20mode%20id=i:1", "/h:200 /multimon ")]
    [InlineData("rdp://username=s:bob&full%20address&x=y=z/", "")]
    [InlineData("rdp:/", "")]
    [InlineData("rdp://desktopwidth=i:abc&desktopheight=i:&full%20address=s:h", "/v:h ")]
    public void RdpUriParserKeepsKnownParametersOnly(string uri, string expected)
    {
        // The rows show the mapping. Duplicate keys give /multimon once, from the value 1. Screen
        // mode 1 adds nothing, while screen mode 2 adds /f. Unknown keys, entries with no value or
        // an extra "=", and non-numeric or empty integers are all dropped.
        Assert.Equal(expected, RdpUriParser.Parser(uri));
    }

    [Theory]
    [InlineData("ssh://host:2222", "alice", 0, "alice@host -p 2222")]
    [InlineData("ssh://host", "", -1, "No valid parameters")]
    [InlineData("ssh://", "alice", -1, "No valid parameters")]
    [InlineData("ssh://host", "-oProxyCommand=x", -1, "No valid parameters")]
    [InlineData("ssh://host", "al ice", -1, "No valid parameters")]
    [InlineData("ssh://ho\"st", "alice", -1, "No valid parameters")]
    [InlineData("ssh:", "alice", -1, "URI is too short")]
    public void SshAsksForTheUserAndRefusesUnsafeArguments(string uri, string user, int expected, string expectedText)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        // StartSsh reads the user name from standard input. An empty name, a leading dash, a
        // space, or a quote in the host is refused with -1.
        Console.SetIn(new StringReader(user + "\n"));

        Assert.Equal(expected, Call("StartSsh", uri));
        // On success the ssh script's recorded arguments are checked. On failure the message
        // written to the console is checked.
        Assert.Contains(expectedText, expected == 0 ? RecordedArgs(@"sysnative\openssh\ssh.exe") : output.ToString());
    }
}
