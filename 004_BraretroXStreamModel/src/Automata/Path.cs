/*
 * Records a walk through the automaton as transitions, each paired with a Transform at the same
 * index, plus a trailing page sequence exposed as Suffix. AddTransition and Truncate change both
 * lists together, while the indexer setter replaces only the transition. Every AddTransition
 * empties the suffix, but Truncate leaves it. The properties summarise the walk in pages and
 * states.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Prediction;

namespace Braretro.XStream.Model.Automata
{
	public class Path : IEnumerable<Transition>
	{
		private List<Transition> _lTransitions;
		private List<Transform> _lTransforms;
		private PageSequence _seq;

		public int Length
		{
			get { return _lTransitions.Count; }
		}

		public Transition Tail
		{
			get
			{
				if (_lTransitions.Count == 0) { return null; }
				return _lTransitions[_lTransitions.Count - 1];
			}
		}

		/// <summary>
		/// Keeps the latest target that is neither the panic nor the object state, else the first
		/// transition's source: A→B, B→panic gives B, and a lone A→panic gives A.
		/// </summary>
		public State LastModelState
		{
			get
			{
				if (_lTransitions.Count == 0) { return null; }

				State lastState = _lTransitions[0].Source;
				for (int i = 0; i < _lTransitions.Count; i++)
				{
					if (_lTransitions[i].Target.Id != Model.PanicStateId && _lTransitions[i].Target.Id != Model.ObjectStateId)
					{
						lastState = _lTransitions[i].Target;
					}
				}

				return lastState;
			}
		}

		public Transition this[int i]
		{
			get { return _lTransitions[i]; }
			set { _lTransitions[i] = value; }
		}

		public PageSequence Suffix
		{
			get { return _seq; }
		}

		/// <summary>
		/// Adds each transition's page count and the suffix length; the loop bound uses the
		/// transform count, which equals the transition count.
		/// </summary>
		public int TotalPages
		{
			get
			{
				int lPageCount = 0;
				for (int i = 0; i < _lTransforms.Count; i++)
				{
					lPageCount += _lTransitions[i].PageSequence.Length;
				}
				lPageCount += _seq.Length;
				return lPageCount;
			}
		}

		public Path()
		{
			_lTransitions = new List<Transition>();
			_lTransforms = new List<Transform>();
			_seq = new PageSequence();
		}

		public void AddTransition(Transition e)
		{
			AddTransition(e, new Transform());
		}

		public void AddTransition(Transition e, Transform transform)
		{
			_lTransitions.Add(e);
			_lTransforms.Add(transform);
			_seq.Clear();
		}

		/// <summary>
		/// Keeps the first i entries of both lists; a negative i or one beyond Length makes
		/// GetRange throw.
		/// </summary>
		public void Truncate(int i)
		{
			_lTransitions = _lTransitions.GetRange(0, i);
			_lTransforms = _lTransforms.GetRange(0, i);
		}

		public void ResetSuffix()
		{
			_seq.Clear();
		}

		public IEnumerator<Transition> GetEnumerator()
		{
			return _lTransitions.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public string ToString(Model m)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < _lTransitions.Count; i++)
			{
				if (i != 0) { sb.Append(" ");}
				sb.Append(_ToString(_lTransitions[i], _lTransforms[i], m));
			}
			if (this.Suffix.Length > 0)
			{
				sb.Append(" ++" + Suffix.Length);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Gives e&lt;id&gt; when the source's FindTransitionForTarget finds the target,
		/// a[annotation,first page] for the object state, j&lt;target id&gt; for no pages,
		/// +&lt;page count&gt; for the panic state, else an empty token.
		/// </summary>
		private string _ToString(Transition e, Transform transform, Model m)
		{
			if (e.Source != null && e.Source.FindTransitionForTarget(e.Target) != null)
			{
				return "e" + e.Id;
			}
			else if (e.Target == m.ObjectState)
			{
				return "a[" + ((e.Annotation != null) ? e.Annotation : "?") + "," + e.PageSequence.FirstPage + "]";
			}
			else if (e.PageSequence.Length == 0)
			{
                return "j" + e.Target.Id;
			}
			else if (e.Target == m.PanicState)
			{
				return "+" + e.PageSequence.Length;
			}
			else
			{
				return "";
			}
		}

		public bool ContainsIntermediateBufferingState()
		{
			for (int i = 0; i < _lTransitions.Count - 1; i++) // discount last state 
			{
				// we don't need (but can't harm) to put buffers right after ProcessStart, ThreadStart
				State s = _lTransitions[i].Target;
				if (!(s is ProcessStartState) &&
						!(s is ThreadStartState) &&
					(BufferingSchedule.IsBufferState(s)))
				{
					return true;
				}
			}

			return false;
		}
	}
}
