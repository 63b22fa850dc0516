using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PelvaZa.Config;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common
{
	/// <summary>
	/// A plugin that takes part in builds: it may claim a build (the studio then keeps the progress
	/// window open) and is told when the build is complete.
	/// </summary>
	public interface IBuildPlugin : IPlugin
	{
		bool ParticipatesInBuild(Configuration config, BuildType buildType);

		/// <summary>Returns false when the plugin's own part of the build failed.</summary>
		bool OnBuildComplete(Configuration config, BuildType buildType, bool autoClose);
	}
}

namespace TelvoVex.Common.Plugins
{
	/// <summary>
	/// The build plugins: every public IBuildPlugin class in the assemblies of the Plugins folder
	/// beside the program, loaded on first use.
	/// </summary>
	public static class Plugins
	{
		private static List<IBuildPlugin> s_all;

		public static List<IBuildPlugin> All
		{
			get
			{
				if (s_all == null)
				{
					var dir = Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(Plugins).Assembly).Location), "Plugins");
					s_all = Load(dir);
				}
				return s_all;
			}
		}

		public static List<IBuildPlugin> Load(string directory)
		{
			var plugins = new List<IBuildPlugin>();
			if (!Directory.Exists(directory))
			{
				return plugins;
			}
			foreach (var file in Directory.GetFiles(directory, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			{
				try
				{
					var types = Assembly.LoadFrom(file).GetExportedTypes()
						.Where(t => typeof(IBuildPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
					plugins.AddRange(types.Select(t => (IBuildPlugin)Activator.CreateInstance(t)));
				}
				catch (Exception ex)
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Unable to load plugin {0}: {1}", file, ex);
				}
			}
			return plugins;
		}
	}
}
