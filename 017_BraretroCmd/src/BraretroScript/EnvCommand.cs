/*
 * Keeps a key and value through the base class and renders them as env key=value; a null part
 * becomes empty text in the result.
 */
using System.Xml.XPath;
using System.Collections.Concurrent;
using Jose;
using Newtonsoft.Json;

namespace Braretro.Cmd.BraretroScript
{
	public class EnvCommand : KeyValueCommand
	{
		public EnvCommand() { }
		public EnvCommand(string key, string value) : base(key, value) { }

		public override string ToString()
		{
			return "env " + Key + "=" + Value;
		}
	}
}
