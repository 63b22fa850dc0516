// Stand-in for the ManyConsole command framework (outside code, customised form, not served):
// a command with its names, options and argument rules, and the results a command returns
// before it runs. Option parsing is Mono.Options'.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Mono.Options;

namespace ManyConsole
{
    /// <summary>A message that stops a command before it runs.</summary>
    public class ResultMessage
    {
        public string Message { get; private set; }

        public ResultMessage(string message) { Message = message; }

        public ResultMessage(string format, params object[] args) : this(string.Format(format, args)) { }
    }

    /// <summary>A usage error: the command's help is shown after the message.</summary>
    public class ConsoleHelpError : ResultMessage
    {
        public ConsoleHelpError(string message) : base(message) { }

        public ConsoleHelpError(string format, params object[] args) : base(format, args) { }
    }

    public abstract class ConsoleCommand
    {
        private readonly OptionSet _options = new OptionSet();
        private readonly List<string> _requiredOptions = new List<string>();

        public string[] Names { get; private set; } = new string[0];
        public string OneLineDescription { get; private set; }
        public string LongDescription { get; private set; }
        /// <summary>Null allows any number of additional arguments.</summary>
        public int? RemainingArgumentsCount { get; private set; } = 0;
        public string RemainingArgumentsHelpText { get; private set; } = "";
        public bool ShowsCommandSummaryBeforeRunning { get; private set; } = true;
        /// <summary>A hidden command is left out of the list of commands.</summary>
        public bool Hidden { get; set; }

        public string[] OriginalArguments { get; internal set; }
        public string[] RemainingArgumentsBeforeDashDash { get; internal set; }
        public string[] RemainingArgumentsAfterDashDash { get; internal set; }

        public ConsoleCommand IsCommand(string command, string oneLineDescription = "", string longDescription = null)
        {
            return IsCommand(new[] { command }, oneLineDescription, longDescription);
        }

        public ConsoleCommand IsCommand(string[] commands, string oneLineDescription = "", string longDescription = null)
        {
            Names = commands;
            OneLineDescription = oneLineDescription;
            LongDescription = longDescription;
            return this;
        }

        public string GetCommand() { return Names.FirstOrDefault(); }

        public OptionSet GetActualOptions() { return _options; }

        /// <summary>An optional option is marked so in help; it is parsed as any other.</summary>
        public ConsoleCommand HasOption(string prototype, string description, Action<string> action, bool hidden = false, bool optional = false)
        {
            _options.Add(prototype, optional ? "(optional) " + description : description, action, hidden);
            return this;
        }

        /// <summary>A requested value makes the option required.</summary>
        public ConsoleCommand HasOption<T>(string prototype, string description, Action<T> action, bool hidden = false, bool requestedValue = false)
        {
            var name = prototype.Split('|').Last().TrimEnd('=', ':');
            if (requestedValue)
                _requiredOptions.Add(name);
            return HasOption(prototype, description, v =>
            {
                _requiredOptions.Remove(name);
                action(v == null ? default(T) : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(v));
            }, hidden);
        }

        public ConsoleCommand HasAdditionalArguments(int? count = 0, string helpText = "")
        {
            RemainingArgumentsCount = count;
            RemainingArgumentsHelpText = helpText;
            return this;
        }

        public ConsoleCommand AllowsAnyAdditionalArguments(string helpText = "")
        {
            return HasAdditionalArguments(null, helpText);
        }

        public ConsoleCommand SkipsCommandSummaryBeforeRunning()
        {
            ShowsCommandSummaryBeforeRunning = false;
            return this;
        }

        /// <summary>Checks the required options and the number of additional arguments.</summary>
        internal ResultMessage CheckArguments(string[] remainingArguments)
        {
            if (_requiredOptions.Count > 0)
                return new ConsoleHelpError("Missing option: --{0}", _requiredOptions[0]);
            if (RemainingArgumentsCount.HasValue && remainingArguments.Length != RemainingArgumentsCount.Value)
                return new ConsoleHelpError("Invalid number of arguments: expected {0}, got {1}.", RemainingArgumentsCount.Value, remainingArguments.Length);
            return null;
        }

        public virtual ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            return null;
        }

        public abstract int Run(string[] allArguments, string[] remainingArguments, object userData);
    }
}
