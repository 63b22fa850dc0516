/*
 * Sets up a VirtualAppSession in one of two ways. ExecuteModel wires a StreamDownloadHelper to the
 * session's process, thread, statistic and idle events, but it does not launch; the caller must do
 * that. ProfileApplication wires a Profiler to the session, starts it, and launches at once inside
 * a throwaway sandbox that is deleted when the session goes idle. Both paths ask for process
 * notifications and execution stats for the given layer's Id only, then call Init with the same
 * timeout before attaching handlers.
 */
using System;
using System.IO;

using Braretro.Common.Utility;
using PelvaZa;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Client.Util
{
    /// <summary>
    /// Utility class for executing modules
    /// </summary>
	public class ModelExecute
	{
        /// <summary>
        /// Executes the model with the specified parameters
        /// </summary>
        /// <param name="sXVmPath">The xvm path.</param>
        /// <param name="sSandboxPath">The sandbox path.</param>
        /// <param name="sSessionTicket">The session ticket.</param>
        /// <param name="session">The session.</param>
        /// <param name="xEntrySvm">The x entry SVM.</param>
        /// <param name="downloader">The file downloader.</param>
        public static void ExecuteModel(string sXVmPath, String sSandboxPath, String sSessionTicket, VirtualAppSession session, StreamedSvmRef xEntrySvm, StreamDownloadHelper downloader)
        {
            downloader.Initialize();
            
            #region starting process
            // An existing sandbox is reused as is, so files left by an earlier run stay in place.
            if (!LongFile.DirectoryExists(sSandboxPath))
                LongFile.CreateDirectory(sSandboxPath);
            VirtualAppStartInfo startInfo = new VirtualAppStartInfo(sXVmPath, sSandboxPath, xEntrySvm, sSessionTicket, null);
            // The |= keeps any process flags the constructor already set and adds the background
            // JIT option.
            startInfo.ProcessFlags |= ProcessFlags.UseBackgroundJitThread;
            startInfo.NotificationFlags = NotificationFlags.SendProcessNotifications | NotificationFlags.SendExecutionStats;
            // Execution stats are reported only for the entry layer, so other layers' activity
            // never reaches the downloader.
            startInfo.ExclusiveXLayerIdToSendExecutionStatsFor = xEntrySvm.Id;

            session.Init(startInfo, 30000);
            // Idle is turned into ApplicationEnded so the downloader learns the app has finished.
            session.SessionIdle += (VirtualAppSession oSender) => { downloader.ApplicationEnded(); };
            session.ProcessStarted += new VirtualAppSession.ProcessStartedHandler(downloader.ProcessStarted);
            session.ProcessEnded += new VirtualAppSession.ProcessEndedHandler(downloader.ProcessEnded);
            session.ThreadStarted += new VirtualAppSession.ThreadStartedHandler(downloader.ThreadStarted);
            session.ExecutionStatistic += new VirtualAppSession.ExecutionStatisticHandler(downloader.ExecutionStatistic);
            #endregion
        }

        /// <summary>
        /// Profiles the module
        /// </summary>
        /// <param name="sXVmPath">The xvm path.</param>
        /// <param name="sSessionTicket">The session ticket.</param>
        /// <param name="session">The session.</param>
        /// <param name="xlayerRef">The xlayer reference.</param>
        /// <param name="profiler">The profiler.</param>
        public static void ProfileApplication(string sXVmPath, String sSessionTicket, VirtualAppSession session, SvmRef xlayerRef, Profiler profiler)
        {
            // A new Guid folder under the temp path gives each profiling run its own sandbox,
            // separate from concurrent runs.
            String sSandboxPath = Path.Combine(Path.GetTempPath(), String.Format("XStreamProfiling\\{0}", Guid.NewGuid().ToString()));
            LongFile.CreateDirectory(sSandboxPath);
            VirtualAppStartInfo startInfo = new VirtualAppStartInfo(sXVmPath, sSandboxPath, xlayerRef, sSessionTicket, null);
            startInfo.NotificationFlags = NotificationFlags.SendProcessNotifications | NotificationFlags.SendExecutionStats;
            startInfo.ExclusiveXLayerIdToSendExecutionStatsFor = xlayerRef.Id;

            session.Init(startInfo, 30000);
            session.ProcessStarted += new VirtualAppSession.ProcessStartedHandler(profiler.ProcessStarted);
            session.ThreadStarted += new VirtualAppSession.ThreadStartedHandler(profiler.ThreadStarted);
            session.ExecutionStatistic += new VirtualAppSession.ExecutionStatisticHandler(profiler.ExecutionStatistic);
            // The sandbox is deleted once the session goes idle, and its path is captured by this
            // lambda.
            session.SessionIdle += (VirtualAppSession oSender) => { LongFile.DeleteDirectory(sSandboxPath, true, true); };
            // Start must come before Launch, because Profiler drops events while not started; a
            // second Start without Stop throws.
            profiler.Start();
            session.Launch(null, null, null, null, null, null).Dispose();
        }
	}
}
