/*
 * Outcome of command-line parsing: success, no verb, version request, or error.
 */
namespace WindowsShared.CommandLine
{
    public enum WindowsParsedResult
    {
        Success,
        NoVerb,
        VersionRequested,
        Error
    }
}
