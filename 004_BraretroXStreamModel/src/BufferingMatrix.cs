using System;
using System.IO;
using System.Collections.Generic;

using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Prediction;

namespace Braretro.XStream.Model
{
	/// <summary>
	/// Buffering matrix used to simulate page transfer times given two state 
	/// </summary>

	public class BufferingMatrix
	{
		/// <summary>
		/// Buffering matrix version
		/// </summary>

		public const int Version = 1;

		/// <summary>
		/// Percentile of time delta measurements to pick when constructing
		/// buffering matrix;
		/// </summary>

		public const int TimeDeltaPercentile= 66;

		/// <summary>
		/// Model that this matrix belongs to
		/// </summary>

		private Model _m;

		/// <summary>
		/// 2-D matrix mapping source to target buffering states
		/// </summary>

		private Dictionary<State, Dictionary<State, int>> _dictMatrix;

		/// <summary>
		/// Initializes a new instance of the <see cref="BufferingMatrix" /> class.
		/// </summary>

		public BufferingMatrix(
			Model m)
		{
			//Store model reference for future usage

			_m = m;

			//Create dictionary for 2-D matrix

			_dictMatrix = new Dictionary<State,Dictionary<State,int>>();
		}

		/// <summary>
		/// Gets the specified entry in the buffering matrix; if not found returns -1
		/// </summary>

		public int GetEntry(
			State s, 
			State t)
		{
			//If state not found return -1

			if (!_dictMatrix.ContainsKey(s))
			{
				// -1 marks "no measurement"; Save writes the same sentinel and Load skips negative
				// entries, so a real delta is never negative.
				return -1;
			}

			//If entry not found return -1

			if (!_dictMatrix[s].ContainsKey(t))
			{
				return -1;
			}

			//Return matrix entry

			return _dictMatrix[s][t];
		}

		/// <summary>
		/// Build traffic matrix from a collection of transcripts
		/// </summary>

		public void BuildFromTranscripts(
			IEnumerable<Braretro.XStream.Model.Transcript.Transcript> lTranscripts)
		{
			//Build two-level dictionary that temporarily captures
			//time measurements between states

			Dictionary<State, Dictionary<State, List<int>>> dictMatrix =
				new Dictionary<State, Dictionary<State, List<int>>>();

			//Build dictionary that maps pages to buffering states

			Dictionary<int, State> dictBufferStates = _MapBufferingStates(_m);

			//Iterate over transcripts

			foreach (Braretro.XStream.Model.Transcript.Transcript t in lTranscripts)
			{
				//Get corrected base ticks difference

				long lBaseTicks = long.MaxValue;

				// Base ticks is the earliest first-event time, in milliseconds, across every
				// thread run of this transcript; it becomes the origin's start time for every run.
				foreach (Braretro.XStream.Model.Transcript.Transcript cs in t.Children)
				{
					foreach (Braretro.XStream.Model.Transcript.Transcript s in cs.Children)
					{
						//Handle no event case
						
						if (s.Length == 0)
						{
							// An empty run has no first event and would throw on index 0.
							continue;
						}

						//Compute ticks for first item

						long lTicksFirst = s[0].Ticks / TimeSpan.TicksPerMillisecond;

						//Update base ticks

						if (lTicksFirst < lBaseTicks)
						{
							lBaseTicks = lTicksFirst;
						}
					}
				}

				//Iterate over all children subtranscripts

				foreach (Braretro.XStream.Model.Transcript.Transcript c in t.Children)
				{
					//Get associated process state if any

					ProcessStartState psState = null;

					// Only the first event of a process subtranscript is checked; c[0] throws if
					// the subtranscript has no events.
					ProcessStartTranscriptEvent pe = 
						c[0] as ProcessStartTranscriptEvent;

					// Without a process start event psState stays null and every thread start in
					// this process is ignored.
					if (pe != null)
					{
						//Get transition for process

						Transition pt = 
							_m.OriginState.FindTransitionForProcessName(pe.ProcessName);

						//The process state we want to find is the target of this 
						//process transition

						psState = (pt.Target as ProcessStartState);
					}

					//Iterate over all thread runs

					foreach (Braretro.XStream.Model.Transcript.Transcript r in c.Children)
					{
						//Create dictionary of initial ticks for each state exercized

						Dictionary<State, long> dictInitTicks = 
							new Dictionary<State, long>();

						//First state is origin

						dictInitTicks[_m.OriginState] = lBaseTicks;

						//Iterate over the run and capture when various states become active

						for (int i = 0; i < r.Length; i++)
						{
							if (r[i] is ThreadStartTranscriptEvent)
							{
								//Lookup thread discriminant value

								ThreadStartTranscriptEvent te = 
									r[i] as ThreadStartTranscriptEvent;

								//Find thread start state for this process state

								ThreadStartState tsState = null;

								// The transition lookup result is dereferenced directly, so an
								// unknown discriminant on a known process would throw unless the
								// lookup returns a non-null transition.
								if (psState != null)
								{
									Transition ptst = 
										psState.FindTransitionForThreadDiscriminant(te.ThreadDiscriminant);

									tsState = (ptst.Target as ThreadStartState);
								}

								//If the thread discriminant is not associated with a path
								//in the model just ignore it as it won't have affect on
								//the traffic matrix

								if (tsState != null)
								{
									dictInitTicks[tsState] = 
										r[i].Ticks / TimeSpan.TicksPerMillisecond;
								}
							}
							else
							{
								PageAccessTranscriptEvent pa = 
									r[i] as PageAccessTranscriptEvent;

								if(pa != null && 
									dictBufferStates.ContainsKey(pa.Page))
								{
									// Only the first access to a buffering page counts; later
									// accesses to the same page keep the earliest time.
									if (!dictInitTicks.ContainsKey(dictBufferStates[pa.Page]))
									{
										dictInitTicks[dictBufferStates[pa.Page]] =
											r[i].Ticks / TimeSpan.TicksPerMillisecond;
									}
								}
							}
						}

						//Go over state pairs and create matrix entries for them

						foreach (State s1 in dictInitTicks.Keys)
						{
							// Every ordered pair is visited, including s1 == s2, which records a
							// zero delta.
							foreach (State s2 in dictInitTicks.Keys)
							{
								//If tick counts are equal or s1 comes before s2 record
								//measurement (we might have >= case if the same leading edge
								//state is included as the target of two transitions)

								if (dictInitTicks[s1] <= dictInitTicks[s2])
								{
									//Construct time delta in millisec

									int iTimeDelta = (int)
										(dictInitTicks[s2] - dictInitTicks[s1]);

									//Store measurement

									if (!dictMatrix.ContainsKey(s1))
									{
										dictMatrix[s1] =
											new Dictionary<State, List<int>>();
									}

									if (!dictMatrix[s1].ContainsKey(s2))
									{
										dictMatrix[s1][s2] =
											new List<int>();
									}

									dictMatrix[s1][s2].Add(iTimeDelta);
								}
							}
						}
					}
				}
			}

			//Create a new dictionary for 2-D buffer matrix

			_dictMatrix = new Dictionary<State, Dictionary<State, int>>();

			//Go over measurement dictionary and pick the indicated percentile
			//using the lower measurement in case of tie

			foreach (State s1 in dictMatrix.Keys)
			{
				foreach (State s2 in dictMatrix[s1].Keys)
				{
					//Sort measurements

					dictMatrix[s1][s2].Sort(delegate(int i1, int i2) {return i1.CompareTo(i2);});

					//Create new dictionary for buffer matrix entry if not yet created

					if (!_dictMatrix.ContainsKey(s1))
					{
						_dictMatrix[s1] = new Dictionary<State, int>();
					}

					//Pick percentile and use it as new matrix entry

					int idx1 = (dictMatrix[s1][s2].Count * TimeDeltaPercentile) / 100;
					int idx2 = (idx1 + 1 < dictMatrix[s1][s2].Count) ? (idx1 + 1) : idx1;

					int iTimeDelta1 = dictMatrix[s1][s2][idx1];
					int iTimeDelta2 = dictMatrix[s1][s2][idx2];

					// Integer division rounds down, so the tie-break favours the lower value.
					int iMiddleTimeDelta = (iTimeDelta1 + iTimeDelta2) / 2;

					_dictMatrix[s1][s2] = iMiddleTimeDelta;
				}
			}
		}

		/// <summary>
		/// Builds a dictionary that maps pages to buffering states
		/// </summary>

		Dictionary<int, State> _MapBufferingStates(
			Model m)
		{			
			//Prepare dictionary

			Dictionary<int, State> dictResult = new Dictionary<int, State>();

			//Go over all buffering states we have

			foreach (State s in m.States)
			{
				// The first predecessor with a real path transition and a non-empty page sequence
				// supplies the page; others are ignored.
				if (BufferingSchedule.IsBufferState(s))
				{
					//Buffering should occur immediately after last page
					//of preceeding state

					int iPage = -1;

					foreach (State sPred in m.GetPredStates(s))
					{
						//Get corresponding path transition

						Transition t = sPred.FindTransitionForTarget(s);

						//Might be null if sPred is not a path target for the
						//buffering state s, in this case ignore

						if (t != null && t.PageSequence.LastPage >= 0)
						{
							iPage = t.PageSequence.LastPage;
							break;
						}
					}

					//Update buffering page to state mapping

					if (iPage >= 0)
					{
						// Two buffer states ending on the same page collide and the later one in
						// state order wins.
						dictResult[iPage] = s;
					}
				}
			}

			//Return dictionary to caller

			return dictResult;
		}

		/// <summary>
		/// Saves the buffering matrix to the given writer
		/// </summary>

		public void Save(
			BinaryWriter writer)
		{
			//Save version

			writer.Write((byte)Version);

			//Save number of entries

			writer.Write((uint)_dictMatrix.Keys.Count);

			//Save state list

			List<State> lStates = new List<State>();
			// Sorting by Id fixes the row and column order on disk; Load relies on the same list
			// order for both dimensions.
			lStates.AddRange(_dictMatrix.Keys);
			lStates.Sort(delegate(State s1, State s2) {return s1.Id.CompareTo(s2.Id);});

			foreach (State s in lStates)
			{
				writer.Write((uint)s.Id);
			}

			//Save buffer matrix

			foreach (State s1 in lStates)
			{
				foreach (State s2 in lStates)
				{
					// Every listed state has a row, since the list comes from the dictionary keys,
					// but columns can be missing and are written as -1.
					if(_dictMatrix[s1].ContainsKey(s2))
					{
						writer.Write(_dictMatrix[s1][s2]);
					}
					else
					{ 
						// The matrix is written dense: N ids then N × N ints, so size grows as N
						// squared.
						writer.Write(-1);
					}
				}
			}
		}

		/// <summary>
		/// Loads the buffering matrix from the given reader
		/// </summary>

		public void Load(
			BinaryReader reader)
		{
			//Prepare result

			_dictMatrix = new Dictionary<State, Dictionary<State, int>>();

			//Load version

			if (reader.ReadByte() > Version)
			{
				// Older or equal versions are accepted; only newer ones are refused.
				throw new InvalidDataException("Forward buffering matrix version");
			}

			//Get number of entries

			uint uEntries = reader.ReadUInt32();

			//Load state list

			List<uint> lStates = new List<uint>();

			// The ids read here are indexes into the model's state table, so the model's states
			// must be loaded before this matrix.
			for (int i = 0; i < uEntries; i++)
			{
				lStates.Add(reader.ReadUInt32());
			}

			//Load buffer matrix

			for (int i = 0; i < uEntries; i++)
			{
				//Lookup source state

				State sSrc = _m.GetState(lStates[i]);

				// GetState returns null for an unknown id, and that null becomes a dictionary key,
				// which throws.
				for (int j = 0; j < uEntries; j++)
				{
					//Read time delta

					int iTimeDelta = reader.ReadInt32();

					//Save buffer matrix entry if defined

					if (iTimeDelta >= 0)
					{
						//Lookup target state

						State sTgt = _m.GetState(lStates[j]);

						//Save matrix entry

						if (!_dictMatrix.ContainsKey(sSrc))
						{
							_dictMatrix[sSrc] = new Dictionary<State, int>();
						}

						_dictMatrix[sSrc][sTgt] = iTimeDelta;
					}
				}
			}
		}
	}
}
