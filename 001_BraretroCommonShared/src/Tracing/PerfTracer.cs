using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Braretro.Common.Shared.Tracing
{
    /// <summary>
    /// One traced event: its name, extra information and when it happened.
    /// </summary>
    [DataContract]
    public class TraceEvent
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "info")] public string MoreInfo { get; set; }
        [DataMember(Name = "time")] public DateTime Time { get; set; }
        [DataMember(Name = "elapsedMs")] public long? ElapsedMs { get; set; }
    }

    /// <summary>
    /// Collects perf events. The base tracer is the null tracer and keeps nothing; the batching
    /// tracer keeps them until they are collected and sent to the hub.
    /// </summary>
    public class PerfTracer
    {
        public static readonly PerfTracer NullTracer = new PerfTracer();

        public virtual void Trace(string eventName, string moreInfo = "", long? elapsedMs = null)
        {
        }

        public StartStopScope TraceStart(string eventName, string moreInfo = "")
        {
            Trace(eventName + "-Start", moreInfo);
            return new StartStopScope(this, eventName, moreInfo);
        }

        public virtual List<TraceEvent> CollectAndRestart()
        {
            return new List<TraceEvent>();
        }

        public static void SendTracesToServer(Uri url, List<TraceEvent> traces)
        {
            if (traces.Count == 0) return;
            using (var body = new MemoryStream())
            using (var client = new WebClient())
            {
                new DataContractJsonSerializer(typeof(List<TraceEvent>)).WriteObject(body, traces);
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadData(url, "POST", body.ToArray());
            }
        }

        public class BatchToSendToHubTracer : PerfTracer
        {
            public BatchToSendToHubTracer(string source)
            {
                _source = source;
            }

            public override void Trace(string eventName, string moreInfo = "", long? elapsedMs = null)
            {
                lock (_events)
                    _events.Add(new TraceEvent { Name = eventName, MoreInfo = _source + ": " + moreInfo, Time = DateTime.UtcNow, ElapsedMs = elapsedMs });
            }

            public override List<TraceEvent> CollectAndRestart()
            {
                lock (_events)
                {
                    var collected = new List<TraceEvent>(_events);
                    _events.Clear();
                    return collected;
                }
            }

            private readonly string _source;
            private readonly List<TraceEvent> _events = new List<TraceEvent>();
        }
    }

    /// <summary>
    /// Traces the stop of an event started by TraceStart, with the elapsed time, when disposed.
    /// </summary>
    public class StartStopScope : IDisposable
    {
        public StartStopScope(PerfTracer tracer, string eventName, string moreInfo)
        {
            _tracer = tracer;
            _eventName = eventName;
            _moreInfo = moreInfo;
        }

        public void Dispose()
        {
            _tracer.Trace(_eventName + "-Stop", _moreInfo, _watch.ElapsedMilliseconds);
        }

        private readonly PerfTracer _tracer;
        private readonly string _eventName;
        private readonly string _moreInfo;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
    }
}
