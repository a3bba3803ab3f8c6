/*
 * Parses command-line arguments into one of up to five option types with the CommandLineParser
 * library and builds help text for the result. Each Parse overload passes its types to one shared
 * Parser whose own help output is off. ParseGeneric maps the first parse error to a
 * WindowsParsedResult, and CreateHelp renders help with WindowsSentenceBuilder and then patches
 * headings, section breaks, example indentation and option dashes. The caller gets a WindowsParser
 * holding the result, the raw parse, the help string and the output writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommandLine;
using CommandLine.Text;

namespace WindowsShared.CommandLine
{
    public static class WindowsCommandLineParser
    {
        private const int MaxDisplayWidth = 200;
        private const string ExamplePostSuffix = "";

        public static WindowsParser<object> Parse<T1>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1));
        }

        public static WindowsParser<object> Parse<T1, T2>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2));
        }

        public static WindowsParser<object> Parse<T1, T2, T3>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3));
        }

        public static WindowsParser<object> Parse<T1, T2, T3, T4>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4));
        }

        public static WindowsParser<object> Parse<T1, T2, T3, T4, T5>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
        }

        private static WindowsParser<object> ParseArguments(IEnumerable<string> args, TextWriter output, params Type[] types)
        {
            ParserResult<object> parsed = 
                Parser.ParseArguments(args, types);
            return ParseGeneric(parsed, output);
        }

        private static WindowsParser<T> ParseGeneric<T>(ParserResult<T> parsed, TextWriter output)
        {
            // The result stays Success unless WithNotParsed runs its callback, which happens only
            // for a failed parse.
            WindowsParsedResult result = WindowsParsedResult.Success;

            parsed.WithNotParsed(errors =>
            {
                // Only the first error decides the result. A missing verb gives NoVerb and a
                // version request gives VersionRequested; anything else gives Error, including a
                // help request.
                var error = errors.First()?.Tag;
                if (error == ErrorType.NoVerbSelectedError)
                {
                    result = WindowsParsedResult.NoVerb;
                }
                else if( error == ErrorType.VersionRequestedError )
                {
                    result = WindowsParsedResult.VersionRequested;
                }
                else
                {
                    result = WindowsParsedResult.Error;
                }
            });

            string help = CreateHelp(parsed, result);

            return new WindowsParser<T>(result, parsed, help, output);
        }

        private static string CreateHelp<T>(ParserResult<T> parsed, WindowsParsedResult res)
        {
            var currentBuilder = SentenceBuilder.Create();
            var newBuilder = new WindowsSentenceBuilder();
            var helpText = HelpText.AutoBuild(parsed,
                current => 
                {
                    // Copies the auto-built settings onto a HelpText that takes its wording from
                    // WindowsSentenceBuilder and is 200 columns wide.
                    var updated = new HelpText(newBuilder)
                    {
                        Copyright = current.Copyright,
                        Heading = current.Heading,
                        AdditionalNewLineAfterOption = current.AdditionalNewLineAfterOption,
                        AddDashesToOption = current.AddDashesToOption,
                        MaximumDisplayWidth = MaxDisplayWidth,
                        AddEnumValuesToHelpText = current.AddEnumValuesToHelpText,
                    };
                   
                    return HelpText.DefaultParsingErrorsHandler(parsed, updated);
                }, 
                example => new Example(example.HelpText ?? "", example.Sample), true, MaxDisplayWidth);

            if (res == WindowsParsedResult.VersionRequested)
            {
                // A version request returns only the heading line as its output.
                return helpText.Heading;
            }
            
            // Swaps the default builder's usage heading for the Windows builder's heading.
            var helpString = helpText.ToString().Replace(currentBuilder.UsageHeadingText(), newBuilder.UsageHeadingText());
            helpString = NewLineFix(helpString, newBuilder);
            return HelpDashesFix(helpString);
        }
        
        private static string NewLineFix(string helpString, SentenceBuilder newBuilder)
        {
            helpString = helpString.Replace("ERRORS(S):", Environment.NewLine + newBuilder.ErrorsHeadingText());
            helpString = helpString.Replace("USAGE:", Environment.NewLine + newBuilder.UsageHeadingText());
            helpString = helpString.Replace("EXAMPLES:", Environment.NewLine + newBuilder.UsageHeadingText());
            helpString = ExamplesIndentFix(helpString, "EXAMPLES:");
            return helpString;
        }

        /// <summary>
        /// Indents example bodies. It takes the text from just after the heading up to the first
        /// blank line, and adds two spaces after each line ending in a colon, so a description line
        /// ending in ':' pushes the sample command below it in by two. It returns the input
        /// unchanged if the heading or the closing blank line is missing.
        /// </summary>
        private static string ExamplesIndentFix(string helpString, string exampleStartString)
        {
            int indexOfExample = helpString.IndexOf(exampleStartString, StringComparison.Ordinal);
            if (indexOfExample == -1)
            {
                return helpString;
            }
            var startIndex = indexOfExample + exampleStartString.Length;

            string examples = helpString.Substring(startIndex);
            var lastIndex = examples.IndexOf(Environment.NewLine + Environment.NewLine, StringComparison.Ordinal);
            if (lastIndex == -1)
            {
                return helpString;
            }

            var examplesPart = helpString.Substring(startIndex, lastIndex);
            var indentedExamples = examplesPart.Replace(":" + Environment.NewLine, ":" + Environment.NewLine + "  ");
            // Remove and Insert at the same start index swap the section in place. Note that
            // lastIndex is a length counted from startIndex.
            helpString = helpString.Remove(startIndex, lastIndex);
            helpString = helpString.Insert(startIndex, indentedExamples);
            return helpString;
        }

        /// <summary>
        /// Restores the option dashes the help text lacks. If any line holds a short and a long
        /// name, such as '  l, loglevel', each such line becomes '  -l, --loglevel', which is three
        /// columns wider. Help and version then get '--' plus a space, so they shift by the same
        /// three columns. Otherwise only help and version get '--', which replaces the two spaces
        /// after them so the columns stay put.
        /// </summary>
        private static string HelpDashesFix(string helpString)
        {
            Match match = Regex.Match(helpString, @"\n  ([a-z]), ([a-z]*)");
            if (match.Success)
            {
                helpString = Regex.Replace(helpString, @"\n  ([a-z]), ([a-z]*)", "\n  -$1, --$2");
                helpString = Regex.Replace(helpString, @"\n  (help)", "\n  --$1 ");
                helpString = Regex.Replace(helpString, @"\n  (version)", "\n  --$1 ");
            }
            else
            {
                helpString = Regex.Replace(helpString, @"\n  (help)  ", "\n  --$1");
                helpString = Regex.Replace(helpString, @"\n  (version)  ", "\n  --$1");
            }

            return helpString;
        }

        /// <summary>
        /// HelpWriter is null, so the library prints nothing itself and all help goes through the
        /// string built here.
        /// </summary>
        private static readonly Parser Parser = new Parser(settings => settings.HelpWriter = null);
    }
}
