/*
 * Declares the proxy verb with the shared UI options and generated help examples.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Options
{
    [Verb("proxy", HelpText = "Run as proxy application (default)")]
    public class ProxyOptions : UiClientOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples => CreateExamples<ProxyOptions>();
    }
}
