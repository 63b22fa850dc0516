/*
 * Breadth-first edge traversal that, at a PredictionState, follows the transitions returned by its
 * Predict call with the given path and transcript. It uses those in place of the state's own
 * edges.
 */
using System.Collections;
using System.Collections.Generic;

using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Model.Automata.Traversals
{
  public class WeightedBFSEdgeTraversal : BFSEdgeTraversal
  {
    private Transcript.Transcript _t;
    private Path _p;

    ////////////////////////////////////////////////////////////////////////
    #region Constructors

    public WeightedBFSEdgeTraversal(Model m, State s, Path p, Transcript.Transcript t) : base(m, s)
    {
      _p = p;
      _t = t;
    }

    #endregion Constructors

    ////////////////////////////////////////////////////////////////////////
    #region Hook Methods to Stitch Into PredictionState

    protected override IEnumerable<Transition> _GetTransitionsForState(State s)
    {
      // modify the call to call a website profile
      if (s is PredictionState)
      {
        // Predict runs on every expansion of such a state, with the same path and transcript each
        // time.
        return (s as PredictionState).Predict(_p, _t).Transitions;
      }

      return s.Transitions;
    }

    #endregion Hook Methods to Stitch Into PredictionState
  }
}
