using System;
using Braretro.Common.Shared;

namespace TelvoVex.Common
{
	/// <summary>
	/// The studio's remembered user choices, kept as string values in the start registry key.
	/// </summary>
	public static class Persistence
	{
		public static string GetValue(string name)
		{
			string value;
			return Util.GetStringValueFromStartRegistry(name, out value) ? value : null;
		}

		public static void SetValue(string name, string value)
		{
			Util.SetStringValueToStartRegistry(name, value);
		}

		public static bool GetBool(string name, bool defaultValue)
		{
			bool value;
			return bool.TryParse(GetValue(name), out value) ? value : defaultValue;
		}
	}
}
