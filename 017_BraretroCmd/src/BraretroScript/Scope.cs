/*
 * Holds the variables and using-images for one indentation level of a script, and hands each
 * parsed command to the owning Scopes for execution, keeping the latest successful result.
 * BatchScope collects commands of one type instead and releases them when popped. Output commands
 * are merged into one BatchCommand; commands of other types are executed one by one until one
 * fails. Scopes calls the OnPush, OnPop and OnCommandParsed hooks.
 */
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Cmd.BraretroScript
{
    public class Scope
    {
        /// <summary>
        /// Keys are stored as given; Scopes lower-cases names before calling in.
        /// </summary>
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        protected Scopes Scopes { get; private set; }
        /// <summary>
        /// -1 means not yet known; Scopes.ResolveIndent sets it from the next line's indent.
        /// </summary>
        public int Indention { get; internal set; }
        public CommandResult Result { get; protected set; }
        public List<Images.DownloadedImages> UsingImages { get; private set; }

        public Scope(Scopes scopes, int indention)
        {
            Scopes = scopes;
            Indention = indention;
            UsingImages = new List<Images.DownloadedImages>();
        }

        internal virtual void OnPush()
        {
        }

        internal virtual Return<CommandResult> OnPop()
        {
            return Return.Success<CommandResult>(null);
        }

        internal virtual Return<CommandResult> OnCommandParsed(Command cmd)
        {
            // Execution goes back through Scopes, so the command gets the variables and
            // using-images of every scope on the stack.
            var result = Scopes.ExecuteCommand(cmd);
            if (result.IsSuccess)
                Result = result.Value;
            return result;
        }

        internal void SetVariable(string key, string value)
        {
            _variables[key] = value;
        }

        internal bool GetVariable(string key, out string value)
        {
            return _variables.TryGetValue(key, out value);
        }

        internal Dictionary<string, string>.Enumerator GetVariablesEnumerator()
        {
            return _variables.GetEnumerator();
        }
    }

    internal class BatchScope<T> : Scope
    {
        private readonly List<Command> _commands = new List<Command>();

        public BatchScope(Scopes scopes) : base(scopes, -1)
        {
        }

        internal override Return<CommandResult> OnCommandParsed(Command cmd)
        {
            // The match is exact, since GetType is compared, so a subclass of T is rejected as
            // well.
            if (typeof(T) != cmd.GetType())
                throw new System.ArgumentException("invalid command in batch");
            _commands.Add(cmd);
            // Nothing runs yet; collected commands execute only when the scope is popped.
            return Return.Success<CommandResult>(null);
        }

        internal override Return<CommandResult> OnPop()
        {
            if (typeof(T) == typeof(OutputCommand))
            {
                // Output commands are merged in parse order and executed as one BatchCommand.
                var cmd = new BatchCommand(_commands
                    .Select(cp => (OutputCommand)cp)
                    .ToList());
                return base.OnCommandParsed(cmd);
            }
            // Execution stops at the first failure and returns it; earlier commands have already
            // run and later ones do not.
            foreach (var cmd in _commands)
            {
                var result = base.OnCommandParsed(cmd);
                if (result.IsFailure)
                    return result;
            }

            return Return.Success<CommandResult>(null);
        }
    }
}
