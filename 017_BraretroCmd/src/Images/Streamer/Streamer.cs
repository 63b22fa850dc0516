/*
 * Runs a streamed application. It opens a virtual app session, wires a stream downloader to it,
 * launches the program once the prefetch sequence is ready, and waits until the program finishes
 * or streaming fails. Stream supplies a temporary file for the streamed layer. _DoStream nests the
 * session, command server, disconnect watcher and layer reference so they are disposed in reverse
 * order. Downloader and session events feed one TaskCompletionSource and one AutoResetEvent. The
 * calling thread blocks on the event, then turns monitor errors, a missing process or exceptions
 * into a Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Braretro.Cmd.Containers;
using Braretro.Cmd.DRM;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.WebStream;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.XStream.Client.Util;
using Braretro.XStream.Model.Build;

namespace Braretro.Cmd.Images.Streamer
{

	// based on Launcher
	public class Streamer
	{
		public delegate void ImageDownloadedDelegate(string fileName);
		public delegate void PrefetchCompletedDelegate();

		private readonly RunnableSvmSet _svmSet;
		private readonly string _model;
		protected readonly Credential _cred;
		private readonly bool _enableDiagnostics;
		protected readonly ContainerMeta _containerMeta;
		private readonly Paths _paths;
		private readonly IDictionary<string, string> _envVariablesOverrides;
		private IEnumerable<VmSettings> _disabledVmSettings;
		private string _args;
		private LineOutput _lineOutput;
		private StreamRepoCache _cache;
		private int _stopAfterRemoteDisconnect;
		private ContainerStateNotifier _notifier;
		private ContainerSession _containerSession;

		/// <summary>
		/// Called with the temp file path when the whole stream has been downloaded. The file lives
		/// in a temp directory that is removed when Stream returns.
		/// </summary>
		public ImageDownloadedDelegate ImageDownloaded;

		public Streamer(
			RunnableSvmSet svmSet,
			ContainerMeta containerMeta,
			string model,
			Credential cred,
			bool enableDiagnostics,
			Paths paths,
			StreamRepoCache cache,
			IDictionary<string, string> envVariablesOverrides,
			IEnumerable<VmSettings> disabledVmSettings,
			string args,
			LineOutput lineOutput,
			int stopAfterRemoteDisconnect,
			ContainerStateNotifier notifier,
			ContainerSession containerSession)
		{
			_svmSet = svmSet;
			_containerMeta = containerMeta;
			_model = model;
			_cred = cred;
			_enableDiagnostics = enableDiagnostics;
			_paths = paths;
			_envVariablesOverrides = envVariablesOverrides;
			_disabledVmSettings = disabledVmSettings;
			_args = args;
			_cache = cache;
			_lineOutput = lineOutput;
			_stopAfterRemoteDisconnect = stopAfterRemoteDisconnect;
			_notifier = notifier;
			_containerSession = containerSession;
		}

		public string Model { get { return _model; } }
		public Credential Creds { get { return _cred; } }
		public string ContainerId { get { return _containerMeta.Id; } }

		public Result Stream()
		{
			using (var tempDir = new TempDir())
			{
				// A fresh GUID name inside the temp directory. The directory is disposed after
				// _DoStream returns, so the file only exists for the session.
				var tempFile = Path.Combine(tempDir.Path, Guid.NewGuid().ToString());
				return _DoStream(tempFile);
			}
		}

		/// <summary>
		/// Virtual so a subclass can supply another downloader; the default one reads through the
		/// repository cache.
		/// </summary>
		protected virtual StreamDownloadHelper CreateStreamer(StreamedSvmRef svmRef)
		{
			return new RepoStreamDownloader(_cred, svmRef, Model, _cache);
		}

		protected virtual RuntimeMonitor CreateRuntimeMonitor(VirtualAppSession session)
		{
			RuntimeMonitorConfig cfg = null;
			// Without a web service root, the monitor is given a null config.
			if (Settings.Current.ServiceTopology.StartWebServiceRoot != null)
			{
				cfg = new RuntimeMonitorConfig(_containerMeta,
					Settings.Current.ServiceTopology.Domain,
					Settings.Current.ServiceTopology.StartWebServiceRoot,
					ContainerId);
			}

			return new RuntimeMonitor(cfg, session, Creds);
		}

		/// <summary>
		/// Whether the runtime monitor (usage and licence checks) is started for the session.
		/// </summary>
		protected virtual bool ShouldUseDrm()
		{
			return true;
		}

		private Result _DoStream(string tempFile)
		{
			// get vapp
			using (var vappMgr = new VirtualAppManager(4096, _containerMeta.Id))
			{
				using (var session = vappMgr.CreateSession())
				{
					// The command server and the disconnect watcher wrap the whole streaming run
					// and are disposed before the session.
					using (new CmdServer(_containerMeta.Id, session.Id, vappMgr, _containerSession))
					{
						using (new StopAfterRemoteDisconnect(session.Id, vappMgr, _stopAfterRemoteDisconnect))
						{
							//XLayer needs to exit before VirtualAppManager is Disposed because it has a streambuffer reference
							//it will attempt to Dispose after the stream has ended
							using (var xlayerRef = new StreamedSvmRef(tempFile, vappMgr.BlockSize, vappMgr.Name))
							{
								return _DoStream(session, xlayerRef, tempFile);
							}
						}
					}
				}
			}
		}

		private Result _DoStream(VirtualAppSession session, StreamedSvmRef xlayerRef, string tempFile)
		{
			var taskCompletion = new TaskCompletionSource<Result>();


			using (var drm = CreateRuntimeMonitor(session))
			{
				using (new WebStreamManager(_containerMeta, _cred, _lineOutput))
				{
					// The layer is set before SelectStartupFile and PrepareSessionInfo, which both
					// receive the set.
					_svmSet.SetStreamedLayer(xlayerRef);

					var startup = AppSessionHelper.SelectStartupFile(_containerMeta, _svmSet, _args);

					var startInfo = AppSessionHelper.PrepareSessionInfo(
						_paths,
						_containerMeta,
						_svmSet,
						startup,
						_cred,
						null,
						_enableDiagnostics, true, !Settings.Current.EnableDrmLogging, _disabledVmSettings, xlayerRef.Id);

					// Assigned on the prefetch callback's thread and read by this thread after the
					// event is signalled.
					VirtualProcess app = null;
					// Signalled by whichever happens first: launch or stopped launch after
					// prefetch, a download exception, a start failure, or the session going idle.
					var launchedOrExitedEvent = new AutoResetEvent(false);

					var trace = Tracer.Current.StartTrace("ConfigLauncher._DoStream", "Prefetching image");
					var downloader = CreateStreamer(xlayerRef);
					downloader.PrefetchComplete += s =>
					{
						trace.End();

						//Send prefetch trace
						if (_cred != null)
						{
							Guid launchId;

							// A launch id that does not parse as a GUID leaves the trace id
							// unchanged.
							if (Guid.TryParse(_containerSession.LaunchId, out launchId))
							{
								Tracer.Current.HeadScope.Trace.TraceId = launchId;
							}

							Tracer.Current.SendTracesAsync(Settings.Current.ServiceTopology.Domain, _cred.Username, _cred.Ticket);
						}
						else
						{
							LogManager.Current.Trace(LogManager.TraceLevel.Info, "Not sending traces to server due to missing credentials");
						}

						try
						{
							// Launch payload after the prefetch sequence has been downloaded.
							// The application might start to access files located in the middle of the image,
							// and we do want to boost the identification process, by having all
							// current traffic stopped.
							app = session.Launch(startup.Command, startup.Verb, startup.Parameters, _containerMeta.WorkingDir, null, _envVariablesOverrides);
							_notifier.NotifyRunning();
						}
						catch (InvalidOperationException ex)
						{
							//If the Session is asked to stop during the prefetch trace it will throw InvalidOperationException
							//Return result indicating that the container was stopped
							LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Session requested to shutdown during prefetch sequence download: {0}", ex);
							// TrySetResult is used because another handler may already have
							// completed the task, and only the first completion counts.
							taskCompletion.TrySetResult(Result.Failed(Properties.Resources.Utils_StreamDownload_Stopped));

							//Shutdown the XStream client
							downloader.Shutdown();
						}

						// Signalled in both the launched and stopped cases, so the waiting thread
						// wakes either way.
						launchedOrExitedEvent.Set();
					};
					downloader.StreamDownloadComplete += s =>
					{
						if (ImageDownloaded != null)
						{
							ImageDownloaded(tempFile);
						}
					};
					// make sure download do not continue if session is stopped
					downloader.DownloadException += (sender, ex) =>
					{
						// The session is shut down only while the downloader is initialized,
						// prefetching or downloading sequences. In later stages the exception just
						// completes the task.
						if (sender.CurrentStage == StreamDownloadHelper.Stage.Initialized
							|| sender.CurrentStage == StreamDownloadHelper.Stage.Prefetching
							|| sender.CurrentStage == StreamDownloadHelper.Stage.DownloadingSequences)
						{
							try
							{
								LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Session requested to shutdown because of exception: {0}\n{1}", ex.Message, ex.StackTrace);
								session.Shutdown();
							}
							catch (Exception killEx)
							{
								LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to shutdown virtual session: {0}\n{1}", killEx.Message, killEx.StackTrace);
							}
						}
						launchedOrExitedEvent.Set();
						taskCompletion.TrySetException(ex);
						return true;
					};
					// If the session goes idle before prefetch completes, app stays null and the
					// result becomes the stopped message.
					session.SessionIdle += s =>
					{
						launchedOrExitedEvent.Set();
						taskCompletion.TrySetResult(Result.Success());
					};
					downloader.Initialize();
					session.Init(startInfo, 5000);
					// stop downloading when the application ends
					session.SessionIdle += oSender => downloader.ApplicationEnded();
					// content accessor wiring
					session.ProcessStarted += downloader.ProcessStarted;
					session.ProcessEnded += downloader.ProcessEnded;
					session.ThreadStarted += downloader.ThreadStarted;
					session.ExecutionStatistic += downloader.ExecutionStatistic;

					// Start runs on a pool thread so this thread can wait on the event. A failure
					// to start the monitor or the downloader faults the task and wakes the waiter.
					ThreadPool.QueueUserWorkItem(o =>
					{
						try
						{
							// XStream client start downloading content
							// After prefetch sequence is complete, actual application process/thread starts
							if (ShouldUseDrm())
								drm.Start();
							downloader.Start();
						}
						catch (Exception ex)
						{
							LogManager.Current.Trace(LogManager.TraceLevel.Error, "Streaming session was interrupted by exception: {0}\n{1}", ex.Message, ex.StackTrace);
							taskCompletion.TrySetException(ex);
							launchedOrExitedEvent.Set();
						}
					});
					// Wait for downloader prefetch sequence to complete.
					try
					{
						// Blocks with no timeout until one of the handlers signals.
						launchedOrExitedEvent.WaitOne();
						// After a normal launch the task is still pending, so this blocks until
						// the session goes idle or a download fails. A faulted task rethrows here
						// as AggregateException.
						Result result = taskCompletion.Task.Result;
						// error message picked up from RuntimeMonitor
						if (drm.LastError != null)
						{
							return Result.FailedDrm(drm.LastError);
						}

						// app stopped/suspended manually
						if (app == null)
						{
							return Result.Failed(Properties.Resources.Utils_StreamDownload_Stopped);
						}
						// app returned with error
						if (result.IsFailure)
						{
							return result;
						}
						try
						{
							// wait for app process to exit
							result.AppExitCode = app.ExitCode;
						}
						catch (Exception ex)
						{
							LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception getting process ExitCode: {0}", ex.Message);
							result.AppExitCode = null;
						}
						return result;
					}
					catch (AggregateException aggEx)
					{
						// A launched process is given 3000 ms to exit before it is killed.
						if (app != null)
						{
							// try seconds to handle some debug events
							TryKill(app, 3000);
						}

						string errorMsg;
						if (drm.LastError != null)
						{
							errorMsg = drm.LastError.ErrorMessage;
						}
						else
						{
							// Flatten unwraps nested aggregates, so InnerException is a real
							// cause, which is then mapped to a network or a generic message.
							AggregateException flattened = aggEx.Flatten();
							errorMsg = _GetErrorMessage(flattened.InnerException);
						}
						return Result.Failed(errorMsg);
					}
					finally
					{
						if (app != null)
						{
							// The process handle is disposed on every exit path, including the
							// early returns.
							app.Dispose();
						}
					}
				}
			}
		}

		private string _GetErrorMessage(Exception ex)
		{
			// Socket, web and protocol-violation exceptions are reported as network failures;
			// anything else is reported as a generic streaming failure.
			if (ex is System.Net.Sockets.SocketException || ex is WebException ||
				ex is ProtocolViolationException)
			{
				return Properties.Resources.Utils_StreamDownload_Failed_NetworkFailure;
			}
			return Properties.Resources.Utils_StreamDownload_Failed;
		}

	    private void TryKill(VirtualProcess process, int timeout)
	    {
	        // Only a process still running after the timeout is killed, by id, through
	        // ProcessUtil.KillTree.
	        if (!process.WaitForExit(timeout))
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Virtual Process PID={0} who did not respond to shutdown VM command will be killed now.", process.Id);

                ProcessUtil.KillTree(process.Id);
            }
	    }
	}
}
