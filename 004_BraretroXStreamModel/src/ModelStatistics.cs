using System;
using System.Linq;
using System.Collections.Generic;

using Braretro.XStream.Model.Automata;

namespace Braretro.XStream.Model
{
	/// <summary>
	/// Statics about a specific model
	/// </summary>

	public class ModelStatistics
	{
		/// <summary>
		/// List of all degree counts
		/// </summary>

		private List<long> _lDegrees;

		/// <summary>
		/// Dictionary mapping degrees to count of nodes in this model
		/// </summary>

		private Dictionary<long, long> _dictDegrees;

		/// <summary>
		/// Gets list of degrees in this model
		/// </summary>

		public IEnumerable<long> Degrees
		{
			get
			{
				return _lDegrees;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ModelStatistics" /> class.
		/// </summary>

		public ModelStatistics(Model m)
		{
			// Statistics are taken once at construction; later model changes are not reflected.
			_lDegrees = new List<long>();
			_dictDegrees = new Dictionary<long, long>();

			_ConstructDegreeDistribution(m);
		}

		/// <summary>
		/// Gets number of nodes that have the specified degree
		/// </summary>

		public long GetDegreeNodeCount(
			long lDegree)
		{
			if (_dictDegrees.ContainsKey(lDegree))
			{
				return _dictDegrees[lDegree];
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Constructs degree distribution for the model
		/// </summary>

		private void _ConstructDegreeDistribution(Model m)
		{
			foreach (State s in m.States)
			{
				//Discard origin and process state nodes from consideration

				if (s == m.OriginState ||
					s is ProcessStartState ||
					s is ThreadStartState)
				{
					continue;
				}

				//Update degree count

				if (_dictDegrees.ContainsKey(s.Degree))
				{
					_dictDegrees[s.Degree]++;
				}
				else
				{
					_dictDegrees[s.Degree] = 1;
				}
			}

			//Make degree list 

			foreach (long lDegree in _dictDegrees.Keys)
			{
				_lDegrees.Add(lDegree);
			}

			// Degrees are sorted ascending.
			_lDegrees.Sort();
		}
	}
}
