/*
 * Options of the utility verb, which runs one helper task and exits: waiting for the tray, opening
 * a file or program, or starting a remote desktop or SSH client from a URI. Each task has its own
 * option. The help shows one example each for the wait, RDP and SSH tasks.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    [Verb("utility", HelpText = "Run a helper task and exit")]
    public class UtilityOptions : WindowsOptions
    {
        [Option('w', "waitforwindows", Required = false, HelpText = "Wait up to 60 seconds for the Windows tray")]
        public bool WaitForWindows { get; set; }

        [Option('o', "open", Required = false, HelpText = "Open a file or program")]
        public string OpenProcess { get; set; }

        [Option('r', "rdp", Required = false, HelpText = "Start mstsc.exe for an rdp:// URI")]
        public string Rdp { get; set; }

        [Option('s', "ssh", Required = false, HelpText = "Start ssh.exe for an ssh://host[:port] URI")]
        public string Ssh { get; set; }

        [Usage]
        public static IEnumerable<Example> Examples => CreateExamples<UtilityOptions>(new List<Example>
        {
            new Example("Wait for the Windows tray", new UtilityOptions { WaitForWindows = true }),
            new Example("Open a remote desktop", new UtilityOptions { Rdp = "rdp://full%20address=s:host" }),
            new Example("Open an SSH session", new UtilityOptions { Ssh = "ssh://host:22" })
        });
    }
}
