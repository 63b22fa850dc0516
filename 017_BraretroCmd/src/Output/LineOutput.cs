/*
 * Abstract sink for command output. Subclasses implement the formatted and unformatted writes. By
 * default, the RPC-shaped overloads, marquees, events and wrapped lines fall back to those writes.
 * The defaults report a width of -1, no interactivity and an empty message list.
 */
namespace Braretro.Cmd.Output
{
    using System.Collections.Generic;

    public abstract class LineOutput
    {
        public virtual int ConsoleWidth
        {
            get { return -1; }
        }

        public virtual List<string> Messages
        {
            get { return new List<string>(); }
        }

        public virtual void Output(RpcOutput rpc)
        {
            // An RpcOutput without a message prints nothing, and its other fields are not used by
            // this default.
            if (rpc.Message != null)
            {
                this.Output(rpc.Message);
            }
        }
        public abstract void Output(string content, params object[] objs);

        public virtual void OutputLine(RpcOutput rpc)
        {
            if (rpc.Message != null)
            {
                OutputLine(rpc.Message);
            }
        }
        public abstract void OutputLine(string content, params object[] objs);
        public abstract void OutputLineNoFormatting(string line);

        public virtual IMarquee OutputMarquee(string content = null, params object[] objs)
        {
            // Without a real spinner, a non-empty message is printed once as a line. An
            // EmptyMarquee is returned so callers hold an IMarquee either way.
            if (!string.IsNullOrEmpty(content))
            {
                OutputLine(content, objs);
            }
            return new EmptyMarquee();
        }

        public virtual IMarquee OutputMarquee(RpcOutput rpc)
        {
            return this.OutputMarquee(rpc.Message);
        }
        
        /// <summary>
        /// An event for RPC readers (such as "tdrive-upload" with the uploaded item's name); plain
        /// output shows only its message, when it has one.
        /// </summary>
        public virtual void OutputEvent(string @event, string message = null, string value = null, string type = null,
            string url = null, string containerId = null, string hash = null, string name = null)
        {
            // Output(RpcOutput) is virtual, so a subclass that overrides it receives every event
            // field packed here.
            Output(new RpcOutput(message) { Event = @event, Value = value, Type = type, Url = url, ContainerId = containerId, Hash = hash, Name = name });
        }

        public virtual bool Interactive
        {
            get { return false; }
        }
        public virtual void OutputWrappedLine(string content, int firstIndentation, int subsequentIndentation = -1)
        {
            // This default ignores both indents and prints the content as a single line.
            OutputLine(content);
        }
    }
}
