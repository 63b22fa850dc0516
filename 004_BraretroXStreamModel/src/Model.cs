using System;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

using Braretro.Common.Utility;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata.Traversals;
using Braretro.XStream.Model.ThreadTopology;
using Braretro.XStream.Model.Prediction;

namespace Braretro.XStream.Model
{
	/// <summary>
	/// Access model for data-parallel runtime
	/// </summary>

	public class Model
	{
		/// <summary>
		/// Signature marking the start of the access model file
		/// </summary>

		public const string Signature = "XSMo";

		/// <summary>
		/// Model version
		/// </summary>

		public const int Version = 1;

		/// <summary>
		/// Id of the origin state
		/// </summary>

		public const int OriginStateId = 0;

		/// <summary>
		/// Id of the panic state
		/// </summary>

		public const int PanicStateId = -1;

		/// <summary>
		/// Id of object location
		/// </summary>

		public const int ObjectStateId = -2;

		/// <summary>
		/// Base Xenon source path for application
		/// </summary>

		public string SourcePath;

		/// <summary>
		/// Developer-specified staging path
		/// </summary>

		public string ApplicationPath;

		/// <summary>
		/// Total number of pages
		/// </summary>

		private int _iTotalPages;

		/// <summary>
		/// Origin state
		/// </summary>

		private State _stateOrigin;

		/// <summary>
		/// Panic state
		/// </summary>

		private State _statePanic;

		/// <summary>
		/// Object state singleton
		/// </summary>

		public readonly State ObjectState;

		/// <summary>
		/// Collection of assets used by this model
		/// </summary>

		Braretro.XStream.Model.Assets.AssetCollection _assets;

		/// <summary>
		/// Thread topology model for this model
		/// </summary>

		Braretro.XStream.Model.ThreadTopology.ThreadTopologyModel _threadtopo;

		/// <summary>
		/// Index for mapping object paths to model contexts
		/// </summary>

		Braretro.XStream.Model.Assets.ObjectIndex _objidx;

		/// <summary>
		/// Buffering matrix for estimating times between two states
		/// </summary>

		public readonly BufferingMatrix BufferingMatrix;

		/// <summary>
		/// Model default performance characeritics
		/// </summary>
		
		public readonly PerformanceCharacteristics DefaultPerformanceCharacteristics;

		/// <summary>
		/// Model-level license properties
		/// </summary>

		public readonly LicenseProperties LicenseProperties;

		/// <summary>
		/// Set true if a prefetch has been applied to this model
		/// </summary>

		private bool _fPrefetch;

		/// <summary>
		/// Index of pages present in the model
		/// </summary>

		private Dictionary<int, bool> _dictPages;

		/// <summary>
		/// Lookup of states by Id
		/// </summary>

		private Dictionary<long, State> _dictStates;

		/// <summary>
		/// Lookup of transitions by Id
		/// </summary>

		private Dictionary<long, Transition> _dictTransitions;

		/// <summary>
		/// Inverse index mapping states to their predecessor states
		/// </summary>

		private Dictionary<State, List<State>> _dictInverse;

		/// <summary>
		/// Gets the total number of pages in the model
		/// </summary>

		public int TotalPages
		{
			get
			{
				return _iTotalPages;
			}
		}

		/// <summary>
		/// Gets the origin state
		/// </summary>

		public State OriginState
		{
			get
			{
				return _stateOrigin;
			}

			set
			{
				_stateOrigin = value;
			}
		}

		/// <summary>
		/// Gets the panic state
		/// </summary>

		public State PanicState
		{
			get
			{
				return _statePanic;
			}
		}

		/// <summary>
		/// Gets the states
		/// </summary>

		public IEnumerable<State> States
		{
			get
			{
				foreach (State s in _dictStates.Values)
				{
					yield return s;
				}
			}
		}

		/// <summary>
		/// Gets state count
		/// </summary>


		public int StateCount
		{
			get
			{
				return _dictStates.Count;
			}
		}

		/// <summary>
		/// Gets transitions count
		/// </summary>

		public int TransitionsCount
		{
			get
			{
				return _dictTransitions.Count;
			}
		}

		/// <summary>
		/// Gets the list of transitions
		/// </summary>

		public IEnumerable<Transition> Transitions
		{
			get
			{
				foreach (Transition t in _dictTransitions.Values)
				{
					yield return t;
				}
			}
		}

		/// <summary>
		/// Gets the asset collection for this model
		/// </summary>

		public AssetCollection Assets
		{
			get
			{
				return _assets;
			}

			set
			{
				_assets = value;
			}
		}

		/// <summary>
		/// Gets thread topology model for this model
		/// </summary>

		public Braretro.XStream.Model.ThreadTopology.ThreadTopologyModel ThreadTopologyModel
		{
			get
			{
				return _threadtopo;
			}
		}

		/// <summary>
		/// Gets index for mapping object paths to model contexts 
		/// </summary>

		public Braretro.XStream.Model.Assets.ObjectIndex ObjectIndex
		{
			get
			{
				return _objidx;
			}

			set
			{
				_objidx = value;
			}
		}

		/// <summary>
		/// Next Id to be assigned for a state created
		/// </summary>

		private long _lNextStateId;
		
		/// <summary>
		/// True if model contains prefetch pages
		/// </summary>

		public bool Prefetch
		{
			get
			{
				return _fPrefetch;
			}
		}	

		/// <summary>
		/// Initializes a new instance of the <see cref="Model" /> class.
		/// </summary>

		public Model(
			int iTotalPages)
		{
			//Save total pages

			_iTotalPages = iTotalPages;

			//By default assume does load with prefetch

			_fPrefetch = false;

			//Create asset collection

			_assets = new AssetCollection(this);

			//CReate thread topology model

			_threadtopo = new ThreadTopologyModel(this);

			//Create object index

			_objidx = new ObjectIndex(this);

			//Create buffering matrix

			BufferingMatrix = new BufferingMatrix(this);

			//Create default performance characteristics

			DefaultPerformanceCharacteristics = new PerformanceCharacteristics();

			//Create license properties

			LicenseProperties = new LicenseProperties(this);

			//Create initial state dictionaries

			_lNextStateId = 1; // id 0 is reserved for origin state

			_dictStates = new Dictionary<long, State>();
			_dictTransitions = new Dictionary<long, Transition>();
			_dictPages = new Dictionary<int, bool>();

			//Create origin state

			_stateOrigin = CreateGenericState();
			// Origin, panic and object states get fixed ids 0, -1 and -2 after creation,
			// overwriting whatever id the new state had.
			_stateOrigin.Id = OriginStateId;

			//Create panic state

			_statePanic = CreateGenericState();
			// The state was stored in the lookup under its earlier id, so the lookup key and the
			// state Id now differ until UpdateIdsAndIndexes runs.
			_statePanic.Id = PanicStateId;

			//Create singleton object state

			ObjectState = CreateGenericState();
			ObjectState.Id = ObjectStateId;
		}

		/// <summary>
		/// Create a instance of a generic state
		/// </summary>

		public State CreateGenericState()
		{
			//Create new state instance

			State sNew = new State();

			//Assign generic state number

			sNew.Id = _lNextStateId;
			_lNextStateId++;

			//Update state lookup

			_dictStates[sNew.Id] = sNew;

			//Return new state to caller

			return sNew;
		}

		/// <summary>
		/// Replaces old state with new in order to implement state optimizations
		/// such as prefetch
		/// </summary>

		public void ReplaceState(State sOld, State sNew)
		{
			//Go over states and replace them

			foreach (State sCurrent in _dictStates.Values)
			{
				//Go over transitions for this state

				foreach (Transition t in sCurrent.Transitions)
				{
					//Update if target is matched

					if (t.Target == sOld)
					{
						// Only transition targets and the origin are redirected; sOld's own
						// outgoing transitions are not moved to sNew.
						t.Target = sNew;
					}
				}
			}

			//Update origin if needed

			if (OriginState == sOld)
			{
				// The BFS renumbering starts from the origin, so the origin must point at the new
				// state before the rebuild.
				OriginState = sNew;
			}

			//Rebuild indexes

			UpdateIdsAndIndexes();
		}

		/// <summary>
		/// Gets state for the specified Id
		/// </summary>

		public State GetState(long i)
		{
			if (_dictStates.ContainsKey(i))
			{
				return _dictStates[i];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Gets all predecessor states for s
		/// </summary>

		public List<State> GetPredStates(State s)
		{
			//Get at fixed index structure 

			if (_dictInverse.ContainsKey(s))
			{
				// The returned list is the index's own list, so callers that modify it change the
				// index. The index exists only after a load or UpdateIdsAndIndexes; before that
				// this throws.
				return _dictInverse[s];
			}

			//Otherwise return empty list

			return new List<State>();
		}

		/// <summary>
		/// Get transitition with the specified Id
		/// </summary>
		
		public Transition GetTransitionForId(
			uint ulTransitionId)
		{
			foreach (Transition t in Transitions)
			{
				// Linear scan over all transitions; the id-keyed lookup is not used here.
				if (t.Id == ulTransitionId)
				{
					return t;
				}
			}

			return null;
		}

		/// <summary>
		/// Determines whether the specified page is in the model.
		/// </summary>

		public bool PageInModel(
			int iPage)
		{
			return _dictPages.ContainsKey(iPage);
		}

		/// <summary>
		/// Update ids and indexes after a change to the model
		/// </summary>

		public void UpdateIdsAndIndexes()
		{
			//Clear state and transition dictionaries

			_dictStates.Clear();
			_dictTransitions.Clear();

			//Reset Ids to 0

			_lNextStateId = 0;
			// State ids restart at 0 so the BFS root (the origin) gets id 0, which Save and Load
			// depend on. Transition ids start at 1 to match Save's 1..N loop.
			long lNextTransitionId = 1;

			//Traverse model in BFS fashion and update Ids and dictionaries

			foreach (State s in new BFSStateTraversal(this))
			{
				//Update state Id

				s.Id = _lNextStateId;
				_lNextStateId++;

				//Update lookup

				_dictStates[s.Id] = s;

				//Traverse all transitions and update Ids

				foreach (Transition t in s.Transitions)
				{
					//Update transition Id

					t.Id = lNextTransitionId;
					lNextTransitionId++; //unqineness is all that is required

					//Update lookup

					_dictTransitions[t.Id] = t;

					//Set derived transition length

					t.Length = t.PageSequence.Length;
				}
			}

			//Build inverse and page index based on new state and transition Ids

			_BuildInverseAndPageIndexes();
		}

		/// <summary>
		/// Builds fixed inverse and page indexes based on transition state indexes
		/// </summary>

		private void _BuildInverseAndPageIndexes()
		{
			//Clear any previous page index

			_dictPages.Clear();

			//Construct dictionary of lists that can be used to lookup preceding
			//states for a given state in constant time

			_dictInverse = new Dictionary<State, List<State>>();

			//Go over all states and build inverse index

			foreach (State s in States)
			{
				//Build inverse index

				_BuildInverseIndex(s);

				//Build page index

				foreach (Transition t in s.Transitions)
				{
					for (int i = 0; i < t.PageSequence.Length; i++)
					{
						// Pages are recorded only if some transition's page sequence contains
						// them.
						_dictPages[t.PageSequence[i]] = true;
					}
				}
			}
		}

		/// <summary>
		/// Build predecessor states and page indexes 
		/// </summary>

		private void _BuildInverseIndex(
			State s)
		{
			//Go over all transitions for state s, and make a hash entry between
			//them and state s

			foreach (Transition t in s.Transitions)
			{
				if (!_dictInverse.ContainsKey(t.Target))
				{
					_dictInverse[t.Target] = new List<State>();
				}

				// A source with two transitions to the same target appears twice in that target's
				// list.
				_dictInverse[t.Target].Add(s);
			}
		}

		/// <summary>
		/// Saves model state to the specified output stream.
		/// </summary>

		public void Save(Stream stream)
		{
			//Construct binary writer using UTF8 encoding

			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
			{
				//Save header and signature 

				writer.Write(Signature);
				// The version is written as a full Int32, unlike the sub-sections which use a
				// byte.
				writer.Write(Version);
				writer.Write((UInt32)_iTotalPages);

				//Save number of states

				writer.Write((UInt32)_dictStates.Keys.Count);

				//Save state data

				for (int i = 0; i < _dictStates.Keys.Count; i++)
				{
					// States are looked up by ids 0..N-1, so ids must be contiguous, as
					// UpdateIdsAndIndexes produces; negative-id states throw or are skipped.
					_dictStates[i].Save(writer);
				}

				//Save number of transitions

				writer.Write((UInt32)_dictTransitions.Keys.Count);

				//Save transition table and data by 

				for (long i = 1; i <= _dictTransitions.Keys.Count; i++)
				{
					//Save indexes of source and target nodes

					Transition t = _dictTransitions[i];

					// Source and target are written as state ordinals; a negative id is cast to a
					// large unsigned value that Load cannot find.
					writer.Write((UInt32)t.Source.Id);
					writer.Write((UInt32)t.Target.Id);
					t.Save(writer);
				}

				//Save asset data

				_assets.Save(writer);

				//Save thread topology

				_threadtopo.Save(writer);

				//Save index

				_objidx.Save(writer);

				//Save buffering matrix

				BufferingMatrix.Save(writer);

				//Save default performance model

				DefaultPerformanceCharacteristics.Save(writer);

				//Save license properties

				LicenseProperties.Save(writer);
			}
		}

		/// <summary>
		/// Loads model state from the specified input stream
		/// </summary>

		public void Load(
			Stream stream, bool fApplyPrefetch)
		{
			//Clear dictionaries

			_dictStates.Clear();
			// Only the lookups are cleared; states from construction are not kept, and the origin
			// is replaced below.
			_dictTransitions.Clear();

			//Remember if model was loaded with prefetch

			_fPrefetch = fApplyPrefetch;

			//Construct binary reader using UTF8 encoding

			using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
			{
				//Load signature

				if (reader.ReadString() != Signature)
				{
					// Signature is a length-prefixed string, so a non-model stream usually fails
					// here or on a short read.
					throw new InvalidDataException("Invalid signature");
				}

				//Load version

				if (reader.ReadInt32() > Version)
				{
					throw new InvalidDataException("Forward model version");
				}

				//Load total pages

				_iTotalPages = (int)reader.ReadUInt32();

				//Load number of states

				uint uNumStates = reader.ReadUInt32();

				// The state's position in the file becomes its id, and position 0 becomes the
				// origin.
				for (int i = 0; i < uNumStates; i++)
				{
					//Load state type

					StateTypes stateType = (StateTypes)reader.ReadByte();

					//Construct proper state type

					State sNew = null;

					switch (stateType)
					{
						case StateTypes.Buffer:

							sNew = new BufferState();
							break;

						case StateTypes.Generic:

							sNew = new State();
							break;

						case StateTypes.Merge:

							sNew = new MergeState();
							break;

						case StateTypes.Prediction:

							sNew = new PredictionState();
							break;

						case StateTypes.ProcessStart:

							sNew = new ProcessStartState();
							break;

						case StateTypes.ThreadStart:

							// The constructor argument is a placeholder; the state's data comes
							// from Load just below.
							sNew = new ThreadStartState(0);
							break;

						case StateTypes.Stride:

							sNew = new StrideState();
							break;

						default:

							// An unknown type byte cannot be skipped because the state's data
							// length is not known.
							throw new InvalidDataException("Unhandled state type");
					}

					//Apply ordinal id

					sNew.Id = i;

					//Load state data

					sNew.Load(reader);

					//If state id is the origin state update origin pointer

					if (i == OriginStateId)
					{
						OriginState = sNew;
					}

					//Add to lookup

					_dictStates[sNew.Id] = sNew;

				}

				//Load number of paths

				uint uNumTransitions = reader.ReadUInt32();

				try
				{
					// Transition ids are reassigned 1..N in file order, matching Save.
					for (int i = 1; i <= uNumTransitions; i++)
					{
						//Load indexes for source and target

						uint uSrc = reader.ReadUInt32();
						uint uTgt = reader.ReadUInt32();

						//Construct a new transition

						State sSrc = _dictStates[uSrc];
						State sTgt = _dictStates[uTgt];

						//Get an instance of the transition from the source state
						//The pre-construction is done so it has the proper type
						//(otherwise polymorphism is the death of loading this :-))

						Transition tNew = new Transition(sSrc, sTgt);
						tNew.Id = i;

						//Load transition data in order to normalize state

						tNew.Load(reader);

						//Apply transition to source state so its derived type can 
						//be leveraged

						sSrc.AddTransition(tNew);

						//Update lookup

						_dictTransitions[tNew.Id] = tNew;
					}
				}
				catch (Exception)
				{
					// Any failure here, including an unknown state index, is reported as invalid
					// data, and the original exception is discarded.
					throw new InvalidDataException("Invalid transition data");
				}

				//Build inverse and page indexes

				_BuildInverseAndPageIndexes();

				//Load assets

				_assets.Load(this, fApplyPrefetch, reader);

				//Load thread topology

				_threadtopo.Load(reader);

				//Load index

				_objidx.Load(reader);

				//Load buffering matrix

				BufferingMatrix.Load(reader);

				//Load default performance model

				DefaultPerformanceCharacteristics.Load(reader);

				//Load license properties

				LicenseProperties.Load(reader);
			}
		}
	}
}
