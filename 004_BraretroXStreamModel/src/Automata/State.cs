/*
 * Represents a node of the automaton with an id, an optional annotation, an optional transcript
 * event and its outgoing transitions. AddTransition merges a transition equal to one already
 * present by adding its weight and tick delta. Otherwise it inserts the transition and sorts the
 * list by ascending weight, so the Find methods, which return the first match, scan lighter edges
 * first. Save writes the state type byte and then the annotation, but Load reads only the
 * annotation. The type byte must therefore be consumed beforehand, as the protected reader
 * constructor does.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Braretro.Common.Utility;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Model.Automata
{
  public class State
  {
    private long _lId;
    private string _sAnnotation;
    protected List<Transition> _lTransitions;

    private TranscriptEvent _evt; // optional reference to underlying event for this state

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Properties

    public long Id
    {
      get { return _lId; }
      set { _lId = value; }
    }

    public virtual StateTypes StateType
    {
      get { return StateTypes.Generic; }
    }

    public virtual string Annotation
    {
      get { return _sAnnotation; }
      set { _sAnnotation = value; }
    }

    public IEnumerable<Transition> Transitions
    {
      get { return _lTransitions; }
    }

    public Transition this[int i]
    {
      get { return _lTransitions[i]; }
      set { _lTransitions[i] = value; }
    }

    public int Degree
    {
      get { return _lTransitions.Count; }
    }

    // Total outgoing weight
    public long Weight
    {
      get
      {
        long lWeight = 0;

        foreach (Transition e in _lTransitions)
        {
          // Transition.Weight reports 1 for a stored weight of 0, so three unweighted edges give
          // this state a weight of 3.
          lWeight += e.Weight;
        }

        return lWeight;
      }
    }

    public TranscriptEvent TranscriptEvent
    {
      get { return _evt; }
      set { _evt = value; }
    }

    #endregion // Properties

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Constructors

    public State()
    {
      _lTransitions = new List<Transition>();
    }

    protected State(BinaryReader reader) : this()
    {
      // Consumes the type byte that Save writes ahead of the annotation.
      byte fStateType = reader.ReadByte();
    }

    #endregion  // Constructors

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Load / Save

    public virtual void Save(BinaryWriter writer)
    {
      writer.Write((byte)this.StateType);
      // A null annotation is written as an empty string, and Load maps it back to null.
      writer.Write(this.Annotation == null ? "" : this.Annotation);
    }

    public virtual void Load(BinaryReader reader)
    {
      _sAnnotation = reader.ReadString();

      if (_sAnnotation.Length == 0)
      {
        _sAnnotation = null;
      }
    }

    #endregion // Load/Save

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Transitions

    public void AddTransition(Transition e)
    {
      // IndexOf uses Transition.Equals, so a match means the same source, target and page
      // sequence.
      int iIndex = _lTransitions.IndexOf(e);

      if (iIndex >= 0)
      {
        Transition eMatch = _lTransitions[iIndex];
        // The matched transition absorbs the new one's weight and tick delta, and e itself is not
        // stored.
        eMatch.Weight += e.Weight;
        eMatch.TickDelta += e.TickDelta;

        return;
      }

      _lTransitions.Add(e);
      // Sorts by ascending weight: edges of weight 5 and 1 end up ordered 1, then 5, and lookups
      // scan in that order.
      _lTransitions.Sort(delegate(Transition e1, Transition e2) { return e1.Weight.CompareTo(e2.Weight); });
    }

    public void RemoveTransition(Transition e)
    {
      // A transition that is not present by Equals leaves the list unchanged.
      if (_lTransitions.IndexOf(e) < 0)
      {
        return;
      }

      _lTransitions.Remove(e);
    }

    public void RemoveAllTransitions()
    {
      _lTransitions.Clear();
    }

    #endregion // Transitions

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Finding Transitions

    public Transition FindTransitionWithFirstPageAccess(int iPage)
    {
      foreach (Transition e in _lTransitions)
      {
        if (e.PageSequence.StartsWith(iPage))
        {
          return e;
        }
      }

      return null;
    }

    public Transition FindTransitionForTarget(State s)
    {
      foreach (Transition e in _lTransitions)
      {
        if (e.Target == s)
        {
          return e;
        }
      }

      return null;
    }

    public Transition FindTransitionWithLastPageAccess(int iPage)
    {
      foreach (Transition e in _lTransitions)
      {
        if (e.PageSequence.EndsWith(iPage))
        {
          return e;
        }
      }

      return null;
    }

    public Transition FindTransitionForProcessName(string sProcessName)
    {
      foreach (Transition e in _lTransitions)
      {
        // Process names are compared case-insensitively, and targets of other state types are
        // skipped.
        if (e.Target is ProcessStartState && String.Compare((e.Target as ProcessStartState).ProcessName, sProcessName, true) == 0)
        {
          return e;
        }
      }

      return null;
    }

    public Transition FindTransitionForThreadDiscriminant(long lThreadDiscriminant)
    {
      foreach (Transition e in _lTransitions)
      {
        // Matches only targets that are ThreadStartState instances with an equal discriminant.
        if (e.Target is ThreadStartState && (e.Target as ThreadStartState).ThreadDiscriminant == lThreadDiscriminant)
        {
          return e;
        }
      }

      return null;
    }

    #endregion // Finding Transitions
  }
}
