/*
 * Runs an external process on a background thread started by the constructor and reports the
 * outcome once through the callback. Success carries the process output. Aborted, Error and
 * ClientNotFound carry null.
 */
using System;
using System.Threading;
using System.ComponentModel;
using Braretro.Cmd.BraretroProcess;
using Braretro.Common.Shared;
using Braretro.Cmd.Output;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Container
{
	public class AsyncBraretroProcess
	{
		public enum Result { Success, Aborted, Error, ClientNotFound }

		private IBraretroProcess _backingBraretroProcess;
		private Thread _startThread;
		private string[] _args;
		private Action<Result, CommandOutput[]> _finished;
		private bool _aborted;

		public AsyncBraretroProcess(string[] args, Action<Result, CommandOutput[]> finished, Credential cred = null)
		{
		    _backingBraretroProcess = new ExternalJsonBraretroProcess(false, cred);
			_args = args;
			_finished = finished;
			_startThread = new Thread(_Start);
			// The thread starts at once, so the callback may run on it before the constructor's
			// caller gets control back.
			_startThread.Start();
		}

		private void _Start(object obj)
		{
			try
			{
				_backingBraretroProcess.Execute(_args);
				if (_finished != null)
				{
					// A normal return from Execute is reported as Aborted when Abort was called
					// first.
					if (_aborted)
					{
						_finished(Result.Aborted, null);
					}
					else
					{
						_finished(Result.Success, _backingBraretroProcess.Output);
					}
				}
			}
			catch (Exception exc)
			{
                LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Exception while executing a braretro process: {0}", exc);
                if (_finished == null)
                {
                    return;
                }
                // Native error 2 is the Win32 file-not-found code, reported as ClientNotFound.
                if (exc is Win32Exception && ((Win32Exception)exc).NativeErrorCode == 2)
				{
					_finished(Result.ClientNotFound, null);
				}
				else
				{
					_finished(Result.Error, null);
				}

			}
		}

		public void Abort()
		{
			// The flag is set before the process is aborted, so a normal return from Execute is
			// then reported as Aborted rather than Success.
			_aborted = true;
			_backingBraretroProcess.Abort();

		}
	}
}
