/*
 * Automaton state that turns the weights of its outgoing transitions into a probability
 * distribution for a path and a transcript. Its serialized form appends a one-byte version after
 * the base State data.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Prediction;


namespace Braretro.XStream.Model.Automata
{
	public class PredictionState : State
	{
		public const int Version = 0x01;

		public override StateTypes StateType
		{
			get { return StateTypes.Prediction; }
		}

		public PredictionState()
		{
		}

		public void Train(IEnumerable<Transcript.Transcript> lTranscripts)
		{
		}

		/// <summary>
		/// Each transition that passes _IsFeasible adds its weight to the total and then gets its
		/// weight over that total, so weights 3 and 1 give 0.75 and 0.25. With nothing feasible,
		/// the distribution stays empty.
		/// </summary>
		public TransitionProbabilityDist Predict(Path p, Transcript.Transcript t)
		{
			TransitionProbabilityDist dist = new TransitionProbabilityDist();

			List<Transition> lFeasible = new List<Transition>();
			long lTotalFeasibleWeight = 0;
			foreach (Transition e in _lTransitions)
			{
				if (_IsFeasible(e, p, t))
				{
					lTotalFeasibleWeight += e.Weight;
					lFeasible.Add(e);
				}
			}

			foreach (Transition e in lFeasible)
			{
				dist.AddTransition(e, ((double)e.Weight) / ((double)lTotalFeasibleWeight));
			}

			return dist;
		}

		private bool _IsFeasible(Transition e, Path p, Transcript.Transcript t)
		{
			return true;
		}

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write((byte)Version);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			byte ver = reader.ReadByte();
			// Any version up to the current one loads; a newer byte throws.
			if (ver > Version) { throw new InvalidDataException("Forward prediction state version"); }
		}
	}
}
