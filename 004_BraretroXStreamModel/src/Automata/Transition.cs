/*
 * Models a directed edge between two states, carrying a weight, a length, a tick delta and the
 * page sequence accessed along it. It also has an optional object index entry, used for its label
 * and page bound. Equality depends on source, target and page sequence, which State.AddTransition
 * relies on to merge duplicates. The hash uses only the two states, so equal edges hash alike.
 * Save and Load share one layout: a version byte, weight and length as unsigned 32-bit values,
 * then the page sequence.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Braretro.XStream.Model.Assets;

namespace Braretro.XStream.Model.Automata
{
  public class Transition
  {
    public const int Version = 1;

    private long _lId;
    private State _sSource;
    private State _sTarget;

    private long _lWeight;
    private long _lLength;

    private long _lTickDelta;

    private PageSequence _seq;

    /// <summary>
    /// When set, supplies Annotation and PageUpperBound; when null, they report "?" and -1.
    /// </summary>
    public ObjectIndexEntry ObjectIndexEntry;

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Properties

    public long Id
    {
      get { return _lId; }
      set { _lId = value; }
    }

    public State Source
    {
      get { return _sSource; }
      set { _sSource = value; }
    }

    public State Target
    {
      get { return _sTarget; }
      set { _sTarget = value; }
    }

    public long Weight
    {
      get
      {
        // A stored weight of 0 reads as 1, so new edges count once in sums such as State.Weight.
        // Save still writes the raw stored value.
        if (_lWeight != 0)
        {
          return _lWeight;
        }

        return 1;
      }

      set
      {
        _lWeight = value;
      }
    }

    public long Length
    {
      get { return _lLength; }
      set { _lLength = value; }
    }

    public long TickDelta
    {
      get { return _lTickDelta; }
      set { _lTickDelta = value; }
    }

    public PageSequence PageSequence
    {
      get { return _seq; }
      // Setting the sequence also recomputes TickDelta from it; the constructor assigns its empty
      // sequence directly and skips this.
      set { _seq = value; _lTickDelta = _seq.GetTickDelta(); }
    }

    public string Annotation
    {
      get
      {
        if (ObjectIndexEntry == null)
        {
          return "?";
        }

        // Keeps only the text after the last backslash, so a\b\c.dll becomes c.dll.
        if (ObjectIndexEntry.Name.Contains("\\"))
        {
          return ObjectIndexEntry.Name.Substring(ObjectIndexEntry.Name.LastIndexOf('\\') + 1);
        }

        return ObjectIndexEntry.Name;
      }
    }

    public int PageUpperBound
    {
      get
      {
        if (ObjectIndexEntry == null)
        {
          return -1;
        }

        return ObjectIndexEntry.EndPage;
      }
    }

    #endregion // Properties

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Constructors

    public Transition(State sSource, State sTarget)
    {
      _sSource = sSource;
      _sTarget = sTarget;

      _seq = new PageSequence();
    }

    public Transition(State sSource, State sTarget, long lWeight, long lLength) : this(sSource, sTarget)
    {
      _lWeight = lWeight;
      _lLength = lLength;
    }

    #endregion // Constructors

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Compute Ticks

    public void CheckComputeTickDelta()
    {
      // TickDelta is overwritten only when both ends carry a transcript event; otherwise the
      // current value stays.
      if (_sSource.TranscriptEvent == null)
      {
        return;
      }

      if (_sTarget.TranscriptEvent == null)
      {
        return;
      }

      // For example, a source at 100 ticks and a target at 160 ticks give 60.
      _lTickDelta = _sTarget.TranscriptEvent.Ticks - _sSource.TranscriptEvent.Ticks;
    }

    #endregion // Compute Ticks

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Load / Save

    public void Save(BinaryWriter writer)
    {
      writer.Write((byte)Version);

      // Weight and length are cast to uint, so values outside 0 to uint.MaxValue do not survive a
      // save and load.
      writer.Write((uint)_lWeight);
      writer.Write((uint)_lLength);

      _seq.Save(writer);
    }

    public void Load(BinaryReader reader)
    {
      // Reading the version byte keeps the stream aligned with the layout Save writes.
      byte iVersion = reader.ReadByte();
      _lWeight = reader.ReadUInt32();
      _lLength = reader.ReadUInt32();

      // Loads into the existing sequence object rather than going through the PageSequence setter,
      // so TickDelta is not recomputed here.
      _seq.Load(reader);
    }

    #endregion // Load / Save

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region Equality

    public override bool Equals(Object obj)
    {
      if (!(obj is Transition))
      {
        return false;
      }

      Transition e = (Transition) obj;
      if (_sSource == e._sSource && _sTarget == e._sTarget && PageSequence.Equals(e.PageSequence))
      {
        return true;
      }

      return false;
    }

    public override int GetHashCode()
    {
      // Uses only the two states, which Equals also requires to match, so equal transitions always
      // share a hash.
      return _sSource.GetHashCode() + _sTarget.GetHashCode();
    }

    #endregion // Equality

    ////////////////////////////////////////////////////////////////////////////////////////////
    #region String

    public static string GetString(IEnumerable<Transition> lTransitions)
    {
      StringBuilder o = new StringBuilder();

      bool fFirst = true;

      foreach (Transition e in lTransitions)
      {
        if (!fFirst)
        {
          // The separator goes before every item but the first, giving output such as e1 e2 p3.
          o.Append(" ");
        }

        o.Append(e.ToString());
        fFirst = false;
      }

      return o.ToString();
    }

    public override string ToString()
    {
      // Edges into the panic state are named after their source, as p plus the source id; all
      // others use e plus the transition id.
      if (Target.Id == Model.PanicStateId)
      {
        return "p" + Source.Id.ToString();
      }

      return "e" + Id.ToString();
    }

    #endregion // String
  }
}
