/*
 * Defines the command objects a parsed script is made of. Each subclass holds the arguments of one
 * statement and rebuilds its text through ToString. The base Command carries indentation and
 * variables that the code building the commands sets afterwards. BraretroScriptException turns a
 * failed Return into an exception that uses the failure's message, and CommandResult gathers what
 * one command read, printed and failed with, together with the images it used.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Braretro.Cmd.Images;
using Braretro.Cmd.Isolation;

namespace Braretro.Cmd.BraretroScript
{
    /// <summary>
    /// Thrown for a failed script step; the base message comes from the failure's ErrorMsg, and the
    /// whole failure stays reachable through TheFailure.
    /// </summary>
    public class BraretroScriptException : Exception
    {
        public readonly Return TheFailure;

        public BraretroScriptException(Return failure)
        : base(failure.ErrorMsg)
        {
            this.TheFailure = failure;
        }
    }

    /// <summary>
    /// Plain holder for one command's input text, its captured output and error, and the downloaded
    /// images it ran with.
    /// </summary>
    public class CommandResult
    {
        public string Input { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
        public DownloadedImages[] UsingImages { get; set; }
    }

    /// <summary>
    /// Common base of every script command; no subclass constructor sets Indentation or Variables,
    /// so whoever builds a command must assign them.
    /// </summary>
    public abstract class Command
    {
        public int Indentation { get; set; }
        public Dictionary<string, string> Variables { get; set; }
    }

    public class LayerCommand : Command
    {
        public List<Image> Images { get; private set; }

        public LayerCommand(List<Image> images)
        {
            Images = images;
        }

        /// <summary>
        /// Renders "layer" and then each image's ToString, separated by single spaces; an empty
        /// list leaves just "layer " with a trailing space.
        /// </summary>
        public override string ToString()
        {
            return "layer " + string.Join(" ", Images);
        }

    }

    public class RequireCommand : Command
    {
        public List<Requirement> Requirements { get; private set; }

        public RequireCommand(List<Requirement> reqs)
        {
            Requirements = reqs;
        }

        public override string ToString()
        {
            // Requirements are separated by a comma and a space, unlike the space-separated image
            // lists.
            return "require " + string.Join(", ", Requirements);
        }
    }

    public class UsingCommand : Command
    {
        public List<Image> Images { get; private set; }

        public UsingCommand(List<Image> images)
        {
            Images = images;
        }

        public override string ToString()
        {
            return "using " + string.Join(" ", Images);
        }
    }

    public class OutputCommand : Command
    {
        public bool Interpreted { get; private set; }
        public CommandLine Cmd { get; private set; }

        public OutputCommand(bool interpreted, CommandLine cmd)
        {
            Interpreted = interpreted;
            Cmd = cmd;
        }

        public override string ToString()
        {
            // Interpreted is not part of the text, so an interpreted command and a plain one with
            // the same line print the same.
            return "cmd " + Cmd.ToString();
        }
    }

    public class CopyCommand : Command
    {
        public string Source { get; private set; }
        public string Destination { get; private set; }

        public CopyCommand(string source, string destination)
        {
            Source = source;
            Destination = destination;
        }

        public override string ToString()
        {
            return "copy " + Source + " " + Destination;
        }
    }
    class BatchCommand : Command
    {
        public  List<OutputCommand> Content { get; private set; }

        public BatchCommand(List<OutputCommand> content)
        {
            Content = content;
        }

        public override string ToString()
        {
            // Each child is put on its own line behind a tab; for two children a and b this gives
            // "batch\n\tcmd a\n\tcmd b".
            var contentString = string.Join("\n", Content.Select(c => "\t" + c.ToString()).ToArray());
            return "batch" + "\n" + contentString;
        }
    }

    public class StartupCommand : Command
    {
        public enum StartupType
        {
            File
        }
        public string Trigger { get; private set; }
        public StartupType Type { get; private set; }
        public List<CommandLine> Cmds { get; private set; }
        public bool Interpreted { get; private set; }

        /// <summary>
        /// Form without a trigger, so Trigger stays null and is left out of ToString.
        /// </summary>
        public StartupCommand(bool interpreted, List<CommandLine> cmds)
        {
            Type = StartupType.File;
            Interpreted = interpreted;
            Cmds = cmds;
        }

        /// <summary>
        /// Form with a trigger, which is always marked as not interpreted.
        /// </summary>
        public StartupCommand(string trigger, List<CommandLine> cmds)
        {
            Type = StartupType.File;
            Interpreted = false;
            Trigger = trigger;
            Cmds = cmds;
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            result.Append("startup ");
            // The enum name is lower-cased, so File prints as "file".
            result.AppendFormat("{0} ", Type.ToString().ToLower());
            if (!string.IsNullOrEmpty(Trigger))
            {
                result.AppendFormat("{0}=", Trigger);
            }
            // Example: trigger "t" with commands a and b gives "startup file t=a, b"; with one
            // command both branches yield the same text, and an empty list leaves "startup file ".
            // Cmds must be non-null here because Count is read.
            if (Cmds.Count == 1)
            {
                result.Append(Cmds[0].ToString());
            }
            else if (Cmds.Count > 1)
            {
                result.Append(string.Join(", ", Cmds));
            }
            return result.ToString();
        }
    }

    public class KeyValueCommand : Command
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public KeyValueCommand()
        {
        }

        public KeyValueCommand(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public override string ToString()
        {
            // A null or empty value prints as a bare "key=" with no quotes.
            if (string.IsNullOrEmpty(Value))
            {
                return Key + "=";
            }
            // Inner quotes are doubled, so key k with value say "hi" gives k="say ""hi""".
            return Key + "=\"" + Value.Replace("\"", "\"\"") + "\"";
        }
    }

    public class EnableCommand : Command
    {
        public string Property { get; private set; }

        public EnableCommand(string property)
        {
            Property = property;
        }

        public override string ToString()
        {
            return "enable " + Property;
        }
    }

    public class DisableCommand : Command
    {
        public string Property { get; private set; }

        public DisableCommand(string property)
        {
            Property = property;
        }

        public override string ToString()
        {
            return "disable " + Property;
        }
    }

    public class ForceDisableCommand : Command
    {
        public string Property { get; private set; }

        public ForceDisableCommand(string property)
        {
            Property = property;
        }

        public override string ToString()
        {
            return "force disable " + Property;
        }
    }

    public class WorkDirCommand : Command
    {
        public string Dir { get; private set; }

        public WorkDirCommand(string dir)
        {
            Dir = dir;
        }

        public override string ToString()
        {
            return "workdir " + Dir;
        }
    }

    public class SetWorkDirCommand : Command
    {
        public string Dir { get; private set; }

        public SetWorkDirCommand(string dir)
        {
            Dir = dir;
        }

        public override string ToString()
        {
            return "setworkdir " + Dir;
        }
    }

    public class RouteCommand : Command
    {
        public enum RouteAction
        {
            Add,
            Block
        }

        public enum RouteOption
        {
            PreResolveHostNames
        }

        public enum RouteProtocol
        {
            Tcp,
            Udp,
            Pipe,
            Ip
        }

        public RouteAction Action { get; private set; }
        public IEnumerable<RouteProtocol> Protocols { get; private set; }
        public IEnumerable<string> Mappings { get; private set; }
        public RouteCommand(RouteAction action, IEnumerable<RouteProtocol> protocols, IEnumerable<string> mappings)
        {
            Action = action;
            Protocols = protocols;
            Mappings = mappings;
        }

        public override string ToString()
        {
            // Enum values print by member name, so Add with Tcp and Udp and mappings a and b gives
            // "route Add Tcp, Udp a b"; a null list becomes an empty string, but both separating
            // spaces remain.
            return "route " + Action + " " + (Protocols != null ? string.Join(", ", Protocols) : "") + " " + (Mappings != null ? string.Join(" ", Mappings) : "");
        }
    }

    public class ImportCommand : Command
    {
        public ImportType ImportType { get; private set; }
        public string File { get; private set; }

        public ImportCommand(ImportType importType, string file)
        {
            ImportType = importType;
            File = file;
        }

        public override string ToString()
        {
            // ImportType is not written out, so two imports of the same file with different types
            // print alike.
            return "import " + File;
        }
    }

    public class IsolateCommand : Command
    {
        /// <summary>
        /// A public field rather than a property; ToString dereferences it, so it must be set
        /// before the command is rendered.
        /// </summary>
        public IsolationSettingOverride Iso;

        public IsolateCommand(IsolationSettingOverride isoOverride)
        {
            this.Iso = isoOverride;
        }

        public override string ToString()
        {
            // Type and isolation are lower-cased with the invariant culture, giving "isolate
            // type:value isolation".
            return "isolate " + Iso.Type.ToString().ToLowerInvariant() + ":" + Iso.Value + " " + Iso.Isolation.ToString().ToLowerInvariant();
        }
    }

    public class SyncCommand : Command
    {
        public readonly bool Enabled;
        public readonly string Path;

        public SyncCommand(bool enabled, string path)
        {
            Enabled = enabled;
            Path = path;
        }

        public override string ToString()
        {
            // Example: enabled with path p prints "sync enabled for 'p'".
            return string.Format("sync {0} for '{1}'", Enabled ? "enabled" : "disabled", Path);
        }
    }

    public class ShellExtensionCommand : Command
    {
        public string IID { get; private set; }
        public string DllPath { get; private set; }
        public IEnumerable<string> AdditionalFiles { get; private set; }

        public ShellExtensionCommand(string iid, string dllPath, IEnumerable<string> additionalFiles)
        {
            IID = iid;
            DllPath = dllPath;
            AdditionalFiles = additionalFiles;
        }

        public override string ToString()
        {
            // A null AdditionalFiles becomes an empty string, which leaves a trailing space after
            // the DLL path.
            return "shellextension " + IID + " " + DllPath + " " + (AdditionalFiles != null ? string.Join(" ", AdditionalFiles) : "");
        }
    }
}
