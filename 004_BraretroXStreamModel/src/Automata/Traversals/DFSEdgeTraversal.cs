/*
 * Edge traversal like the breadth-first one but driven by a stack, so the most recently pushed
 * edge is expanded first. It fills the same distance and parent maps from EdgeTraversal and yields
 * each edge when it is popped. Subclasses can replace the outgoing edges through
 * _GetTransitionsForState.
 */
using System.Collections;
using System.Collections.Generic;

namespace Braretro.XStream.Model.Automata.Traversals
{
  public class DFSEdgeTraversal : EdgeTraversal, IEnumerable<Transition> {

    private Stack<Transition> _stack;

    ////////////////////////////////////////////////////////////////////////
    #region Constructors

    public DFSEdgeTraversal(Model m, State s) : base(m, s)
    {
      _stack = new Stack<Transition>();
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

      // Root edges come from _s.Transitions directly; only the edges of later states go through
      // _GetTransitionsForState. Each root edge refers to itself, so path reconstruction ends
      // there.
      foreach (Transition e in _s.Transitions)
      {
        _stack.Push(e);

        // mark root and its children as only having come from root
        _dictRefer[e] = e;
      }

      while (_stack.Count > 0)
      {
        // remove from stack
        Transition eCurr = _stack.Pop();

        // set this node's distance now
        if (!_dictDistance.ContainsKey(eCurr.Target))
        {
          // The distance is set by the first edge popped into a state, which under stack order
          // need not be the shortest in pages.
          _dictDistance[eCurr.Target] = _dictDistance[eCurr.Source] + eCurr.PageSequence.Length;
        }

        // yield this edge so we can quit wherever we are
        yield return eCurr;

        foreach (Transition e in _GetTransitionsForState(eCurr.Target))
        {
          // _dictRefer serves as the visited set, so an edge is pushed at most once per instance.
          if (!_dictRefer.ContainsKey(e))
          {
            _stack.Push(e);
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
