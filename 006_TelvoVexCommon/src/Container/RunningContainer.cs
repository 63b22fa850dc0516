/*
 * Starts a container through AsyncBraretroProcess with "new", or "try" for a temporary one,
 * detached and in write-copy isolation over the given images, then tracks its state. The run
 * callback either stores ContainerId or records an error state; after that a one-shot timer polls
 * CmdClient.IsRunning about every second and re-arms itself until the state is Stopped.
 * StateChangedEvent is raised on whichever thread makes the change, including the timer and
 * run-callback threads.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braretro.Cmd.Output;
using Braretro.Common.Shared;

namespace TelvoVex.Common.Container
{
	public class RunningContainer : IDisposable
	{
		private Timer _stateTimer;
		private RunningContainerState _state = RunningContainerState.Stopped;
		private System.Collections.Generic.IEnumerable<Braretro.Cmd.Images.Image> _images;

		//lock when reading or writing _runProcess.
		private object _runProcessLock = new object();

		//set while waiting for container to be created (new verb)
		private AsyncBraretroProcess _runProcess;

		public event StateChanged StateChangedEvent;
		public delegate void StateChanged(RunningContainerState oldState, RunningContainerState newState);

		/// <summary>
		/// The event fires only when the value actually changes.
		/// </summary>
		public RunningContainerState State
		{
			get { return _state;  }
			private set
			{
				if (value != _state)
				{
					var oldState = _state;
					_state = value;
					if (StateChangedEvent != null)
					{
						StateChangedEvent(oldState, _state);
					}
				}
			}
		}

		public string ContainerId
		{
			get;
			private set;
		}

		public string ErrorMessage
		{
			get;
			private set;
		}

		/// <summary>
		/// The change to Starting happens inside the constructor, when no handler can be attached
		/// yet, so no event is raised for it.
		/// </summary>
		public RunningContainer(System.Collections.Generic.IEnumerable<Braretro.Cmd.Images.Image> images, Credential creds, bool tempContainer)
		{
			_images = images;
			State = RunningContainerState.Starting;
			var runArgs = new[] { tempContainer ? "try" : "new", "--isolate=write-copy", "-d" }
				.Concat(_images.Select(i => i.PrintIdentifierFull))
				.ToArray();
			_runProcess = new AsyncBraretroProcess(runArgs, _HandleRunOutput, creds);
			// Created with no due time, so it does not fire until _RunCheckStateTimer arms it.
			_stateTimer = new Timer(_CheckState);
		}

		private void _HandleRunOutput(AsyncBraretroProcess.Result res, CommandOutput[] output)
		{
			lock (_runProcessLock)
			{
				// Cleared first so that an Abort arriving after completion finds nothing to abort.
				_runProcess = null;
			}
			if (res == AsyncBraretroProcess.Result.Aborted)
			{
				// aborted, nothing to do
				State = RunningContainerState.Aborted;
				return;
			}
			if (res == AsyncBraretroProcess.Result.ClientNotFound)
			{
				// client not found
				State = RunningContainerState.NeedClient;
				return;
			}
			// An Error result, or any output count other than exactly one, is reported with the
			// generic invalid-output message.
			if (res == AsyncBraretroProcess.Result.Error || output.Count() != 1)
			{
				ErrorMessage = Properties.Resources.RunConsole_InvalidOutput;
				State = RunningContainerState.Error;
				return;
			}
			if (res == AsyncBraretroProcess.Result.Success)
			{
				var result = output[0].Result;
				// A failure with a blank message is not reported here and falls through to the
				// container check.
				if (result.IsFailure && !String.IsNullOrWhiteSpace(result.ErrorMessage))
				{
					ErrorMessage = result.ErrorMessage;
					State = RunningContainerState.Error;
					return;
				}

				var container = result.Container;
				if (container == null || String.IsNullOrWhiteSpace(container.Id))
				{
					ErrorMessage = Properties.Resources.RunConsole_InvalidOutput;
					State = RunningContainerState.Error;
					return;
				}
				else
				{
					ContainerId = container.Id;
					_RunCheckStateTimer();
				}
			}
		}

		public void Abort()
		{
			// Runs on a task so that the caller does not block on the lock or on the abort itself.
			new Task(() =>
				{
					lock (_runProcessLock)
					{
						if (_runProcess != null)
						{
							_runProcess.Abort();
						}
					}
				}
			).Start();
		}

		/// <summary>
		/// Only moves the state to Stopping and asks the container to stop, ignoring any error; the
		/// Stopped state comes later from polling.
		/// </summary>
		public void Stop()
		{
			if (State == RunningContainerState.Stopped)
				return;

			State = RunningContainerState.Stopping;

			try
			{
				new CmdClient(ContainerId).SendStopCommand();
			}
			catch (Exception)
			{
				// ignore
			}
		}

		public void Dispose()
		{
			Stop();
		}

		private void _RunCheckStateTimer()
		{
			// A period of -1 milliseconds disables repeating, so each callback re-arms the timer
			// and polls never overlap.
			_stateTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(-1));
		}

		private void _CheckState(object o)
		{
			if (ContainerId == null)
				return;

			try
			{
				var cmdClient = new CmdClient(ContainerId);
				// While stopping, a container that still runs keeps the Stopping state instead of
				// returning to Started.
				if (cmdClient.IsRunning())
				{
					if (State != RunningContainerState.Stopping)
						State = RunningContainerState.Started;
				}
				else
				{
					if (State != RunningContainerState.Stopped)
						State = RunningContainerState.Stopped;
				}
			}
			catch (Exception)
			{
				// ignore
			}

			// Polling stops once the container reports not running.
			if (State != RunningContainerState.Stopped)
				_RunCheckStateTimer();
		}
	}
}
