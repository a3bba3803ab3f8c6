using System;
using System.Collections.Generic;
using System.Globalization;

namespace Stratus.WindowsClient.Utility
{
    public static class RdpUriParser {
        private const string StringParameter = "=s:";
        private const string IntegerParameter = "=i:";

        public static string Parser(string uri)
        {
            var prefix = "rdp://";
            // Only the length is checked; the first six characters are skipped whatever they are.
            if (uri.Length < prefix.Length) {
                Console.WriteLine("URI is too short.");
                return string.Empty;
            }

            var captures = uri.Substring(prefix.Length).TrimEnd('/').Split('&');
            var result = string.Empty;
            var prefixValue = string.Empty;
            var isValidParameter = false;
            foreach (var parameter in captures) {
                var paramPart = parameter.Split('=');
                // A value that itself contains '=' splits into more than two parts and is skipped.
                if ((paramPart.Length != 2) || !Parameters.ContainsKey(paramPart[0])) {
                    continue;
                }

                // The branch follows the =s: or =i: marker in the text, not the table's Type. A
                // string value is kept when the entry's Always is true, e.g.
                // "full%20address=s:host" gives "/v:host ".
                if (parameter.Contains(StringParameter)) {
                    prefixValue = parameter.Substring(
                        parameter.IndexOf(StringParameter) + StringParameter.Length,
                        parameter.Length - (parameter.IndexOf(StringParameter) + StringParameter.Length));
                    isValidParameter = Parameters[paramPart[0]].Always;
                } else if (parameter.Contains(IntegerParameter)) {
                    prefixValue = parameter.Substring(
                        parameter.IndexOf(IntegerParameter) + IntegerParameter.Length,
                        parameter.Length - (parameter.IndexOf(IntegerParameter) + IntegerParameter.Length));
                    // A value that is not numeric drops the pair.
                    if (!int.TryParse(prefixValue, NumberStyles.Integer, null, out var intValue)) {
                        continue;
                    }
                    // Entries with Always false act as flags: the switch is emitted without the
                    // number, and only when the value differs from MinValue, e.g.
                    // "use%20multimon=i:1" gives "/multimon " while "=i:0" gives nothing. Entries
                    // with Always true keep the number, e.g. "desktopwidth=i:1024" gives "/w:1024
                    // ".
                    isValidParameter = (Parameters[paramPart[0]].MinValue != intValue) || Parameters[paramPart[0]].Always;
                    prefixValue = Parameters[paramPart[0]].Always ? prefixValue : string.Empty;
                }

                if (isValidParameter) {
                    result += Parameters[paramPart[0]].Value + prefixValue + " ";
                }

                // Reset so one pair's value never carries into the next.
                isValidParameter = false;
                prefixValue = string.Empty;
            }

            return result;
        }

        static readonly IDictionary<string, MstscParameter> Parameters = new Dictionary<string, MstscParameter>()
        {
            {
                "full%20address", new MstscParameter()
                {
                    Value = "/v:",
                    Type = TypeCode.String,
                }
            },
            {
                "use%20multimon", new MstscParameter()
                {
                    Value = "/multimon",
                    MinValue = 0,
                    MaxValue = 1,
                    Always = false,
                }
            },
            {
                "gatewayhostname", new MstscParameter()
                {
                    Value = "/g:",
                    Type = TypeCode.String,
                }
            },
            {
                "screen%20mode%20id", new MstscParameter()
                {
                    Value = "/f",
                    MinValue = 1,
                    MaxValue = 2,
                    Always = false,
                }
            },
            {
                "desktopheight", new MstscParameter()
                {
                    Value = "/h:",
                    MinValue = 200,
                    MaxValue = 2048,
                    Always = true,
                }
            },
            {
                "desktopwidth", new MstscParameter()
                {
                    Value = "/w:",
                    MinValue = 200,
                    MaxValue = 2048,
                    Always = true,
                }
            },
            {
                "prompt%20for%20credentials%20on%20client", new MstscParameter()
                {
                    Value = "/prompt",
                    MinValue = 0,
                    MaxValue = 1,
                    Always = false,
                }
            }
        };

        /// <summary>
        /// Table entry. Value is the switch text, MinValue is the value that suppresses a
        /// flag-style entry, and Always decides whether the parsed value is appended; the defaults
        /// make an entry an always-emitted integer.
        /// </summary>
        private class MstscParameter
        {
            public string Value { get; set; }
            public TypeCode Type { get; set; } = TypeCode.Int32;
            public int MinValue { get; set; } = -1;
            public int MaxValue { get; set; } = -1;
            public bool Always { get; set; } = true;
        }
    }
}
