/*
 * Reports container events as RpcOutput records through a LineOutput, each tagged with the
 * container's id, name and metadata. A timer sends "alive" until NotifyStopping disposes it. A
 * remote-connect session switch sends "rdp-connect". NotifyStoppedAndSynced sends "stopped".
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.WebStream
{
	public class ContainerStateWebNotifier
	{
		private readonly LineOutput _output;
		private readonly ContainerMeta _meta;
		private readonly Timer _heartbeat;

		public ContainerStateWebNotifier(LineOutput output, ContainerMeta meta)
		{
			_output = output;
			_meta = meta;

			// The first tick comes after five minutes and then every five minutes, on a
			// thread-pool thread.
			_heartbeat = new Timer(SendLiveNotification, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

			// handle session switch event.
			SystemEvents.SessionSwitch += (sender, e) =>
			{
				if (e.Reason == SessionSwitchReason.RemoteConnect) // RDP connect?
					_NotifyState("rdp-connect");
			};
		}

		private void SendLiveNotification(object state)
		{
			_NotifyState("alive");
		}

		public void NotifyStoppedAndSynced(ContainerStateResult state)
		{
			// A null result becomes an empty one, so a stopped event always carries a StopResult.
			state = state ?? new ContainerStateResult();
			_NotifyState("stopped", state);
		}

		public void NotifyStopping()
		{
			_heartbeat.Dispose();
			_NotifyState("stopping");
		}

		private void _NotifyState(string state, ContainerStateResult stopState = null)
		{
			var resp = new RpcOutput
			{
				Event = state,
				ContainerId = _meta.Id,
				ContainerName = _meta.Name,
				Meta = _meta,
				StopResult = stopState
			};
			_output.Output(resp);
		}
	}
}
