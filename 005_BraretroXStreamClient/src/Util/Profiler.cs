using System;
using System.Collections.Generic;
using PelvaZa;
using Braretro.Common.Utility;
using Braretro.XStream.Model.Build;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Client.Util
{
	/// <summary>
	/// This profiler class allows the launcher to collect runtime statistics about an XStream app's memory blocks.
	/// These blocks are then categorized and written to disk such that they can later be morphed by model-assembly into 
	/// a higher performance model composed of pre-launch data.
	/// </summary>
	public class Profiler
	{
        public bool IsStarted
        {
            get { return this._fStarted; }
        }

        #region Constructor & Properties
        /// <summary>
        /// A layerId of 0 records statistics from every layer. Any other value keeps only
        /// statistics whose SvmId matches it.
        /// </summary>
        public Profiler(int iTotalPages, Guid applicationId, uint layerId = 0)
		{
            this._iTotalPages = iTotalPages;
            this._guidUniqueId = applicationId;
            this._layerId = layerId;
		}

		private int _iTotalPages;

        private bool _fStarted = false;
        private Guid _guidUniqueId;
        private uint _layerId;
		#endregion

		#region Internals

		// (pid -> tranbscripts)
        private object _oLock = new object();
		private List<SvmExecutionStatistic> _aStats = new List<SvmExecutionStatistic>();
		// (pseudoPid -> nameOfExe)
		private Dictionary<uint, String> _tblProcessNames = new Dictionary<uint, string>();
		// (pseudoTpid -> discriminant)
		private Dictionary<uint, uint> _tblThreadDiscriminants = new Dictionary<uint, uint>();

        public void Start()
        {
            // Start throws on a second call, but after Stop it can be called again.
            if (this._fStarted)
                throw new InvalidOperationException("Profiler already started.");
            this._fStarted = true;
        }

        public void Stop()
        {
            this._fStarted = false;
        }

		public void ProcessStarted(VirtualAppSession sender, uint pid, uint pseudoPid, string sProcessName, string sStartupFilePath)
		{
            lock (_oLock)
                if (this._fStarted)
                    this._tblProcessNames.Add(pseudoPid, sProcessName.ToUpperInvariant());
		}

		public void ThreadStarted(VirtualAppSession sender, uint pseudoPid, uint pseudoTid, uint discriminant)
		{
		    lock (_oLock)
                if (this._fStarted)
                    _tblThreadDiscriminants.Add(pseudoTid, discriminant);
		}

		public void ExecutionStatistic(VirtualAppSession sender, SvmExecutionStatistic stat)
		{
		    // The layer filter runs outside the lock because it reads only immutable fields.
		    if (!_ShouldRecord(stat)) return;
			lock (_oLock)
                if (this._fStarted)
                    this._aStats.Add(stat);
		}

		/// <summary>
		/// Builds a tree: the root transcript holds one per process, and each of those holds one
		/// per thread. The stats are read without taking _oLock, so collection should have stopped
		/// first.
		/// </summary>
		public Model.Transcript.Transcript CreateTranscript()
		{
			Model.Transcript.Transcript tRoot = new Model.Transcript.Transcript(_iTotalPages); 
            tRoot.ApplicationProperties.ApplicationGuid = _guidUniqueId;

			Dictionary<uint, ProcessProfileInfo> tblProfile = new Dictionary<uint, ProcessProfileInfo>();

			foreach (SvmExecutionStatistic stat in _aStats)
			{
				ProcessProfileInfo info = null;
				if (tblProfile.ContainsKey(stat.PseudoPid))
					info = tblProfile[stat.PseudoPid];
				else
				{
					// create a new process entry...
					Model.Transcript.Transcript t = new Model.Transcript.Transcript(_iTotalPages);

					// Requires that ProcessStarted was recorded for this pseudo pid, or the
					// indexer throws KeyNotFoundException. The first statistic's tick is used as
					// the process start time.
					ProcessStartTranscriptEvent evStart = new ProcessStartTranscriptEvent(_tblProcessNames[stat.PseudoPid], stat.TickCount);

					t.AddTranscriptEvent(evStart);
					info = new ProcessProfileInfo(t);
					tblProfile.Add(stat.PseudoPid, info);
					tRoot.AddTranscript(t);
				}

				// find the corresponding thread entry..
				ThreadProfileInfo thrd = null;
				if (info.ThreadInfo.ContainsKey(stat.PseudoTid))
					thrd = info.ThreadInfo[stat.PseudoTid];
				else
				{
					// start creating a new thread sub-transcript.
					Model.Transcript.Transcript t = new Model.Transcript.Transcript(_iTotalPages);
		
					thrd  = new ThreadProfileInfo(t);
					info.ThreadInfo.Add(stat.PseudoTid, thrd);
					info.Transcript.AddTranscript(t);

					t.AddTranscriptEvent(new ThreadStartTranscriptEvent(stat.TickCount));
				}

				// add each page of this event to the transcript.
				int iStart = (int)(stat.Offset / ModelCompiler.PageSize);
				int iEnd = (int)((stat.Offset + stat.Bytes - 1) / ModelCompiler.PageSize);
				for (int ix = iStart; ix <= iEnd; ix++)
				{
					// record that the page was accessed at tick X.
					// we only record the first access.
					if (!thrd.AccessedBlocks.ContainsKey(ix))
					{
                        // Length 1 means only the start event exists yet, so the thread
                        // discriminant is set exactly once, just before the first page access.
                        // This requires that ThreadStarted was recorded for the thread.
                        if (thrd.Transcript.Length == 1)
                            ((ThreadStartTranscriptEvent) thrd.Transcript[0]).ThreadDiscriminant = _tblThreadDiscriminants[stat.PseudoTid];
						thrd.Transcript.AddTranscriptEvent(new PageAccessTranscriptEvent(stat.TickCount, ix));
						// Only the first access to each page per thread is kept, so later accesses
						// to the same page add no events.
						thrd.AccessedBlocks[ix] = true;
					}
				}
			}
			return tRoot;
		}
        
        /// <summary>
        /// Filters statistic collection for events whose resources come from a single xlayer
        /// </summary>
        /// <param name="stat"></param>
        /// <remarks>
        /// filtering by resource <b>FROM</b> specified xlayer. Note: this does not prevent accesses to resources in other xlayers,
        /// only that the accessed resource must come from the single specified xlayer
        /// </remarks>
        /// <returns></returns>
        private bool _ShouldRecord(SvmExecutionStatistic stat)
        {
            // Only the layer the resource comes from is checked, not the layer that accesses it.
            return _layerId == 0 || stat.SvmId == _layerId;
        }

		#region Inner Classes
		public class ProcessProfileInfo
		{
			#region Constructor & Properties

			public ProcessProfileInfo(Model.Transcript.Transcript t)
			{
				_oTranscript = t;
			}

			private Model.Transcript.Transcript _oTranscript = null;
			public Model.Transcript.Transcript Transcript
			{
				get { return _oTranscript; }
			}

			private Dictionary<long, ThreadProfileInfo> _hshThreadInfo = new Dictionary<long, ThreadProfileInfo>();
			public Dictionary<long, ThreadProfileInfo> ThreadInfo
			{
				get { return _hshThreadInfo; }
			}
			#endregion				
		}

		public class ThreadProfileInfo
		{
			#region Constructor & Properties
			public ThreadProfileInfo(Model.Transcript.Transcript t)
			{
				_oTranscript = t;
			}

			private Model.Transcript.Transcript _oTranscript = null;
			public Model.Transcript.Transcript Transcript
			{
				get { return _oTranscript; }
			}


			private Dictionary<long, bool> _hshAccessedBlocks = new Dictionary<long, bool>();
			public Dictionary<long, bool> AccessedBlocks
			{
				get { return _hshAccessedBlocks; }
			}

			#endregion
		}
		#endregion
		#endregion
	}
}
