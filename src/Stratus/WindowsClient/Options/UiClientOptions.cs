/*
 * Holds the logging and UI pipe options shared by the verbs that serve a UI, on top of the common
 * Windows options.
 */
using CommandLine;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    /// <summary>
    /// Options of the modes that serve a UI: proxy and client.
    /// </summary>
    public abstract class UiClientOptions : WindowsOptions
    {
        [Option('n', "nologtofile", Required = false, HelpText = "Do not write the log file")]
        public bool NoLogToFile { get; set; }

        [Option('c', "logtoconsole", Required = false, HelpText = "Also write the log to the console")]
        public bool LogToConsole { get; set; }

        /// <summary>
        /// Holds the pipe name suffix; it stays null when -p is not given.
        /// </summary>
        [Option('p', "uipipe", Required = false, HelpText = "Serve the UI on the pipe evsatix.ui.<name> instead of evsatix.ui.global")]
        public string UiPipeArgs { get; set; }
    }
}
