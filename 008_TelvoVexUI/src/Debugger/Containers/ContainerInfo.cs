/*
 * Turns a container record into display strings for the container picker. The two constructors
 * take different sources. From a ContainerResult, the status is the result's run state, the time
 * uses the default format, and the log path is "logs" under the sandbox path. From a
 * ContainerMeta, the status is queried live through _QueryStatus, the time comes from
 * meta.LastModified, and the log path comes from Paths.GetLogsPath.
 */
using System;
using System.IO;
using Braretro.Cmd;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Rpc;
using TelvoVex.Common.Container;
using CmdClient = TelvoVex.Common.Container.CmdClient;

namespace TelvoVex.UI.Debugger.Containers
{
	public class ContainerInfo
	{
		public string Id { get; private set; }
		public string Name { get; private set; }
		public string Status { get; private set; }
		public string LastModified { get; private set; }
		public string SandboxPath { get; private set; }
		public string LogPath { get; private set; }

		public ContainerInfo( ContainerResult res, Paths paths )
		{
			this.Id = res.Id;
			this.Name = res.Name;
			this.Status = res.RunState;
			var time = res.Modified;
			time = time.ToLocalTime();
			this.LastModified = time.ToString();
			this.SandboxPath = paths.GetContainerSandboxPath( res.Id );
			this.LogPath = Path.Combine( this.SandboxPath, "logs" );
		}

		public ContainerInfo( ContainerMeta meta, Paths paths )
		{
			this.Id = meta.Id;
			this.Name = meta.Name;
			this.Status = _QueryStatus( meta.Id );
			var time = meta.LastModified( paths );
			time = time.ToLocalTime();
			// Short 12-hour format with an AM/PM marker, unlike the default ToString in the other
			// constructor.
			this.LastModified = time.ToString( "MM/dd/yy hh:mm tt" );
			this.SandboxPath = paths.GetContainerSandboxPath( meta.Id );
			this.LogPath = paths.GetLogsPath( meta.Id );
		}

		/// <summary>
		/// Opens a client for the container and asks for its status only if it reports running. A
		/// stopped container, or an UnauthorizedAccessException while querying, yields "Stopped".
		/// </summary>
		static string _QueryStatus( string containerId )
		{
			CmdClient client = new CmdClient( containerId );
			if( client.IsRunning() )
			{
				try
				{
					RpcContainerStatus status = client.GetContainerStatus();
					return status.ToString();
				}
				catch( UnauthorizedAccessException )
				{
				}
			}

			return "Stopped";
		}
	}
}
