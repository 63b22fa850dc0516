/*
 * Pairs transitions with probabilities and keeps them in one list ordered by probability, which
 * both enumeration and Transitions walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Braretro.XStream.Model.Automata
{
	public struct TransitionProbability
	{
		public Transition Transition;
		public double Prob;

		public TransitionProbability(Transition e, double dProb)
		{
			this.Transition = e;
			this.Prob = dProb;
		}
	}

	public class TransitionProbabilityDist : IEnumerable<TransitionProbability>
	{
		private List<TransitionProbability> _lStateProbs;

		public TransitionProbabilityDist()
		{
			_lStateProbs = new List<TransitionProbability>();
		}

		public IEnumerable<Transition> Transitions
		{
			get 
			{
				foreach (TransitionProbability tp in _lStateProbs)
				{
					yield return tp.Transition;
				}
			}
		}

		/// <summary>
		/// Re-sorts ascending after every add, so enumeration yields the least likely transition
		/// first: adding 0.75 then 0.25 yields 0.25, then 0.75. List.Sort is unstable, so equal
		/// probabilities have no fixed order.
		/// </summary>
		public void AddTransition(Transition e, double dProb)
		{
			_lStateProbs.Add(new TransitionProbability(e, dProb));
			
			_lStateProbs.Sort(
				delegate(TransitionProbability p1, TransitionProbability p2)
				{
					return p1.Prob.CompareTo(p2.Prob);
				});
		}

		public IEnumerator<TransitionProbability> GetEnumerator()
		{
			return _lStateProbs.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
