/*
 * Declares the plap verb and its hidden alias sso. Both take only the common Windows options, and
 * the alias is left out of the help listing.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    [Verb("plap", HelpText = "Run as Windows sign-in (PLAP) service")]
    public class PlapOptions : WindowsOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples => CreateExamples<PlapOptions>();
    }

    /// <summary>
    /// The earlier name of the plap verb.
    /// </summary>
    [Verb("sso", Hidden = true, HelpText = "Run as Windows sign-in (PLAP) service")]
    public class PlapBackwardCompatibilityOptions : WindowsOptions
    {
    }
}
