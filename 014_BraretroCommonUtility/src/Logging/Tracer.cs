using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Braretro.Common.Net;

namespace Braretro.Common.Logging
{
    /// <summary>
    /// One timed step of a trace. Spans started inside an open scope name that scope's span as
    /// their parent.
    /// </summary>
    [DataContract]
    public class TraceSpan
    {
        [DataMember(Name = "traceId")] public Guid TraceId { get; set; }
        [DataMember(Name = "id")] public Guid SpanId { get; private set; }
        [DataMember(Name = "parentId")] public Guid? ParentId { get; private set; }
        [DataMember(Name = "name")] public string Name { get; private set; }
        [DataMember(Name = "description")] public string Description { get; private set; }
        [DataMember(Name = "start")] public DateTime StartUtc { get; private set; }
        [DataMember(Name = "durationMs")] public double? DurationMs { get; private set; }

        internal TraceSpan(Guid traceId, Guid? parentId, string name, string description)
        {
            TraceId = traceId;
            SpanId = Guid.NewGuid();
            ParentId = parentId;
            Name = name;
            Description = description;
            StartUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Records the duration and logs it; a second call keeps the first duration.
        /// </summary>
        public void End()
        {
            if (DurationMs.HasValue)
            {
                return;
            }
            DurationMs = (DateTime.UtcNow - StartUtc).TotalMilliseconds;
            LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Trace {0} ({1}) took {2:0} ms", Name, Description, DurationMs);
        }
    }

    /// <summary>
    /// A span that is the parent of the spans started while it is open; disposing ends it.
    /// </summary>
    public class TraceScope : IDisposable
    {
        private readonly Tracer _tracer;

        internal TraceScope(Tracer tracer, TraceSpan trace)
        {
            _tracer = tracer;
            Trace = trace;
        }

        public TraceSpan Trace { get; private set; }

        public void End()
        {
            Trace.End();
            _tracer.Close(this);
        }

        public void Dispose()
        {
            End();
        }
    }

    /// <summary>
    /// Collects the spans of this process under one trace (the head scope's trace id) and sends
    /// them to the server when asked, unless Offline.
    /// </summary>
    public class Tracer
    {
        private static readonly Tracer s_current = new Tracer();

        private readonly object _lock = new object();
        private readonly List<TraceSpan> _spans = new List<TraceSpan>();
        private readonly List<TraceScope> _open = new List<TraceScope>();

        public Tracer()
        {
            HeadScope = new TraceScope(this, new TraceSpan(Guid.NewGuid(), null, "Process", "Whole run"));
            _spans.Add(HeadScope.Trace);
            _open.Add(HeadScope);
        }

        public static Tracer Current
        {
            get { return s_current; }
        }

        public static bool Offline { get; set; }

        public TraceScope HeadScope { get; private set; }

        public TraceSpan StartTrace(string name, string description)
        {
            lock (_lock)
            {
                var span = new TraceSpan(HeadScope.Trace.TraceId, _open[_open.Count - 1].Trace.SpanId, name, description);
                _spans.Add(span);
                return span;
            }
        }

        public TraceScope StartTraceScope(string name, string description)
        {
            lock (_lock)
            {
                var scope = new TraceScope(this, StartTrace(name, description));
                _open.Add(scope);
                return scope;
            }
        }

        internal void Close(TraceScope scope)
        {
            lock (_lock)
            {
                if (scope != HeadScope)
                {
                    _open.Remove(scope);
                }
            }
        }

        /// <summary>
        /// Posts the spans collected so far as JSON to the domain's tracing endpoint, with the
        /// user's ticket, and forgets them. Does nothing when Offline.
        /// </summary>
        public Task SendTracesAsync(Uri domain, string username, string ticket)
        {
            if (Offline)
            {
                return Task.FromResult(0);
            }
            TraceSpan[] spans;
            lock (_lock)
            {
                foreach (var span in _spans)
                {
                    span.TraceId = HeadScope.Trace.TraceId;
                }
                spans = _spans.ToArray();
                _spans.Clear();
            }
            return Task.Run(() =>
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(new Uri(domain, "/_analytics/tracing/" + Uri.EscapeDataString(username)));
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Headers.Add("X-Braretro-Ticket", ticket);
                    using (var stm = request.GetRequestStream())
                    {
                        new DataContractJsonSerializer(typeof(TraceSpan[])).WriteObject(stm, spans);
                    }
                    ProxyHelper.GetWebResponseSimple(request);
                }
                catch (Exception ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Sending traces failed: {0}", ex.Message);
                }
            });
        }
    }
}
