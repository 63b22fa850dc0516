// Stand-in for the GOLD parser engine's token types (com.calitha.goldparser, outside code, not
// served): a terminal symbol, where it was read, and the token itself.
namespace com.calitha.goldparser
{
    public class Symbol
    {
        public int Id { get; private set; }
        public string Name { get; private set; }

        public Symbol(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public class Location
    {
        public int LineNr { get; private set; }
        public int ColumnNr { get; private set; }

        public Location(int lineNr, int columnNr)
        {
            LineNr = lineNr;
            ColumnNr = columnNr;
        }
    }

    public class TerminalToken
    {
        public Symbol Symbol { get; private set; }
        public string Text { get; private set; }
        public Location Location { get; private set; }

        public TerminalToken(Symbol symbol, string text, Location location)
        {
            Symbol = symbol;
            Text = text;
            Location = location;
        }
    }
}
