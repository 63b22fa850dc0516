using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Braretro.Cmd.Install
{
	/// <summary>
	/// What an installed shortcut, service or task starts: the arguments that name it on the
	/// command line.
	/// </summary>
	public interface RunTarget
	{
		void AddRunTargetArgs(List<string> args);
	}

	public static class RunTargetExtensions
	{
		/// <summary>
		/// SHA-256 (lower-case hex) of the target's arguments, so two targets that start the same
		/// thing hash alike.
		/// </summary>
		public static string GetHash(this RunTarget target)
		{
			var args = new List<string>();
			target.AddRunTargetArgs(args);
			using (var sha = SHA256.Create())
			{
				var sb = new StringBuilder();
				foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", args))))
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}
	}
}
