/*
 * Times a using block: construction records the clock and logs the start, and Dispose logs the
 * elapsed milliseconds under the given id or a fresh GUID.
 */
using System;

using TelvoVex.Common.Logging;

namespace TelvoVex.Common {
	public class PerfTracer : IDisposable {
		public PerfTracer(LogManager logger, string id = null) {
			_logger = logger;
			_startTime = DateTime.Now;
			_id = id ?? Guid.NewGuid().ToString();

			_logger.Trace(LogManager.TraceLevel.Debug, "Starting perf block '{0}'...", _id);
		}

		public void Dispose() {
			var elapsed = DateTime.Now - _startTime;
			// Blocks over 100 ms log at Medium instead of Debug.
			var level = elapsed.TotalMilliseconds <= 100.0 ? LogManager.TraceLevel.Debug : LogManager.TraceLevel.Medium;

			_logger.Trace(level, "Perf block '{0}' ended. Elapsed time: {1}ms", _id, elapsed.TotalMilliseconds);
		}

		private LogManager _logger;
		private DateTime _startTime;
		private string _id;
	}
}
