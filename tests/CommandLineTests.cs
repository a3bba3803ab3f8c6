/*
 * Checks how WindowsCommandLineParser picks an options type by verb and how
 * MapResultWithFirstIfNoVerb maps it to a result. The results are small integers, so each
 * assertion tells which function ran and with which options.
 */
using System.IO;
using Stratus.WindowsClient.Options;
using WindowsShared.CommandLine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvsaTix.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Maps ProxyOptions to 1 without --uipipe and 2 with it, and UtilityOptions to 3 with -w and 4
    /// without. A parse that yields no options, such as help, version or an error, gives -1. The
    /// parser's text comes back in the returned string.
    /// </summary>
    private static (int Result, string Output) RunProxy(params string[] args)
    {
        var output = new StringWriter();
        var result = WindowsCommandLineParser.Parse<ProxyOptions, UtilityOptions>(args, output).MapResultWithFirstIfNoVerb(
            (ProxyOptions opts) => opts.UiPipeArgs == null ? 1 : 2,
            (UtilityOptions opts) => opts.WaitForWindows ? 3 : 4,
            _ => -1);
        return (result, output.ToString());
    }

    [Fact]
    public void VerbsRunTheirFunctionAndNoVerbRunsTheFirst()
    {
        // With no arguments no verb is given, so the first type, ProxyOptions, is used: RunProxy()
        // gives 1 and prints nothing.
        Assert.Equal((1, ""), RunProxy());
        Assert.Equal((2, ""), RunProxy("proxy", "--uipipe", "abc"));
        Assert.Equal((3, ""), RunProxy("utility", "-w"));
    }

    [Theory]
    [InlineData("--help", "  utility ", true)]
    [InlineData("bogus", "Verb 'bogus' is not recognized.", true)]
    [InlineData("proxy --bogus", "  -n, --nologtofile ", true)]
    [InlineData("--version", "--version", false)]
    public void HelpVersionAndErrorsPrintTheHelpAndGiveMinusOne(string args, string expected, bool fullHelp)
    {
        // Each case's words are split on spaces, so "proxy --bogus" becomes two arguments.
        var (result, output) = RunProxy(args.Split(' '));
        Assert.Equal(-1, result);
        // For --version the text must be non-empty yet must not contain "--version", so the
        // version text is printed in place of the help.
        Assert.Equal(fullHelp, output.Contains(expected));
        Assert.NotEmpty(output);
    }

    [Fact]
    public void RegularVerbsAreMappedInOrder()
    {
        var output = new StringWriter();
        var result = WindowsCommandLineParser.Parse<ClientOptions, PlapOptions, PlapBackwardCompatibilityOptions, HeadlessOptions, UtilityOptions>(
            new[] { "sso" }, output).MapResultWithFirstIfNoVerb(
            (ClientOptions _) => 1, (PlapOptions _) => 2, (PlapBackwardCompatibilityOptions _) => 3, (HeadlessOptions _) => 4,
            (UtilityOptions _) => 5, _ => -1);
        // "sso" is expected to select the third type, PlapBackwardCompatibilityOptions, whose
        // function gives 3.
        Assert.Equal(3, result);
    }
}
