/*
 * Keeps a key and value through the base class and puts meta in front of the base class's text.
 */
namespace Braretro.Cmd.BraretroScript
{
	public class MetaCommand : KeyValueCommand
	{
		public MetaCommand() { }
		public MetaCommand(string key, string value) : base(key, value) { }

		public override string ToString()
		{
			return "meta " + base.ToString();
		}
	}
}
