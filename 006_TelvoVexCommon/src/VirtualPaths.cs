using System;

namespace TelvoVex.Common
{
	/// <summary>
	/// Base of <see cref="VirtualPathsEx"/>. A developer's tree is marked by the ProjectRoot
	/// environment variable, from which the debug paths are expanded.
	/// </summary>
	public class VirtualPaths
	{
		public static bool IsDebugEnvironment
		{
			get { return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProjectRoot")); }
		}
	}
}
