/*
 * Keeps a key and value through the base class and renders them after the word hosts, separated by
 * single spaces.
 */
using System.Xml.XPath;
using System.Collections.Concurrent;

namespace Braretro.Cmd.BraretroScript
{
	public class HostsCommand : KeyValueCommand
	{
		public HostsCommand() { }
		public HostsCommand(string key, string value) : base(key, value) { }

		public override string ToString()
		{
			return string.Format("hosts {0} {1}", Key, Value);
		}
	}
}
