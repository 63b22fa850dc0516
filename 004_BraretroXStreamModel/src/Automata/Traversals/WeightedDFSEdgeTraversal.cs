/*
 * Depth-first edge traversal that can stop expanding at buffer states. At a PredictionState it
 * follows the transitions produced by Predict with the given path and transcript.
 */
using System.Collections;
using System.Collections.Generic;

using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Prediction;

namespace Braretro.XStream.Model.Automata.Traversals
{

  public class WeightedDFSEdgeTraversal : DFSEdgeTraversal
  {
    private Transcript.Transcript _t;
    private Path _p;

    private bool _fTruncateAtBufferStates;
    private double _flTruncationThreshold;

    ////////////////////////////////////////////////////////////////////////
    #region Constructors

    public WeightedDFSEdgeTraversal(
      Model m,
      State s,
      Path p,
      Transcript.Transcript t,
      
      bool fTruncateAtBufferStates,
      double flTruncationThreshold = 0) : base(m, s)
    {
      _p = p;
      _t = t;

      _fTruncateAtBufferStates = fTruncateAtBufferStates;
      _flTruncationThreshold = flTruncationThreshold;
    }

    #endregion Constructors

    ////////////////////////////////////////////////////////////////////////
    #region Hook Methods to Stitch Into PredictionState

    protected override IEnumerable<Transition> _GetTransitionsForState(State s)
    {
      // Optionally: truncate edges from buffer states
      if (_fTruncateAtBufferStates && BufferingSchedule.IsBufferState(s))
      {
        // A fresh empty list means the edge into a buffer state is still yielded, but nothing past
        // it is. The root's own edges bypass this hook.
        return new List<Transition>();
      }

      // modify the call to call a website profile
      if (s is PredictionState)
      {
        // Buffer truncation is checked first, so a prediction state that is also a buffer state is
        // not expanded.
        return (s as PredictionState).Predict(_p, _t).Transitions;
      }

      return s.Transitions;
    }

    #endregion Hook Methods to Stitch Into PredictionState
  }
}
