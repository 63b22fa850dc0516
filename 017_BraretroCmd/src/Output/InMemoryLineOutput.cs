/*
 * LineOutput that records each written message in a list instead of printing it, and exposes that
 * same list through Messages.
 */
namespace Braretro.Cmd.Output
{
    using System.Collections.Generic;

    public class InMemoryLineOutput : LineOutput
    {
        private readonly List<string> _messages = new List<string>();

        public override List<string> Messages
        {
            get { return _messages; }
        }

        public override void Output(string content, params object[] objs)
        {
            // Null content is ignored, and formatting runs only when arguments are given. Output
            // and OutputLine each add one entry, so the list records no line breaks.
            if (content != null)
            {
                string result = objs.Length > 0 ? string.Format(content, objs) : content;
                _messages.Add(result);
            }
        }

        public override void OutputLine(string content, params object[] objs)
        {
            if (content != null)
            {
                string result = objs.Length > 0 ? string.Format(content, objs) : content;
                _messages.Add(result);
            }
        }

        public override void OutputLineNoFormatting(string line)
        {
            // Adds the line exactly as given, with no null check.
            _messages.Add(line);
        }
    }
}
