/*
 * Yields each state reachable from the model's origin in depth-first order using an explicit
 * stack, each at most once. Unlike the breadth-first version it has no overridable hook and
 * follows State.Transitions.
 */
using System.Collections;
using System.Collections.Generic;

namespace Braretro.XStream.Model.Automata.Traversals
{
  public class DFSStateTraversal : IEnumerable<State> {

    private Stack<State> _stack;

    // Memoization
    private Dictionary<State, bool> _dict;

    private Model _m;

    ////////////////////////////////////////////////////////////////////////
    #region Constructors

    public DFSStateTraversal(Model m)
    {
      _m = m;
      _stack = new Stack<State>();
      _dict = new Dictionary<State,bool>();
    }

    #endregion Constructors

    ////////////////////////////////////////////////////////////////////////
    #region IEnumerable<State> Members

    public IEnumerator<State> GetEnumerator()
    {
      _stack.Push(_m.OriginState);
      _dict[_m.OriginState] = true;

      while (_stack.Count > 0)
      {
        // Remove from stack
        State s = _stack.Pop();
        
        // yield so we can quit early
        yield return s;

        // push any unmarked vertices
        foreach (Transition e in s.Transitions)
        {
          // States are marked when pushed, so none is pushed twice. Targets are pushed in list
          // order, so the last target listed is popped first.
          if (!_dict.ContainsKey(e.Target))
          {
            _stack.Push(e.Target);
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
