/*
 * Yields each state reachable from the model's origin state in breadth-first order, each at most
 * once. Subclasses can change the outgoing edges through _GetTransitionsForState.
 */
using System.Collections;
using System.Collections.Generic;

namespace Braretro.XStream.Model.Automata.Traversals
{
  public class BFSStateTraversal : IEnumerable<State>
  {
    private Queue<State> _q;

    // Memoization
    private Dictionary<State, bool> _dict;

    ////////////////////////////////////////////////////////////////////////
    #region Constructors

    protected Model _m;

    public BFSStateTraversal(Model m)
    {
      _m = m;
      _q = new Queue<State>();
      _dict = new Dictionary<State,bool>();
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
    #region IEnumerable<State> Members

    public IEnumerator<State> GetEnumerator()
    {
      // The start is the model's origin state, not a state chosen by the caller.
      _q.Enqueue(_m.OriginState);
      _dict[_m.OriginState] = true;

      while (_q.Count > 0)
      {
        // Remove from queue
        State s = _q.Dequeue();

        // yield so we can quit early
        yield return s;

        // enqueue any unmarked vertices
        foreach (Transition e in _GetTransitionsForState(s))
        {
          // States are marked when enqueued rather than when yielded, so a state reached by
          // several edges is queued only once. The marks persist across enumerations of the same
          // instance.
          if (!_dict.ContainsKey(e.Target))
          {
            _q.Enqueue(e.Target);
            _dict[e.Target] = true;
          }
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion IEnumerable<State> Members
  }
}
