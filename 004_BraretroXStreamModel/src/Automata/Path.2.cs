/*
 * Holds an ordered list of transitions that forms a route through the automaton. Traversals build
 * it through AddTransition, CombineWith joins two routes into a new one, and Print writes a route
 * to the console.
 */
using System;
using System.Collections.Generic;

using Braretro.Common.Utility;
using Braretro.XStream.Model.Assets;

namespace Braretro.XStream.Model.Automata
{
  public class Path
  {
    private List<Transition> _lTransitions;

    ///////////////////////////////////////////////////////////////////////////////////////////
    #region Constructors

    public Path()
    {
      _lTransitions = new List<Transition>();
    }

    #endregion // Constructors

    ///////////////////////////////////////////////////////////////////////////////////////////
    #region Trasition Access

    public void Clear()
    {
      _lTransitions.Clear();
    }

    public void AddTransition(Transition e)
    {
      _lTransitions.Add(e);
    }

    #endregion // Trasition Access

    ///////////////////////////////////////////////////////////////////////////////////////////
    #region Path Combination

    public Path CombineWith(Path p)
    {
      // Returns a new path with this path's transitions followed by p's; neither input changes.
      Path r = new Path();

      foreach (Transition e in _lTransitions)
      {
        r.AddTransition(e);
      }

      foreach (Transition e in p._lTransitions)
      {
        r.AddTransition(e);
      }

      return r;
    }

    #endregion // Path Combination

    ///////////////////////////////////////////////////////////////////////////////////////////
    #region String

    public void Print()
    {
      foreach (Transition e in _lTransitions)
      {
        // Each line is the transition's ToString, such as e12, or p3 for an edge into the panic
        // state.
        Console.WriteLine(e);
      }
    }

    #endregion // String
  }
}
