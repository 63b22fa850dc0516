using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using com.calitha.goldparser;
using Braretro.Cmd.BraretroScript.CommandGrammar;
using Braretro.Cmd.Images;
using Braretro.Cmd.Isolation;

namespace Braretro.Cmd.BraretroScript
{
    public delegate Return<CommandResult> CommandParsedHandler(Command cmd, IEnumerable<DownloadedImages> usingImages);

    public delegate void ParserErrorHandler(ParserError error, TerminalToken lastParsedCommand);

    /// <summary>
    /// The keywords a script line starts with; a parse error names the keyword of its line.
    /// </summary>
    public enum SymbolConstants
    {
        SYMBOL_BATCH, SYMBOL_CMD, SYMBOL_COPY, SYMBOL_CP, SYMBOL_DISABLE, SYMBOL_ECHO, SYMBOL_ENABLE, SYMBOL_ENV,
        SYMBOL_FORCE, SYMBOL_HOSTS, SYMBOL_IMPORT, SYMBOL_ISOLATE, SYMBOL_LAYER, SYMBOL_META, SYMBOL_REQUIRE,
        SYMBOL_ROUTE, SYMBOL_SETWORKDIR, SYMBOL_SHELLEXTENSION, SYMBOL_STARTUP, SYMBOL_STARTUPFILE, SYMBOL_SYNC,
        SYMBOL_USING, SYMBOL_VAR, SYMBOL_WORKDIR
    }

    public class AndCondition : BooleanCondition
    {
        public AndCondition(Condition c1, Condition c2) : base(c1, c2) { }
        public override bool Evaluate() { return Condition1.Evaluate() && Condition2.Evaluate(); }
    }

    public class OrCondition : BooleanCondition
    {
        public OrCondition(Condition c1, Condition c2) : base(c1, c2) { }
        public override bool Evaluate() { return Condition1.Evaluate() || Condition2.Evaluate(); }
    }

    /// <summary>
    /// Parses a preprocessed build script line by line. A line is a keyword and its arguments,
    /// optionally followed by "when" and a condition (true, false, "host has type:value", joined by
    /// and/or); a line whose condition is false is skipped. A deeper indented line opens a scope,
    /// "var name=value" sets a variable of the current scope, %name% stands for a variable, and the
    /// parameters ("name=value") set variables of the global scope. A command line is either shell
    /// form (run by cmd.exe) or exec form: ("file", "arg", ...). Each command goes through the scopes
    /// to CommandParsed; the first failure ends the parse. The language is parsed by hand, so the
    /// grammar table the constructor takes is not read.
    /// </summary>
    public class MyParser
    {
        private static readonly Regex TokenRegex = new Regex("\"(?:[^\"]|\"\")*\"|[^\\s\"]+", RegexOptions.Compiled);
        private readonly List<string> _parameters;
        private readonly Scopes _scopes;
        private int _batchIndent;

        public event CommandParsedHandler CommandParsed;
        public event ParserErrorHandler ParserErrorEvent;

        public MyParser(Stream grammarTable, List<string> parameters)
        {
            _parameters = parameters ?? new List<string>();
            _scopes = new Scopes(this);
        }

        public void ResetScopes()
        {
            _scopes.PushGlobal();
        }

        public Return<CommandResult> OnCommandParsed(Command cmd, IEnumerable<DownloadedImages> usingImages)
        {
            return CommandParsed != null ? CommandParsed(cmd, usingImages) : Return.Success<CommandResult>(null);
        }

        public Return Parse(string content)
        {
            _scopes.PushGlobal();
            foreach (var p in _parameters)
                _scopes.SetVariable(KeyValue(p).Item1, KeyValue(p).Item2);
            _batchIndent = -1;
            var lines = content.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var m = Regex.Match(lines[i], @"^(\s*)(\S+)\s?(.*)$");
                if (!m.Success)
                    continue;
                int indent = m.Groups[1].Length;
                var word = m.Groups[2].Value;
                var name = "SYMBOL_" + word.ToUpperInvariant();
                if (!Enum.IsDefined(typeof(SymbolConstants), name))
                    return Error(new UnexpectedTokenError(word, i + 1, indent + 1), null);
                var symbol = (SymbolConstants)Enum.Parse(typeof(SymbolConstants), name);
                var token = new TerminalToken(new Symbol((int)symbol, word), word, new Location(i + 1, indent + 1));

                var rest = Regex.Replace(m.Groups[3].Value, "%([^%\\s]+)%", v => _scopes.GetVariable(v.Groups[1].Value, out var value) ? value : v.Value);
                var condition = SplitCondition(ref rest);
                if (condition != null && !condition.Evaluate())
                    continue;

                var isBatchOrVar = symbol == SymbolConstants.SYMBOL_BATCH || symbol == SymbolConstants.SYMBOL_VAR;
                var parsed = isBatchOrVar ? null : Build(symbol, rest);
                var wrongForm = symbol == SymbolConstants.SYMBOL_BATCH ? Words(rest).Count > 1
                    : symbol == SymbolConstants.SYMBOL_VAR ? KeyValue(rest).Item2 == null : parsed == null;
                if (wrongForm)
                    return Error(new UnexpectedTokenError(rest.Trim().Length > 0 ? rest.Trim() : "(EOL)", i + 1, indent + word.Length + 2), token);
                if (!isBatchOrVar)
                {
                    if (parsed.IsFailure)
                        return Error(new ParserError(parsed.ErrorMsg, i + 1, indent + 1), token);
                    // The first line of a batch block opens the scope that gathers the block's commands.
                    if (_batchIndent >= 0 && indent > _batchIndent)
                        _scopes.Push((Scope)Activator.CreateInstance(typeof(BatchScope<>).MakeGenericType(parsed.Value.GetType()), _scopes));
                }
                _batchIndent = -1;
                var resolved = ResolveIndent(indent);
                if (resolved.IsFailure)
                    return resolved;

                if (symbol == SymbolConstants.SYMBOL_BATCH)
                    _batchIndent = indent;
                else if (symbol == SymbolConstants.SYMBOL_VAR)
                    _scopes.SetVariable(KeyValue(rest).Item1, KeyValue(rest).Item2);
                else
                {
                    parsed.Value.Indentation = indent;
                    var result = _scopes.OnCommandParsed(parsed.Value);
                    if (result.IsFailure)
                        return result.AsFailed();
                }
            }
            return ResolveIndent(0);
        }

        /// <summary>
        /// Pops the scopes deeper than the indent (running what they gathered) and opens one for a
        /// deeper indent.
        /// </summary>
        private Return ResolveIndent(int indent)
        {
            while (true)
            {
                var before = _scopes.Current;
                var result = _scopes.ResolveIndent(indent);
                if (result.IsFailure)
                    return result.AsFailed();
                if (_scopes.Current == before)
                    return Return.Success();
            }
        }

        private Return Error(ParserError error, TerminalToken lastParsedCommand)
        {
            ParserErrorEvent?.Invoke(error, lastParsedCommand);
            return Return.Failed(error.Message);
        }

        /// <summary>
        /// A command of the keyword's form, a failure of its values, or null when the form is wrong.
        /// </summary>
        private static Return<Command> Build(SymbolConstants symbol, string rest)
        {
            var words = Words(rest);
            var list = rest.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Unquote).ToList();
            var kv = KeyValue(rest);
            switch (symbol)
            {
                case SymbolConstants.SYMBOL_CMD:
                    var cmd = CommandLines(rest);
                    return cmd == null ? null : cmd.Select(c => (Command)new OutputCommand(!IsExecForm(rest), c[0]));
                case SymbolConstants.SYMBOL_STARTUP:
                    if (words.Count == 0 || !words[0].Equals("file", StringComparison.OrdinalIgnoreCase))
                        return null;
                    return Build(SymbolConstants.SYMBOL_STARTUPFILE, rest.TrimStart().Substring(4));
                case SymbolConstants.SYMBOL_STARTUPFILE:
                    var trigger = Regex.Match(rest, @"^\s*(\w+)=(.*)$");
                    var cmds = CommandLines(trigger.Success ? trigger.Groups[2].Value : rest);
                    if (cmds == null)
                        return null;
                    return cmds.Select(c => trigger.Success ? new StartupCommand(trigger.Groups[1].Value, c)
                        : (Command)new StartupCommand(!IsExecForm(rest), c));
                case SymbolConstants.SYMBOL_COPY:
                case SymbolConstants.SYMBOL_CP:
                    return words.Count == 2 ? Return.Success<Command>(new CopyCommand(words[0], words[1])) : null;
                case SymbolConstants.SYMBOL_ECHO:
                    return Return.Success<Command>(new EchoCommand(rest));
                case SymbolConstants.SYMBOL_ENV:
                    return kv.Item2 == null || kv.Item1.Length == 0 ? null : Return.Success<Command>(new EnvCommand(kv.Item1, kv.Item2));
                case SymbolConstants.SYMBOL_META:
                    return Return.Success<Command>(new MetaCommand(kv.Item1, kv.Item2));
                case SymbolConstants.SYMBOL_HOSTS:
                    return words.Count == 2 ? Return.Success<Command>(new HostsCommand(words[0], words[1])) : null;
                case SymbolConstants.SYMBOL_ENABLE:
                    return words.Count == 1 ? Return.Success<Command>(new EnableCommand(words[0])) : null;
                case SymbolConstants.SYMBOL_DISABLE:
                    return words.Count == 1 ? Return.Success<Command>(new DisableCommand(words[0])) : null;
                case SymbolConstants.SYMBOL_FORCE:
                    return words.Count == 2 && words[0].Equals("disable", StringComparison.OrdinalIgnoreCase)
                        ? Return.Success<Command>(new ForceDisableCommand(words[1])) : null;
                case SymbolConstants.SYMBOL_WORKDIR:
                    return rest.Trim().Length > 0 ? Return.Success<Command>(new WorkDirCommand(rest.Trim())) : null;
                case SymbolConstants.SYMBOL_SETWORKDIR:
                    return rest.Trim().Length > 0 ? Return.Success<Command>(new SetWorkDirCommand(rest.Trim())) : null;
                case SymbolConstants.SYMBOL_LAYER:
                    return Return.Collect(list.Select(s => Image.Parse(s))).Select(images => (Command)new LayerCommand(images.ToList()));
                case SymbolConstants.SYMBOL_USING:
                    return Return.Collect(list.Select(s => Image.Parse(s))).Select(images => (Command)new UsingCommand(images.ToList()));
                case SymbolConstants.SYMBOL_REQUIRE:
                    return list.Count == 0 ? null : Return.Collect(list.Select(Requirement.Parse)).Select(reqs => (Command)new RequireCommand(reqs.ToList()));
                case SymbolConstants.SYMBOL_ROUTE:
                    RouteCommand.RouteAction action;
                    if (list.Count == 0 || !Enum.TryParse(list[0], true, out action))
                        return null;
                    var protocols = new List<RouteCommand.RouteProtocol>();
                    RouteCommand.RouteProtocol protocol;
                    while (list.Count > 1 + protocols.Count && !list[1 + protocols.Count].All(char.IsDigit)
                        && Enum.TryParse(list[1 + protocols.Count], true, out protocol))
                        protocols.Add(protocol);
                    var mappings = list.Skip(1 + protocols.Count).ToList();
                    return Return.Success<Command>(new RouteCommand(action, protocols, mappings.Count > 0 ? mappings : null));
                case SymbolConstants.SYMBOL_IMPORT:
                    ImportType importType;
                    return words.Count == 2 && Enum.TryParse(words[0], true, out importType)
                        ? Return.Success<Command>(new ImportCommand(importType, words[1])) : null;
                case SymbolConstants.SYMBOL_ISOLATE:
                    IsolationSettingOverride.IsolateType type;
                    IsolationSettingOverride.IsolationSetting setting;
                    var colon = words.Count == 2 ? words[0].IndexOf(':') : -1;
                    return colon > 0 && Enum.TryParse(words[0].Substring(0, colon), true, out type) && Enum.TryParse(words[1], true, out setting)
                        ? Return.Success<Command>(new IsolateCommand(new IsolationSettingOverride(type, words[0].Substring(colon + 1), setting))) : null;
                case SymbolConstants.SYMBOL_SYNC:
                    var enabled = words.Count == 2 ? words[0].ToLowerInvariant() : null;
                    return enabled == "enable" || enabled == "disable"
                        ? Return.Success<Command>(new SyncCommand(enabled == "enable", words[1])) : null;
                case SymbolConstants.SYMBOL_SHELLEXTENSION:
                    return words.Count >= 2 ? Return.Success<Command>(new ShellExtensionCommand(words[0], words[1], words.Skip(2).ToList())) : null;
            }
            return null;
        }

        private static bool IsExecForm(string rest)
        {
            return rest.TrimStart().StartsWith("(");
        }

        /// <summary>
        /// Shell form: one command line of words. Exec form: one or more ("file", "arg", ...)
        /// separated by commas. Null when the form is wrong.
        /// </summary>
        private static Return<List<CommandLine>> CommandLines(string rest)
        {
            if (!IsExecForm(rest))
            {
                var words = Words(rest);
                return CommandLine.Parse(words.FirstOrDefault() ?? "", words.Skip(1).ToList()).Select(c => new List<CommandLine> { c });
            }
            var groups = Regex.Matches(rest, "\\s*\\(((?:\"(?:[^\"]|\"\")*\"|[^()\"])*)\\)\\s*(,|$)").Cast<Match>().ToList();
            if (groups.Sum(g => g.Length) != rest.Length)
                return null;
            var lines = groups.Select(g => Regex.Matches(g.Groups[1].Value, "\"(?:[^\"]|\"\")*\"|[^,]+").Cast<Match>()
                .Select(i => Unquote(i.Value.Trim())).Where(i => i.Length > 0).ToList())
                .Select(items => CommandLine.Parse(items.FirstOrDefault() ?? "", items.Skip(1).ToList()));
            return Return.Collect(lines).Select(c => c.ToList());
        }

        /// <summary>
        /// Cuts an unquoted "when condition" off the end of the line; null when there is none.
        /// </summary>
        private static Condition SplitCondition(ref string rest)
        {
            var tokens = TokenRegex.Matches(rest).Cast<Match>().ToList();
            for (int w = 0; w < tokens.Count; w++)
            {
                if (!tokens[w].Value.Equals("when", StringComparison.OrdinalIgnoreCase))
                    continue;
                var condition = ParseCondition(tokens.Skip(w + 1).Select(t => t.Value.ToLowerInvariant()).ToList());
                if (condition != null)
                {
                    rest = rest.Substring(0, tokens[w].Index).TrimEnd();
                    return condition;
                }
            }
            return null;
        }

        private static Condition ParseCondition(List<string> t)
        {
            Condition result = null;
            string op = null;
            for (int i = 0; i < t.Count; op = i < t.Count ? t[i++] : null)
            {
                Condition c;
                if (t[i] == "true" || t[i] == "false")
                    c = new StaticCondition(t[i++] == "true");
                else if (t[i] == "host" && i + 2 < t.Count && t[i + 1] == "has")
                {
                    c = new HostHasCondition(t[i + 2]);
                    i += 3;
                }
                else
                    return null;
                if (result != null && op != "and" && op != "or")
                    return null;
                result = result == null ? c : op == "and" ? (Condition)new AndCondition(result, c) : new OrCondition(result, c);
                if (i == t.Count)
                    return result;
            }
            return null;
        }

        private static List<string> Words(string rest)
        {
            return TokenRegex.Matches(rest).Cast<Match>().Select(m => Unquote(m.Value)).ToList();
        }

        private static string Unquote(string s)
        {
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2).Replace("\"\"", "\"") : s;
        }

        private static Tuple<string, string> KeyValue(string s)
        {
            var i = s.IndexOf('=');
            return i < 0 ? Tuple.Create(s.Trim(), (string)null) : Tuple.Create(s.Substring(0, i).Trim(), Unquote(s.Substring(i + 1).Trim()));
        }
    }
}
