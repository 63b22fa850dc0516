/*
 * A LineOutput for machine consumption: plain-text output is dropped and each RpcOutput is written
 * to RawOutput as one JSON line, with marquees writing the same RpcOutput again as progress
 * messages update it.
 */
using System;
using Newtonsoft.Json;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Braretro.Common.Logging;
using Braretro.Cmd.Containers;

namespace Braretro.Cmd.Output
{
    public class RpcLineOutput : LineOutput
    {
        /// <summary>
        /// Matches text like "(45%; 10MB of 20MB)": group 1 is the percentage, and the optional
        /// part gives groups 3 and 4 for current and total size.
        /// </summary>
        private static readonly Regex ProgressParser = new Regex("\\((.*)\\%(; (.*) of (.*))?\\)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override void Output(string content, params Object[] objs)
        {
        }

        public override void Output(RpcOutput output)
        {
            RawOutput.WriteLine(JsonConvert.SerializeObject(output));
        }

        public override void OutputLine(string content, params Object[] objs)
        {
            // do nothing..
        }

        public override void OutputLineNoFormatting(string line)
        {
            // just drop these on the floor
        }

        public override void OutputLine(RpcOutput output)
        {
            RawOutput.WriteLine(JsonConvert.SerializeObject(output));
        }

        /// <summary>
        /// The initial state is written before the marquee is returned, so a consumer sees the
        /// event even if no progress follows.
        /// </summary>
        public override IMarquee OutputMarquee(RpcOutput output)
        {
            OutputLine(output);
            return new RpcMarquee(this, output);
        }

        public static void ApplyProgressToRcpMessage(String message, RpcOutput output)
        {
            Match matched = ProgressParser.Match(message);
            if (matched.Success)
            {
                output.Percentage = matched.Groups[1].Value;
                // When the text is only "(45%)" the size groups are empty, so the sizes become
                // null instead of empty strings.
                output.CurrentSize = String.IsNullOrEmpty(matched.Groups[3].Value) ? null : matched.Groups[3].Value;
                output.TotalSize = String.IsNullOrEmpty(matched.Groups[4].Value) ? null : matched.Groups[4].Value;
            }
        }

        public class RpcMarquee : IMarquee
        {
            private RpcLineOutput _strategy;
            private RpcOutput _output;

            public RpcMarquee(RpcLineOutput strategy, RpcOutput output)
            {
                _strategy = strategy;
                _output = output;
            }

            /// <summary>
            /// Each call changes the RpcOutput passed at construction and writes the whole object
            /// again, so successive lines show its updated fields.
            /// </summary>
            public bool Progress(string message)
            {
                ApplyProgressToRcpMessage(message, this._output);
                this._strategy.Output(this._output);
                return true;
            }

            public void Dispose()
            {
                // do nothing..
            }

            public static void AssertCompatibleParser(string message)
            {
            }
        }
    }
}
