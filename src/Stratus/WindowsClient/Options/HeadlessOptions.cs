/*
 * Declares the headless verb, which takes only the common Windows options; its help shows the
 * generated examples.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    [Verb("headless", HelpText = "Run as headless Windows service")]
    public class HeadlessOptions : WindowsOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples => CreateExamples<HeadlessOptions>();
    }
}
