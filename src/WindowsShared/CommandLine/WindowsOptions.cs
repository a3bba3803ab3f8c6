/*
 * Base options for Windows command lines: a -l/--loglevel value parsed case-insensitively into
 * LogLevel, and helpers that place a debug-level usage example ahead of any examples a subclass
 * adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using Shared.Debug;

namespace WindowsShared.CommandLine
{
    public class WindowsOptions
    {
        [Option('l', "loglevel", Required = false, HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")")]
        public string LogLevel { get; set; }
        
        public LogLevel GetParsedLogLevel()
        {
            // A missing or unknown value, such as "verbose", yields Trace rather than an error.
            return System.Enum.TryParse(LogLevel, true, out LogLevel parsedLogLevel) ? parsedLogLevel : Shared.Debug.LogLevel.Trace;
        }
        
         protected static IEnumerable<Example> CreateExamples<T>(IEnumerable<Example> additionalExamples = null)
            where T : WindowsOptions, new()
        {
            var result = WindowsExamples<T>().ToList();
            result.AddRange(additionalExamples ?? new List<Example>());
            return result;
        }

        protected static IEnumerable<Example> WindowsExamples<T>() where T : WindowsOptions, new()
        {
            List<Example> examples = new List<Example>();

            // Using new T() makes the sample command belong to the derived options type.
            examples.Add(new Example(
                "Use debug log level",
                new T { LogLevel = "debug" }));

            return examples;
        }
    }
}
