using System;
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// The library's sentences with the headings that WindowsCommandLineParser looks for: the
    /// usage section is headed "EXAMPLES:" and the errors section "ERRORS(S):".
    /// </summary>
    public class WindowsSentenceBuilder : SentenceBuilder
    {
        private static readonly SentenceBuilder Default = Create();

        public override Func<string> RequiredWord => Default.RequiredWord;
        public override Func<string> OptionGroupWord => Default.OptionGroupWord;
        public override Func<string> ErrorsHeadingText => () => "ERRORS(S):";
        public override Func<string> UsageHeadingText => () => "EXAMPLES:";
        public override Func<bool, string> HelpCommandText => Default.HelpCommandText;
        public override Func<bool, string> VersionCommandText => Default.VersionCommandText;
        public override Func<Error, string> FormatError => Default.FormatError;
        public override Func<IEnumerable<MutuallyExclusiveSetError>, string> FormatMutuallyExclusiveSetErrors =>
            Default.FormatMutuallyExclusiveSetErrors;
    }
}
