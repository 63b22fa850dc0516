/*
 * Wraps an app configuration as a run target: the constructor registers it once through
 * AppConfigs.PutConfig, and AddRunTargetArgs appends the returned hash after a config-hash type
 * flag.
 */
using System.Collections.Generic;
using Braretro.Cmd.Hub;

namespace Braretro.Cmd.Install
{
	public class AppConfigRunTarget : RunTarget
	{
		private AppConfig _Config;
		private string _Hash;

		public AppConfig Config
		{ get { return _Config; } }

		public AppConfigRunTarget(AppConfig config)
		{
			_Config = config;
			_Hash = AppConfigs.PutConfig(_Config);
		}

		#region RunTarget Members

		public void AddRunTargetArgs(List<string> args)
		{
            args.Add("--type=config-hash");
			args.Add(_Hash);
		}

		#endregion
	}
}
