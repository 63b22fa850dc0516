/*
 * Walks the transitions reachable from a start state in breadth-first order, yielding each edge as
 * it is dequeued so the caller can stop at any point. Along the way it records each state's
 * distance from the start, in pages, and for each edge the edge it was reached from.
 * GetPathToState later follows those records back to the start. Subclasses change which edges
 * leave a state by overriding _GetTransitionsForState.
 */
using System.Collections;
using System.Collections.Generic;

namespace Braretro.XStream.Model.Automata.Traversals
{
  public class BFSEdgeTraversal : EdgeTraversal, IEnumerable<Transition>
  {
    private Queue<Transition> _q;

    ////////////////////////////////////////////////////////////////////////
    #region Constructors

    public BFSEdgeTraversal(Model m, State s) : base(m, s)
    {
      _q = new Queue<Transition>();
    }

    #endregion Constructors

    ////////////////////////////////////////////////////////////////////////
    #region Hook Methods to Stitch Into PredictionState

    protected virtual IEnumerable<Transition> _GetTransitionsForState(State s)
    {
      return s.Transitions;
    }

    #endregion Hook Methods to Stitch Into PredictionState

    ////////////////////////////////////////////////////////////////////////
    #region IEnumerable<Transition> Members

    public IEnumerator<Transition> GetEnumerator()
    {
      // set up the initial state
      _dictDistance[_s] = 0;

      foreach (Transition e in _GetTransitionsForState(_s))
      {
        // Root edges refer to themselves; path reconstruction stops at an edge whose source is the
        // start state.
        _q.Enqueue(e);

        // mark root and its children as only having come from root
        _dictRefer[e] = e;
      }

      while (_q.Count > 0)
      {
        // remove from queue
        Transition eCurr = _q.Dequeue();

        // set this node's distance now
        if (!_dictDistance.ContainsKey(eCurr.Target))
        {
          // The first dequeue into a state fixes its distance: a source at 4 pages plus a 3-page
          // sequence gives 7.
          _dictDistance[eCurr.Target] = _dictDistance[eCurr.Source] + eCurr.PageSequence.Length;
        }

        // yield this edge so we can quit wherever we are
        yield return eCurr;

        foreach (Transition e in _GetTransitionsForState(eCurr.Target))
        {
          // _dictRefer doubles as the visited set, so each transition is enqueued once. The maps
          // live in fields and are not reset, so a second enumeration of the same instance starts
          // with the marks left by the first.
          if (!_dictRefer.ContainsKey(e))
          {
            _q.Enqueue(e);
            _dictRefer[e] = eCurr;
          }
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion IEnumerable<Transition> Members
  }
}
