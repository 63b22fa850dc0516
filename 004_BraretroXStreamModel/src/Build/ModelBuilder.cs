/*
 * Learns a state-transition model of page accesses from recorded transcripts. AddSample keeps
 * transcripts whose application GUID is empty or matches the builder's, and the first one it keeps
 * fixes TotalPages. Train runs fixed passes over one Model: a base graph keyed by process, thread
 * and neighbouring pages; per-weight tick averaging; contraction of unbranched chains; prediction
 * states at branches, with shared prefixes hoisted; buffer splits at long gaps; stride splits of
 * long sequences; and finally a buffering matrix built from the same samples. Each structural pass
 * ends with UpdateIdsAndIndexes, so the next pass sees renumbered states.
 */
namespace Braretro.XStream.Model.Build
{
  using System;
  using System.Collections.Generic;
  using Braretro.XStream.Model.Assets;
  using Braretro.XStream.Model.Automata;
  using Braretro.XStream.Model.Transcript;

  public class ModelBuilder
  {
    /// <summary>
    /// Gap above which a page starts a new buffer piece: 8,000,000 ticks, which is 0.8 s at
    /// 10,000,000 ticks per second.
    /// </summary>
    public const long BufferSeparationThreshold = TimeSpan.TicksPerSecond * 8 / 10;
    /// <summary>
    /// Cap on a base transition's TickDelta: 16,000,000 ticks (1.6 s); the page sequence itself
    /// keeps the uncapped gap.
    /// </summary>
    public const long MaxTickDelta = TimeSpan.TicksPerSecond * 16 / 10;
    /// <summary>
    /// Pages per stride piece; a 300-page sequence is cut into 128, 128 and 44.
    /// </summary>
    public const int StrideLength = 128;
    private List<Transcript> _lSamples;
    /// <summary>
    /// -1 until the first accepted sample supplies its TotalPages; later samples do not change it,
    /// though the public setter can.
    /// </summary>
    private int _iTotalPages;
    private Guid _guidUniqueId;

    public List<Transcript> Samples => _lSamples;

    public int TotalPages
    {
      get
      {
        return _iTotalPages;
      }
      set
      {
        _iTotalPages = value;
      }
    }

    public ModelBuilder(Guid guidUniqueId)
    {
      _guidUniqueId = guidUniqueId;
      _lSamples = new List<Transcript>();
      _iTotalPages = -1;
    }

    public void AddSample(Transcript t)
    {
      // An empty application GUID is accepted. Any other GUID must equal the constructor's,
      // otherwise the sample is dropped without notice.
      if (t.ApplicationProperties.ApplicationGuid != Guid.Empty && t.ApplicationProperties.ApplicationGuid != _guidUniqueId)
      {
        return;
      }

      if (_iTotalPages == -1)
      {
        _iTotalPages = t.TotalPages;
      }

      _lSamples.Add(t);
    }

    /// <summary>
    /// Each pass reads the graph the previous one left. Stride splitting comes after buffer
    /// splitting, so a piece already cut at a gap is cut again only if it is still longer than 128
    /// pages.
    /// </summary>
    public Model Train()
    {
      Model m = _BuildBaseModel();
      _NormalizeTemporalData(m);
      _ContractPaths(m);
      _CreatePredictionStates(m);
      _CreateBufferStates(m);
      _CreateStrideStates(m);
      m.BufferingMatrix.BuildFromTranscripts(_lSamples);
      return m;
    }

    private void _CreateStrideStates(Model m)
    {
      // Transitions are copied out first. Splitting removes the original from its source and adds
      // new ones, which would disturb enumeration of the live lists.
      List<Transition> lTransitions = new List<Transition>();

      foreach (State s in m.States)
      {
        foreach (Transition t in s.Transitions)
        {
          lTransitions.Add(t);
        }
      }

      foreach (Transition t in lTransitions)
      {
        if (t.PageSequence.Length > StrideLength)
        {
          _CreateStrideStates(t);
        }
      }

      m.UpdateIdsAndIndexes();
    }

    private void _CreateStrideStates(Transition t)
    {
      List<int> lSplitIndexes = new List<int>();

      // Split points are the multiples of StrideLength below the length. 256 pages give only 128,
      // so the result is two full pieces and no empty tail.
      int iCurrentSplitIndex = StrideLength;
      while (iCurrentSplitIndex < t.PageSequence.Length)
      {
        lSplitIndexes.Add(iCurrentSplitIndex);
        iCurrentSplitIndex += StrideLength;
      }

      _SplitTransition(t, lSplitIndexes, StateTypes.Stride);
    }

    private void _CreateBufferStates(Model m)
    {
      List<Transition> lTransitions = new List<Transition>();

      foreach (State s in m.States)
      {
        foreach (Transition t in s.Transitions)
        {
          lTransitions.Add(t);
        }
      }

      foreach (Transition t in lTransitions)
      {
        if (t.TickDelta > BufferSeparationThreshold)
        {
          _CreateBufferStates(t);
        }
      }

      m.UpdateIdsAndIndexes();
    }

    private void _CreateBufferStates(Transition t)
    {
      // A single page cannot be split into two non-empty pieces.
      if (t.PageSequence.Length <= 1)
      {
        return;
      }

      List<int> lSplitIndexes = new List<int>();
      for (int i = 0; i < t.PageSequence.Length; ++i)
      {
        // Each page whose gap from its predecessor exceeds the threshold begins a new piece. Gaps
        // 100, 9,000,000 and 50 over three pages give split index 1, so the pieces are [p0] and
        // [p1, p2].
        if (t.PageSequence.GetTickDelta(i) > BufferSeparationThreshold)
        {
          lSplitIndexes.Add(i);
        }
      }

      _SplitTransition(t, lSplitIndexes, StateTypes.Buffer);
    }

    /// <summary>
    /// Replaces t by a chain Source → X0 → … → Target, with one new state of the given type per
    /// split index and one more transition than states. Split indexes must ascend within the
    /// sequence; an empty list leaves t untouched. Indexes [128, 256] on 300 pages give pages
    /// 0–127, 128–255 and 256–299.
    /// </summary>
    private static void _SplitTransition(Transition t, List<int> lSplitIndexes, StateTypes type)
    {
      if (lSplitIndexes.Count < 1)
      {
        return;
      }

      // The original is detached before the pieces are added, so the source holds the first piece
      // instead of it.
      t.Source.RemoveTransition(t);

      State[] asXtra = new State[lSplitIndexes.Count];
      int iCurrentSourceIndex = 0;
      for (int i = 0; i <= lSplitIndexes.Count; ++i)
      {
        State sSource;
        if (i == 0)
        {
          sSource = t.Source;
        }
        else
        {
          sSource = asXtra[i - 1];
        }

        State sTarget;
        if (i == lSplitIndexes.Count)
        {
          sTarget = t.Target;
        }
        else
        {
          switch (type)
          {
            case StateTypes.Buffer:
              sTarget = new BufferState();
              break;
            case StateTypes.Stride:
              sTarget = new StrideState();
              break;
            case StateTypes.Generic:
              sTarget = new State();
              break;
            default:
              sTarget = new State();
              break;
          }

          asXtra[i] = sTarget;
        }

        // Each piece keeps the original weight. Its length starts at 0 and is set to its page
        // count once its pages are copied.
        Transition tNew = new Transition(sSource, sTarget, t.Weight, 0);

        int iTargetIndex;
        if (i == lSplitIndexes.Count)
        {
          iTargetIndex = t.PageSequence.Length;
        }
        else
        {
          iTargetIndex = lSplitIndexes[i];
        }

        while (iCurrentSourceIndex < iTargetIndex)
        {
          // Pages are copied with their own tick deltas, so gap data survives the split.
          tNew.PageSequence.Append(t.PageSequence[iCurrentSourceIndex], t.PageSequence.GetTickDelta(iCurrentSourceIndex));
          ++iCurrentSourceIndex;
        }

        tNew.Length = tNew.PageSequence.Length;
        sSource.AddTransition(tNew);
      }
    }

    private void _CreatePredictionStates(Model m)
    {
      // States are copied out because ReplaceState changes the model's state collection during the
      // loop.
      List<State> lAllStates = new List<State>();
      foreach (State s in m.States)
      {
        lAllStates.Add(s);
      }

      for (int i = 0; i < lAllStates.Count; ++i)
      {
        State s = lAllStates[i];
        if (s.Degree > 1 && !(s is ProcessStartState))
        {
          if (s is ThreadStartState)
          {
            // A branching thread start keeps its place. Its transitions move to a new plain state,
            // and the thread start gets one weight-1 transition to that state. The new state is
            // then the one replaced by the prediction state.
            State sNew = new State();
            foreach (Transition t in s.Transitions)
            {
              Transition tNew = new Transition(sNew, t.Target, t.Weight, t.Length);
              tNew.PageSequence.Append(t.PageSequence);
              sNew.AddTransition(tNew);
            }

            s.RemoveAllTransitions();
            s.AddTransition(new Transition(s, sNew, 1, 0));
            s = sNew;
          }

          PredictionState sp = new PredictionState();
          sp.Annotation = s.Annotation;

          for (int j = 0; j < s.Degree; ++j)
          {
            Transition t = new Transition(sp, s[j].Target, s[j].Weight, s[j].Length);
            t.PageSequence = s[j].PageSequence;
            sp.AddTransition(t);
          }

          m.ReplaceState(s, sp);
        }
      }

      m.UpdateIdsAndIndexes();

      // Prefix merging runs after renumbering, so predecessor lookups see the replaced states.
      foreach (State s in m.States)
      {
        _MergePrefixes(s, m);
      }
    }

    /// <summary>
    /// Moves the leading pages that all outgoing transitions of s share onto every incoming
    /// transition, using averaged deltas. Example: outgoing [5, 7, 9] and [5, 7, 3] become [9] and
    /// [3], and each predecessor's transition into s gets 5, 7 appended. Nothing changes with fewer
    /// than two outgoing transitions, no predecessor, or an empty outgoing sequence.
    /// </summary>
    private void _MergePrefixes(State s, Model m)
    {
      if (s.Degree < 2)
      {
        return;
      }

      List<State> lPred = m.GetPredStates(s);
      if (lPred.Count == 0)
      {
        return;
      }

      PageSequence sqCommon = new PageSequence();

      int iMinLen = int.MaxValue;
      foreach (Transition t in s.Transitions)
      {
        if (t.PageSequence.Length < iMinLen)
        {
          iMinLen = t.PageSequence.Length;
        }
      }

      if (iMinLen == 0)
      {
        return;
      }

      for (int i = 0; i < iMinLen; ++i)
      {
        // Scanning stops at the first position where any transition differs; deltas at a matching
        // position are summed over all transitions.
        int iPage = s[0].PageSequence[i];
        int iTicks = 0;
        int j;
        for (j = 0; j < s.Degree; ++j)
        {
          if (s[j].PageSequence[i] != iPage)
          {
            break;
          }

          iTicks += s[j].PageSequence.GetTickDelta(i);
        }

        if (j != s.Degree)
        {
          break;
        }

        // Integer average: deltas 10 and 21 give 15.
        sqCommon.Append(iPage, iTicks / s.Degree);
      }

      if (sqCommon.Length == 0)
      {
        return;
      }

      foreach (Transition t in s.Transitions)
      {
        t.PageSequence.TrimFirst(sqCommon.Length);
      }

      foreach (State p in lPred)
      {
        p.FindTransitionForTarget(s).PageSequence.Append(sqCommon);
      }
    }

    private void _ContractPaths(Model m)
    {
      List<State> lAllStates = new List<State>();
      foreach (State s in m.States)
      {
        lAllStates.Add(s);
      }

      foreach (State s in lAllStates)
      {
        // Chain heads are states that branch, have several predecessors or are not generic. Each
        // of their outgoing transitions is collapsed through the run of plain states that follows.
        if (s.Degree > 1 || m.GetPredStates(s).Count > 1 || s.StateType != StateTypes.Generic)
        {
          for (int i = 0; i < s.Degree; ++i)
          {
            _ContractPath(m, s, i);
          }
        }
      }

      m.UpdateIdsAndIndexes();
    }

    /// <summary>
    /// Follows s0's i0-th transition while the reached state is generic with exactly one successor
    /// and one predecessor, concatenating page sequences. The transition is then replaced by one
    /// going straight to the first state that breaks the rule. Example: A→B→C→D with plain B and C
    /// gives A→D carrying [b, c, d], length 3, with A's original weight.
    /// </summary>
    private void _ContractPath(Model m, State s0, int i0)
    {
      if (s0.Degree == 0)
      {
        return;
      }

      PageSequence seq = new PageSequence();
      State sCurrent = s0[i0].Target;
      Transition tCurrent = s0[i0];

      while (sCurrent.Degree == 1 && m.GetPredStates(sCurrent).Count == 1 && sCurrent.StateType == StateTypes.Generic)
      {
        seq.Append(tCurrent.PageSequence);
        tCurrent = sCurrent[0];
        sCurrent = tCurrent.Target;
      }

      seq.Append(tCurrent.PageSequence);

      // A one-page result means no plain state was passed, so the original transition stays.
      if (seq.Length == 1)
      {
        return;
      }

      tCurrent = new Transition(s0, sCurrent, s0[i0].Weight, seq.Length);
      tCurrent.PageSequence = seq;

      s0[i0] = tCurrent;
    }

    private void _NormalizeTemporalData(Model m)
    {
      // Divides TickDelta by Weight: 3,000,000 at weight 3 becomes 1,000,000. Weights of 1 or less
      // are left alone.
      foreach (Transition t in m.Transitions)
      {
        if (t.Weight > 1)
        {
          t.TickDelta = t.TickDelta / t.Weight;
        }
      }
    }

    private Model _BuildBaseModel()
    {
      Model m = new Model(_iTotalPages);
      // The lookup tables are shared across all samples, so the same process, thread and page
      // context in different transcripts reaches the same states.
      Dictionary<string, ProcessStartState> dictProcessStarts = new Dictionary<string, ProcessStartState>();
      Dictionary<string, Dictionary<long, ThreadStartState>> dictThreadStarts = new Dictionary<string, Dictionary<long, ThreadStartState>>();
      Dictionary<PropertyVector, Dictionary<long, State>> dictStates = new Dictionary<PropertyVector, Dictionary<long, State>>();

      foreach (Transcript t in _lSamples)
      {
        _BuildBaseModel(m, dictProcessStarts, dictThreadStarts, dictStates, t);
      }

      m.UpdateIdsAndIndexes();
      return m;

    }

    private void _BuildBaseModel(Model m, Dictionary<string, ProcessStartState> dictProcessStarts, Dictionary<string, Dictionary<long, ThreadStartState>> dictThreadStarts, Dictionary<PropertyVector, Dictionary<long, State>> dictStates, Transcript t)
    {
      foreach (Transcript tChild in t.Children)
      {
        // Each process-level child must start with a process start event; otherwise the as-cast
        // yields null and the name lookup throws.
        ProcessStartTranscriptEvent evProcessStart = tChild[0] as ProcessStartTranscriptEvent;
        ProcessStartState process = null;
        if (!dictProcessStarts.ContainsKey(evProcessStart.ProcessName))
        {
          // A process seen for the first time gets a state hung off the origin with weight 0, plus
          // its own thread table.
          process = new ProcessStartState(evProcessStart.ProcessName);
          Transition tNew = new Transition(m.OriginState, process, 0, 0);
          m.OriginState.AddTransition(tNew);
          dictProcessStarts[process.ProcessName] = process;
          dictThreadStarts[process.ProcessName] = new Dictionary<long, ThreadStartState>();
        }
        else
        {
          process = dictProcessStarts[evProcessStart.ProcessName];
        }

        foreach (Transcript tChildChild in tChild.Children)
        {
          _BuildBaseModel(m, dictThreadStarts[process.ProcessName], dictStates, tChildChild, process);
        }
      }
    }

    /// <summary>
    /// Turns each page access into a transition from the state for (context, page) to the state for
    /// the next access. Context is process name, thread id and the neighbouring pages, so the same
    /// page in different surroundings becomes different states.
    /// </summary>
    private void _BuildBaseModel(Model m, Dictionary<long, ThreadStartState> dictThreadStarts, Dictionary<PropertyVector, Dictionary<long, State>> dictStates, Transcript t, ProcessStartState process)
    {
      // True until the first page access of this stream has been linked from its thread start.
      bool bDuplicate = true;
      long lThreadId = 0;

      for (int i = 0; i < t.Length; ++i)
      {
        PropertyVector pvKey0 = new PropertyVector();
        PropertyVector pvKey1 = new PropertyVector();

        if (t[i] is ThreadStartTranscriptEvent)
        {
          // Later accesses use this id. A thread start must come before the first access, because
          // that access looks up the thread start state.
          lThreadId = (t[i] as ThreadStartTranscriptEvent).ThreadDiscriminant;
          if (!dictThreadStarts.ContainsKey(lThreadId))
          {
            ThreadStartState thread = new ThreadStartState(lThreadId);
            thread.Annotation = lThreadId.ToString("x8");
            Transition tNew = new Transition(process, thread, 0, 0);
            process.AddTransition(tNew);
            dictThreadStarts[lThreadId] = thread;
          }
        }
        else if (t[i] is PageAccessTranscriptEvent)
        {
          PageAccessTranscriptEvent evBackPageAccess = null;
          PageAccessTranscriptEvent evPageAccess = null;
          PageAccessTranscriptEvent evFollowPageAccess = null;
          PageAccessTranscriptEvent evBackBackPageAccess = null;

          evPageAccess = (PageAccessTranscriptEvent)t[i];
          // Neighbours that are not found stay null and map to page -1. The previous access is
          // looked up only when a following access exists, so the last access keys with
          // predecessor -1.
          int idxPageAccess = t.FindFirstPageAccessEvent(i + 1);
          if (idxPageAccess > 0)
          {
            evFollowPageAccess = (PageAccessTranscriptEvent)t[idxPageAccess];
            int idxPageAccess2 = t.FindFirstPageAccessEvent(idxPageAccess + 1);
            if (idxPageAccess2 >= 0)
            {
              evBackPageAccess = t[idxPageAccess2] as PageAccessTranscriptEvent;
            }
            else
            {
              evBackPageAccess = null;
            }

            idxPageAccess = t.FindPreviousPageAccessEvent(i - 1);
            if (idxPageAccess >= 0)
            {
              evBackBackPageAccess = t[idxPageAccess] as PageAccessTranscriptEvent;
            }
            else
            {
              evBackBackPageAccess = null;
            }
          }

          // Key 0 describes the current access. Key 1 describes the following access, whose
          // predecessor is the current page and whose successor is the access after it.
          pvKey0.SetStringValue(PropertyVector.Properties.ProcessDiscriminant, process.ProcessName);
          pvKey1.SetStringValue(PropertyVector.Properties.ProcessDiscriminant, process.ProcessName);
          pvKey0.SetIntValue(PropertyVector.Properties.ThreadDiscriminant, lThreadId);
          pvKey1.SetIntValue(PropertyVector.Properties.ThreadDiscriminant, lThreadId);
          pvKey0.SetIntValue(PropertyVector.Properties.PredecessorPage, evBackBackPageAccess == null? -1: evBackBackPageAccess.Page);
          if (bDuplicate)
          {
            // The first access of a stream keys with successor -1, which gives it a state apart
            // from later occurrences of the same page.
            pvKey0.SetIntValue(PropertyVector.Properties.SuccessorPage, -1);
          }
          else
          {
            pvKey0.SetIntValue(PropertyVector.Properties.SuccessorPage, evFollowPageAccess == null ? -1 : evFollowPageAccess.Page);
          }

          pvKey1.SetIntValue(PropertyVector.Properties.PredecessorPage, evPageAccess == null? -1: evPageAccess.Page);
          pvKey1.SetIntValue(PropertyVector.Properties.SuccessorPage, evBackPageAccess == null? -1: evBackPageAccess.Page);

          if (!dictStates.ContainsKey(pvKey0))
          {
            dictStates[pvKey0] = new Dictionary<long, State>();
          }

          if (!dictStates.ContainsKey(pvKey1))
          {
            dictStates[pvKey1] = new Dictionary<long, State>();
          }

          State sFrom;
          if (!dictStates[pvKey0].ContainsKey(evPageAccess.Page))
          {
            sFrom = m.CreateGenericState();
            sFrom.TranscriptEvent = evPageAccess;
            dictStates[pvKey0][evPageAccess.Page] = sFrom;
          }
          else
          {
            sFrom = dictStates[pvKey0][evPageAccess.Page];
          }

          if (evFollowPageAccess != null)
          {
            State sTo;
            if (!dictStates[pvKey1].ContainsKey(evFollowPageAccess.Page))
            {
              sTo = m.CreateGenericState();
              sTo.TranscriptEvent = evFollowPageAccess;
              dictStates[pvKey1][evFollowPageAccess.Page] = sTo;
            }
            else
            {
              sTo = dictStates[pvKey1][evFollowPageAccess.Page];
            }

            Transition tNew = new Transition(sFrom, sTo, 1, 1);
            // The gap is clamped to 0 and int.MaxValue. A gap of 20,000,000 ticks stays as is in
            // the sequence, but TickDelta becomes 16,000,000.
            int iTicks = (int)Math.Min(evFollowPageAccess.Ticks - evPageAccess.Ticks, int.MaxValue);
            if (iTicks < 0)
            {
              iTicks = 0;
            }

            tNew.PageSequence.Append(evFollowPageAccess.Page, iTicks);
            if (iTicks > MaxTickDelta)
            {
              tNew.TickDelta = MaxTickDelta;
            }
            else
            {
              tNew.TickDelta = iTicks;
            }

            sFrom.AddTransition(tNew);
          }

          if (bDuplicate)
          {
            // The first access also bumps the process-to-thread weight and links the thread start
            // to the first state with a one-page sequence.
            ThreadStartState thread = dictThreadStarts[lThreadId];
            process.FindTransitionForTarget(thread).Weight++;
            Transition tNew = new Transition(thread, sFrom, 1, 1);
            tNew.PageSequence.Append(evPageAccess.Page);

            thread.AddTransition(tNew);
            bDuplicate = false;
          }
        }
      }
    }
  }
}
