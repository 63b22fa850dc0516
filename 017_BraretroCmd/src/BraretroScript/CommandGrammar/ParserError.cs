/*
 * Describes a parse failure at a line and column. UnexpectedTokenError also keeps the token that
 * failed and builds its message from a resource format that takes the token, line and column in
 * that order.
 */
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.BraretroScript.CommandGrammar
{
    public class ParserError
    {
        public string Message { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }

        public ParserError(string message, int line, int column)
        {
            Message = message;
            Line = line;
            Column = column;
        }
    }

    public class UnexpectedTokenError : ParserError
    {
        public string Token { get; private set; }
        public UnexpectedTokenError(string token, int line, int column)
            : base(string.Format(Resources.BraretroScript_UnexpectedTokenFormat3, token, line, column), line, column)
        {
            Token = token;
        }
    }
}
