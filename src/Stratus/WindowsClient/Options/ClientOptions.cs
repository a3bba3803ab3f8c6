/*
 * Declares the command-line options of the client verb: the shared UI options plus a switch that
 * serves the UI on a WebSocket instead of the pipe, with one help example.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Options
{
    [Verb("client", HelpText = "Run as normal application (default)")]
    public class ClientOptions : UiClientOptions
    {
        [Option('s', "websocket", Required = false, HelpText = "Serve the UI on the WebSocket 127.0.0.1:29000 instead of the pipe")]
        public bool Websocket { get; set; }

        [Usage]
        public static IEnumerable<Example> Examples => CreateExamples<ClientOptions>(new List<Example>
        {
            new Example("Serve the UI on the WebSocket", new ClientOptions { Websocket = true })
        });
    }
}
