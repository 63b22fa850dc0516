/*
 * Shared state for the edge traversals: the start state, each reached state's distance and each
 * edge's parent edge, which the subclasses fill while they enumerate. GetPathToState turns those
 * maps into a Path from the start state. It therefore knows only about states the enumeration has
 * already reached.
 */
using System;
using System.Collections.Generic;

namespace Braretro.XStream.Model.Automata.Traversals
{
  public class EdgeTraversal
  {
    // Stores parents for constructing the traversal
    protected Dictionary<Transition, Transition> _dictRefer;

    // Stores the distances from the root
    protected Dictionary<State, long> _dictDistance;

    protected Model _m;
    protected State _s;

    ////////////////////////////////////////////////////////////////////////
    #region Constructors

    protected EdgeTraversal(Model m, State s)
    {
      _m = m;
      _s = s;

      _dictRefer = new Dictionary<Transition, Transition>();
      _dictDistance = new Dictionary<State, long>();
    }

    #endregion Constructors

    ////////////////////////////////////////////////////////////////////////
    #region Query Methods

    public Path GetPathToState(State s)
    {
      // Returns null when the state has not been reached yet.
      if (!_dictDistance.ContainsKey(s))
      {
        return null;
      }

      long lShortestDistance = _dictDistance[s];

      foreach (Transition e in _m.Transitions)
      {
        if (e.Target == s && _dictDistance.ContainsKey(e.Source))
        {
          // Picks the first transition, in model order, whose reached source distance plus its
          // Length equals the target's recorded distance.
          if (_dictDistance[e.Source] + e.Length == lShortestDistance)
          {
            return _GetPathToTransition(e);
          }
        }
      }

      return null;
    }

    private Path _GetPathToTransition(Transition e)
    {
      List<Transition> lPathInReverse = new List<Transition>();

      // Follows parent edges back until it reaches an edge leaving the start state, then reverses.
      // With e1 from the start and e2 reached from e1, the list [e2, e1] becomes the path e1, e2.
      while (e.Source != _s)
      {
        lPathInReverse.Add(e);

        System.Diagnostics.Debug.Assert(_dictRefer.ContainsKey(e));
        // Debug.Assert fires only in debug builds; otherwise a missing parent throws
        // KeyNotFoundException at this lookup.
        e = _dictRefer[e];
      }

      lPathInReverse.Add(e);
      lPathInReverse.Reverse();

      Path p = new Path();

      foreach (Transition etmp in lPathInReverse)
      {
        p.AddTransition(etmp);
      }

      return p;
    }

    #endregion Query Methods
  }
}
