/*
 * Extends the Windows command-line parser so that a parse result maps to one function per verb
 * type. When no verb was given, the first verb's function also runs, on default options. Both
 * public overloads build their verb dispatch on the library's MapResult. Each hands that dispatch,
 * together with a no-verb fallback, to Map, which chooses between them by the parser's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;

namespace WindowsShared.CommandLine
{
    public static class WindowsParserExtensions
    {
        /// <summary>
        /// A parsed verb goes to its function; no verb runs the first function with new options;
        /// a version or help request and every error write the help text to the output and give
        /// the not-parsed result.
        /// </summary>
        public static TResult MapResultWithFirstIfNoVerb<T1, T2, TResult>(this WindowsParser<object> parser,
            Func<T1, TResult> parsedFunc1, Func<T2, TResult> parsedFunc2, Func<IEnumerable<Error>, TResult> notParsedFunc)
            where T1 : new()
        {
            // The new() constraint on T1 is what lets the no-verb case build default options for
            // the first function.
            return Map(parser, () => parsedFunc1(new T1()), notParsedFunc,
                parsed => parsed.MapResult(parsedFunc1, parsedFunc2, notParsedFunc));
        }

        public static TResult MapResultWithFirstIfNoVerb<T1, T2, T3, T4, T5, TResult>(this WindowsParser<object> parser,
            Func<T1, TResult> parsedFunc1, Func<T2, TResult> parsedFunc2, Func<T3, TResult> parsedFunc3,
            Func<T4, TResult> parsedFunc4, Func<T5, TResult> parsedFunc5, Func<IEnumerable<Error>, TResult> notParsedFunc)
            where T1 : new()
        {
            return Map(parser, () => parsedFunc1(new T1()), notParsedFunc,
                parsed => parsed.MapResult(parsedFunc1, parsedFunc2, parsedFunc3, parsedFunc4, parsedFunc5, notParsedFunc));
        }

        private static TResult Map<TResult>(WindowsParser<object> parser, Func<TResult> firstFunc,
            Func<IEnumerable<Error>, TResult> notParsedFunc, Func<ParserResult<object>, TResult> parsedFunc)
        {
            switch (parser.Result)
            {
                case WindowsParsedResult.Success:
                    return parsedFunc(parser.InnerParsed);
                case WindowsParsedResult.NoVerb:
                    return firstFunc();
                default:
                    // The help text is written before the error handler runs, so the handler sees
                    // output that has already been written.
                    parser.Output.WriteLine(parser.HelpText);
                    // When the inner result is not NotParsed, for instance on a help or version
                    // request, the handler gets an empty error list rather than null.
                    var errors = parser.InnerParsed is NotParsed<object> notParsed ? notParsed.Errors : Enumerable.Empty<Error>();
                    return notParsedFunc(errors);
            }
        }
    }
}
