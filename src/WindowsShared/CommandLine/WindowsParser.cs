/*
 * Carries one parse outcome from WindowsCommandLineParser: the mapped result, the library's raw
 * ParserResult, the prepared help text and the writer meant to print it. It does no work itself.
 */
using System.IO;
using CommandLine;

namespace WindowsShared.CommandLine
{
    public class WindowsParser<TResult>
    {
        public readonly WindowsParsedResult Result;
        public readonly ParserResult<TResult> InnerParsed;
        public readonly string HelpText;
        public readonly TextWriter Output;

        public WindowsParser(WindowsParsedResult result, ParserResult<TResult> parsedResult, string helpText, TextWriter output)
        {
            Result = result;
            InnerParsed = parsedResult;
            HelpText = helpText;
            Output = output;
        }
    }
}
