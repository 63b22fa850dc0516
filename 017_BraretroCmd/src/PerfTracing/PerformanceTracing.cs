/*
 * Holds one process-wide tracer and prefixes every event name before passing it on. The tracer
 * does nothing until EnableSendingToHub swaps in a batching one. SendTraceAsync posts the
 * collected batch to the portal's analytics path for the current container session on a background
 * task. It does this unless Offline is set or no portal root is configured.
 */
using System.Threading.Tasks;
using Braretro.Cmd.Containers;
using Braretro.Common.Shared.Tracing;
using static Braretro.Common.Shared.Tracing.PerfTracer;

namespace Braretro.Cmd.PerfTracing
{
    public static class PerformanceTracing
    {
        public static bool Offline
        {
            get { return _offline; }
            set { _offline = value; }
        }
        public static void Trace(string eventName, string moreInfo = "")
        {
            // All event names are prefixed so they can be told apart on the hub, e.g. "Launched"
            // becomes "braretro.exe-Launched".
            _tracer.Trace("braretro.exe-" + eventName, moreInfo);
        }
        /// <summary>
        /// Start/stop variant; the returned scope comes from whichever tracer is current at call
        /// time.
        /// </summary>
        public static StartStopScope TraceStart(string eventName, string moreInfo = "")
        {
            return _tracer.TraceStart("braretro.exe-" + eventName, moreInfo);
        }
        /// <summary>
        /// Replaces the tracer, so events traced before this call went to the no-op tracer. The new
        /// tracer is named from the command, and its first event records the arguments joined by
        /// spaces.
        /// </summary>
        public static void EnableSendingToHub(string command, string[] args)
        {
            _tracer = new BatchToSendToHubTracer("braretro-" + command);
            Trace("Launched", string.Join(" ", args));
        }
        public static void SendTraceAsync()
        {
            SendTraceAsync(Settings.Current);
        }
        public static void SendTraceAsync(Settings settings)
        {
            // Offline suppresses only the sending; the tracer still collects events.
            if (_offline) return;

            var portal = settings.ServiceTopology.PortalRoot;
            if (portal != null)
            {
                var traceUrl = new System.UriBuilder(portal);
                // Collapses doubled slashes, so a portal path of / gives //_analytics/... and
                // becomes /_analytics/perf/tracing/ followed by the session id. The id is read
                // here on the calling thread, not in the task.
                traceUrl.Path = (traceUrl.Path + "/_analytics/perf/tracing/" + ContainerSession.Current.Id).Replace("//", "/");
                Task.Factory.StartNew(() =>
                {
                    // Collection happens on the background thread, so events traced between this
                    // call and the task starting are included in the batch.
                    var traces = _tracer.CollectAndRestart();
                    SendTracesToServer(traceUrl.Uri, traces);
                });
            }
        }
        /// <summary>
        /// Volatile, so a tracer or flag set on one thread is seen by the background send tasks.
        /// </summary>
        private static volatile PerfTracer _tracer = PerfTracer.NullTracer;
        private static volatile bool _offline = false;
    }
}
