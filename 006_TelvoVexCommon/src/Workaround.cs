using System.IO;

namespace TelvoVex.Common
{
	/// <summary>Replacements for framework calls whose behaviour does not suit the studio.</summary>
	public static class Workaround
	{
		/// <summary>
		/// Copies the contents only, so the copy is a plain writable file even when the source
		/// (an installed default) is read-only or carries restrictive security.
		/// </summary>
		public static void FileCopy(string source, string target)
		{
			using (var input = File.OpenRead(source))
			using (var output = File.Create(target))
			{
				input.CopyTo(output);
			}
		}
	}
}
