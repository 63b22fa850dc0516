/*
 * Parses script text with a grammar-driven parser. Text comes in as a file or a string, goes
 * through the preprocessor, and is then handed to a MyParser built from a grammar table embedded
 * in the assembly. Each command the inner parser recognises is forwarded through this class's
 * CommandParsed event, and the handler's result flows back to the inner parser. A parse error
 * becomes a BraretroScriptException carrying the message plus a hint chosen from the last command
 * token. The constructor's parameter list is passed to every MyParser created.
 */
using System.Collections.Generic;
using System.IO;
using com.calitha.goldparser;
using Braretro.Cmd.Properties;
using Braretro.Common.Utility;
using ExternalLogger = Braretro.Common.Logging.LogManager;

namespace Braretro.Cmd.BraretroScript
{
    public class Parser
    {
        /// <summary>
        /// Handed unchanged to each MyParser that Parse builds.
        /// </summary>
        private readonly List<string> _parameters;
        public event CommandParsedHandler CommandParsed;

        public Parser(List<string> parameters)
        {
            _parameters = parameters;
        }

        public Return ParseFile(string filePath)
        {
            // The whole file is read into one string, since Parse and the preprocessor both work
            // on the complete text.
            using (var stream = LongFile.OpenRead(filePath))
            using (var reader = new StreamReader(stream))
                return Parse(reader.ReadToEnd());
        }

        public Return Parse(string content)
        {
            // A new MyParser is built from the embedded grammar table on every call, and the
            // resource stream is disposed once parsing returns.
            using (var cgtStream = GetType().Assembly.GetManifestResourceStream("Braretro.Cmd.BraretroScript.grammar.cgt"))
            {
                var parser = new MyParser(cgtStream, _parameters);
                // Handlers are attached before parsing, so every recognised command reaches
                // CommandParsed and any error throws out of Parse.
                parser.CommandParsed += parser_CommandParsed;
                parser.ParserErrorEvent += parser_ParserErrorEvent;
                var result = Parse(parser, content);
                // This runs only after a normal return; when the error handler throws, the
                // exception leaves Parse before this line.
                parser.ResetScopes();
                return result;
            }
        }

        private void parser_ParserErrorEvent(CommandGrammar.ParserError error, TerminalToken lastParsedCommand)
        {
            // The hint depends on the last command token the parser reported, so it describes the
            // command being read when the error arose.
            var addionalHintText = AdditionalErrorHelp(lastParsedCommand);

            // Parsing stops at the first error by throwing rather than returning; the exception
            // wraps a failed Return whose message has the hint appended.
            throw new BraretroScriptException(Return.Failed(error.Message + addionalHintText));
        }

        /// <summary>
        /// Maps the symbol id of the last command token to a hint text from the resources. A null
        /// token, or a symbol with no case below, gives an empty string. copy and cp share one
        /// hint, and so do startup and startupfile.
        /// </summary>
        public static string AdditionalErrorHelp(TerminalToken lastParsedCommand)
        {
            var helpText = "";
            if (lastParsedCommand != null)
            {
                switch ((SymbolConstants)lastParsedCommand.Symbol.Id)
                {
                    case SymbolConstants.SYMBOL_BATCH:
                        helpText = Resources.BraretroScript_ParseErrorHint_Batch;
                        break;
                    case SymbolConstants.SYMBOL_CMD:
                        helpText = Resources.BraretroScript_ParseErrorHint_Cmd;
                        break;
                    case SymbolConstants.SYMBOL_COPY:
                    case SymbolConstants.SYMBOL_CP:
                        helpText = Resources.BraretroScript_ParseErrorHint_Copy;
                        break;
                    case SymbolConstants.SYMBOL_DISABLE:
                        helpText = Resources.BraretroScript_ParseErrorHint_Disable;
                        break;
                    case SymbolConstants.SYMBOL_ECHO:
                        helpText = Resources.BraretroScript_ParseErrorHint_Echo;
                        break;
                    case SymbolConstants.SYMBOL_ENABLE:
                        helpText = Resources.BraretroScript_ParseErrorHint_Enable;
                        break;
                    case SymbolConstants.SYMBOL_ENV:
                        helpText = Resources.BraretroScript_ParseErrorHint_Env;
                        break;
                    case SymbolConstants.SYMBOL_HOSTS:
                        helpText = Resources.BraretroScript_ParseErrorHint_Hosts;
                        break;
                    case SymbolConstants.SYMBOL_IMPORT:
                        helpText = Resources.BraretroScript_ParseErrorHint_Import;
                        break;
                    case SymbolConstants.SYMBOL_ISOLATE:
                        helpText = Resources.BraretroScript_ParseErrorHint_Isolate;
                        break;
                    case SymbolConstants.SYMBOL_SYNC:
                        helpText = Resources.BraretroScript_ParseErrorHint_Sync;
                        break;
                    case SymbolConstants.SYMBOL_LAYER:
                        helpText = Resources.BraretroScript_ParseErrorHint_Layer;
                        break;
                    case SymbolConstants.SYMBOL_META:
                        helpText = Resources.BraretroScript_ParseErrorHint_Meta;
                        break;
                    case SymbolConstants.SYMBOL_ROUTE:
                        helpText = Resources.BraretroScript_ParseErrorHint_Route;
                        break;
                    case SymbolConstants.SYMBOL_SETWORKDIR:
                        helpText = Resources.BraretroScript_ParseErrorHint_Setworkdir;
                        break;
                    case SymbolConstants.SYMBOL_STARTUP:
                    case SymbolConstants.SYMBOL_STARTUPFILE:
                        helpText = Resources.BraretroScript_ParseErrorHint_Startup;
                        break;
                    case SymbolConstants.SYMBOL_USING:
                        helpText = Resources.BraretroScript_ParseErrorHint_Using;
                        break;
                    case SymbolConstants.SYMBOL_VAR:
                        helpText = Resources.BraretroScript_ParseErrorHint_Var;
                        break;
                    case SymbolConstants.SYMBOL_WORKDIR:
                        helpText = Resources.BraretroScript_ParseErrorHint_Workdir;
                        break;
                }
            }
            // A non-empty hint is put on its own line by a leading newline; an empty hint adds
            // nothing to the error message.
            return !string.IsNullOrEmpty(helpText) ? "\n" + helpText : helpText;
        }

        /// <summary>
        /// Preprocessing happens here, so the MyParser passed in sees comment lines blanked and
        /// batch blocks expanded instead of the raw text.
        /// </summary>
        public static Return Parse(MyParser parser, string content)
        {
            var preprocessor = new Preprocessor();
            var preprocessedContent = preprocessor.Preprocess(content);
            return parser.Parse(preprocessedContent);
        }

        private Return<CommandResult> parser_CommandParsed(Command cmd, IEnumerable<Images.DownloadedImages> usingImages)
        {
            // With no subscriber, every command is accepted with a success holding null, so
            // parsing continues without anything being executed.
            return CommandParsed != null ? CommandParsed(cmd, usingImages) : Return.Success<CommandResult>(null);
        }
    }
}
