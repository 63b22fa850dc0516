/*
 * Holds a trimmed command word and its parameter list. Parse reports a blank command as a failed
 * Return, while the constructor throws ArgumentException for it; ToString renders both as one
 * parenthesised, comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.BraretroScript
{
    public class CommandLine
    {
        public string Command { get; private set; }
        public List<string> Parameters { get; private set; }
        
        public static Return<CommandLine> Parse(string cmd, List<string> parameters = null)
        {
            // Trimming first means whitespace-only input counts as empty, so "   " fails and " run
            // " becomes "run".
            var trimmedCmd = cmd.Trim();

            if (string.IsNullOrEmpty(trimmedCmd))
            {
                return Return.Failed(Resources.Build_Command_Error_NoCommand);
            }
            
            return Return.Success(new CommandLine(trimmedCmd, parameters));
        }

        public CommandLine(string command, List<string> parameters)
        {
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("Expect non empty command");
            }
            Command = command;
            // A null argument becomes an empty list, so callers can enumerate Parameters without a
            // null check.
            Parameters = parameters ?? new List<string>();
        }

        public override string ToString()
        {
            var items = new List<string> { Command };
            if (Parameters != null)
            {
                items.AddRange(Parameters);
            }
            var sb = new StringBuilder();
            sb.Append("(");
            for (var i = 0; i < items.Count; i++)
            {
                if (i != 0)
                {
                    sb.Append(", ");
                }
                // Items containing a double quote get extra surrounding quotes; command copy with
                // parameters a and b"c prints as (copy, a, "b"c").
                if (items[i].Contains('\"'))
                    sb.AppendFormat("\"{0}\"", items[i]);
                else
                    sb.Append(items[i]);
            }
            sb.Append(")");

            return sb.ToString();
        }
    }
}
