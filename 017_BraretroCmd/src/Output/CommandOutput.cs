
/*
 * Data contract that wraps one command's name, arguments, result and messages for serialization.
 * The name is left out of the output while it is null.
 */
namespace Braretro.Cmd.Output
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class CommandOutput
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; private set; }
        [DataMember(Name = "arguments")]
        public string[] Arguments { get; private set; }
        [DataMember(Name = "result")]
        public Result Result { get; set; }
        [DataMember(Name = "messages")]
        public List<string> Messages { get; private set; }

        public CommandOutput(string command, string[] arguments, Result result, List<string> messages = null)
        {
            Name = command;
            Arguments = arguments;
            Result = result;

            // A null or omitted messages list becomes a new empty list, so Messages is never null
            // after construction and serializes as an empty array.
            if (messages == null)
            {
                messages = new List<string>();
            }
            Messages = messages;
        }
    }
}
