/*
 * Keeps a stack of Scope objects that mirrors the indentation of the script being parsed. It
 * pushes or pops from each line's indent and routes every parsed command to the innermost scope.
 * Execution calls back into MyParser with the variables and using-images gathered from all scopes.
 * Images named in a command's result are attached to whichever scope is current when the next
 * command arrives. Variable lookup and update search from innermost to outermost.
 */
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Cmd.BraretroScript
{
    public class Scopes
    {
        private readonly MyParser _parser;
        private readonly Stack<Scope> _scopes = new Stack<Scope>();
        /// <summary>
        /// Holds images from the last successful result until the next command is parsed; they are
        /// then added to that command's scope.
        /// </summary>
        private Images.DownloadedImages[] _usingImagesForNextScope;

        public Scopes(MyParser parser)
        {
            _parser = parser;
        }

        /// <summary>
        /// Peek gives the top of the stack, the innermost scope; it is null when the stack is
        /// empty.
        /// </summary>
        public Scope Current => _scopes.Count > 0 ? _scopes.Peek() : null;

        public void PushGlobal()
        {
            // Clearing first leaves a single global scope at indent 0.
            _scopes.Clear();
            Push(new Scope(this, 0));
        }

        public void Push(Scope scope)
        {
            scope.OnPush();
            _scopes.Push(scope);
        }

        public Return<CommandResult> Pop()
        {
            return _scopes.Pop().OnPop();
        }

        public Return<CommandResult> ResolveIndent(int indent)
        {
            // A BatchScope is pushed with -1 and takes the indent of the first line that reaches
            // it, e.g. 4, after which deeper or shallower lines are judged against 4.
            if (Current.Indention < 0)
                Current.Indention = indent;
            if (indent < Current.Indention)
            {
                // A shallower indent pops one scope and returns its OnPop result, which for a
                // batch is its deferred execution.
                return Pop();
            }
            // A deeper indent opens a plain scope at that level; an equal indent keeps the current
            // one.
            if (indent > Current.Indention)
                Push(new Scope(this, indent));
            return Return.Success<CommandResult>(null);
        }

        public Return<CommandResult> OnCommandParsed(Command cmd)
        {
            if (_usingImagesForNextScope != null)
            {
                // Pending images are added before the command runs, so _GetUsingImages already
                // includes them for it.
                Current.UsingImages.AddRange(_usingImagesForNextScope);
                _usingImagesForNextScope = null;
            }
            return Current.OnCommandParsed(cmd);
        }

        internal Return<CommandResult> ExecuteCommand(Command cmd)
        {
            cmd.Variables = _GetAllVariables();
            var result = _parser.OnCommandParsed(cmd, _GetUsingImages());
            if (result.IsSuccess)
            {
                var successResult = result.Value;
                if (successResult != null)
                    _usingImagesForNextScope = successResult.UsingImages;
            }
            return result;
        }

        public void SetVariable(string name, string value)
        {
            string dummy;
            var normalizedName = name.ToLowerInvariant();
            // Stack enumeration runs innermost first, so an existing name is updated in the
            // nearest scope that defines it; a new name goes into the current scope.
            var firstScopeWithVariable =
                _scopes.FirstOrDefault(scope => scope.GetVariable(normalizedName, out dummy));
            if (firstScopeWithVariable != null)
                firstScopeWithVariable.SetVariable(normalizedName, value);
            else
                Current.SetVariable(normalizedName, value);
        }

        public bool GetVariable(string key, out string value)
        {
            var normalizedKey = key.ToLowerInvariant();
            value = null;
            foreach (var scope in _scopes)
            {
                // The innermost definition wins, so an inner variable shadows an outer one of the
                // same name.
                if (scope.GetVariable(normalizedKey, out value))
                    return true;
            }
            return false;
        }

        private Images.DownloadedImages[] _GetUsingImages()
        {
            var result = new Images.DownloadedImages[0];
            // Each outer scope's images are put in front: with global [A] and inner [B], the loop
            // gives [B] and then [A, B], so global images come first.
            foreach (var s in _scopes)
                result = s.UsingImages.Concat(result).ToArray();
            return result;
        }

        private Dictionary<string, string> _GetAllVariables()
        {
            // Flattens the variables of every scope into one dictionary, keyed by the lower-cased
            // names stored in the scopes.
            var result = new Dictionary<string, string>();
            foreach (var s in _scopes)
            {
                var enumerator = s.GetVariablesEnumerator();
                while (enumerator.MoveNext())
                {
                    var sv = enumerator.Current;
                    result.Add(sv.Key, StringValueOrNull(sv.Value));
                }
            }
            return result;
        }

        private string StringValueOrNull(object value)
        {
            return value == null ? null : value.ToString();
        }
    }
}
