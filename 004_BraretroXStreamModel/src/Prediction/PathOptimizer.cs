/*
 * Aligns a transcript of page accesses against the model's transitions and builds the cheapest
 * path that reproduces it. ConstructOptimalPath first fills one candidate set per transcript
 * index. A set holds whole transition matches, prefix matches near the end, object-index runs for
 * pages outside the model, and a default single-page entry. A backward dynamic-programming pass
 * adds each candidate's weight to the best candidate at its NextIndex. A forward pass then follows
 * the cheapest candidates, appending transitions, object runs, panic pages and a trailing suffix
 * to a new path.
 */
using System;
using System.Collections.Generic;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata.Traversals;

namespace Braretro.XStream.Model.Prediction {
  public class PathOptimizer {
    public const Int32 BaseTransformCost = 4; // For both inserting and rewinding, the base cost is 4.
    public const Int32 MarginalTransformCost = 2; // For inserting or rewinding, pay an addition 2 per page of the transformation.
    public const Int32 JumpCost = 1; // We could calculate this one from the time estimation matrix.
    public const Int32 MaxInsertsOrDeletes = 0;
    public const Int32 MaxPanicPageSequence = 512; // Just in case this goes crazy, we can split it up into two parts.
    public const Int32 MaxOptimizationHorizon = 4096; // Maximum number of page faults to align at a time.

    private Model _m;
    private Braretro.XStream.Model.Transcript.Transcript _t;
    private PageSequenceIndex _idx;
    private List<PathOptimizerEntrySet> _lStateMatches;
    /// <summary>
    /// First transcript index not yet handled by _UpdateStateMatchTable, so a later call only
    /// builds entries for events appended since the previous one.
    /// </summary>
    private Int32 _iStateMatchIndex;
    /// <summary>
    /// Longest page sequence of any model transition; the last this many transcript indices are
    /// matched by prefix, since a transition could run past the transcript end.
    /// </summary>
    private Int32 _iMaxModelSequenceLength;

    private String _sProcessName;
    private Int64 _lThreadDiscriminant;

    public PathOptimizer(Model m, Braretro.XStream.Model.Transcript.Transcript t, String sProcessName, Int64 lThreadDiscriminant) {
      _m = m;
      _t = t;
      _sProcessName = sProcessName;
      _lThreadDiscriminant = lThreadDiscriminant;
      _idx = new PageSequenceIndex(_m);

      // Starts at Int32.MinValue so the first transition always replaces it.
      _iMaxModelSequenceLength = Int32.MinValue;
      foreach(Transition e in _m.Transitions) {
        if(e.PageSequence.Length > _iMaxModelSequenceLength) _iMaxModelSequenceLength = e.PageSequence.Length;
        }

      /* Build partial matches */
      _lStateMatches = new List<PathOptimizerEntrySet>();
      _iStateMatchIndex = 0;
      }

    //*/ Helper function that traverses a path with a new thread.
    public static void MoveToThreadStartState(Braretro.XStream.Model.Automata.Path p, Model m, String sProcessName, Int64 lThreadDiscriminant, Boolean fVerbose) {
      // The process edge is looked up from the origin, then the thread edge from its target; a
      // missing process edge skips the thread lookup, and each miss only writes an optional trace
      // message.
      Transition te = m.OriginState.FindTransitionForProcessName(sProcessName);
      if(te==null) {
        if(fVerbose) System.Diagnostics.Trace.WriteLine("Unable to find transition for process name "+sProcessName);
        }
      else {
        p.AddTransition(te);
        Transition tte = te.Target.FindTransitionForThreadDiscriminant(lThreadDiscriminant);
        if(tte==null) {
          if(fVerbose) System.Diagnostics.Trace.WriteLine("Unable to find transition for thread discriminant "+lThreadDiscriminant);
          }
        else {
          p.AddTransition(tte);
          }
        }
      // An empty path gets an origin-to-panic edge so later steps can read Tail.Target; a path
      // that already had edges gets nothing added here.
      if(p.Length==0) {
        Transition ste = new Transition(m.OriginState,m.PanicState); // Set up transition to panic state so that the optimizer works.
        p.AddTransition(ste);
        }
      }

    //*/ Path optimization algorithm
    public Path ConstructOptimalPath() {
      // Full matches cover indices below Length minus the longest sequence, and partial matches
      // pad and fill the rest; for example, Length 10 and longest 3 give full matches at 0–6 and
      // prefix matches at 7–9.
      _UpdateStateMatchTable();
      _ConstructPartialMatches();
      
      /* Step 1: Dynamic programming */

      for(Int32 i=_t.Length-1;i>=_GetOptimizationHorizonIndex();i--) { // For each state at index i
        foreach(PathOptimizerEntry pm in _GetOptimizerEntrySetAtIndex(i)) {
          PathOptimizerEntry pNext = null;
          // The extra cost of 1 for a source mismatch only steers which successor is chosen and is
          // not added to TotalWeight; with a null state, every transition successor ranks one
          // higher than object or default successors.
          if(pm.NextIndex<_t.Length) pNext = _GetOptimumEntryForState(pm.NextIndex,pm.Transition==null?null:pm.Transition.Target);
          pm.TotalWeight = pm.GetWeight(i,_t,_m) + (pNext==null?0:pNext.TotalWeight); // Recurse Align(j,state(s))
          }
        }

      /* Step 2: Iteration to construct path */
      Path pResult = new Path();

      // Add the initial identifying edges to the path
      MoveToThreadStartState(pResult,_m,_sProcessName,_lThreadDiscriminant,false);
      if(pResult.Length==0) {
        pResult.AddTransition(new Transition(_m.OriginState,_m.PanicState));
        }

      // Jumps from candidate to candidate by NextIndex instead of stepping one event at a time; a
      // landing index holding a non-page event is skipped.
      for(Int32 i=_GetOptimizationHorizonIndex();i<_t.Length;) { // For each state at index i
        PageAccessTranscriptEvent ev = _t[i] as PageAccessTranscriptEvent;
        if(ev==null) {
          i++;
          continue;
          }
        PathOptimizerEntrySet dMatches = _GetOptimizerEntrySetAtIndex(i);
        PathOptimizerEntry pMin = null;
        // Keeps the lowest TotalWeight and the first candidate on ties; this choice does not look
        // at the path's current tail state.
        foreach(PathOptimizerEntry pm in dMatches) {
          if(pMin==null || pm.TotalWeight<pMin.TotalWeight) {
            pMin = pm;
            }
          }
        /* Construct path */
        // First, resolve the end of the path to the beginning of the trace
        if(pMin.NextIndex<_t.Length) {
          if(pMin.Transition!=null) {
            if(pMin.Transition.Source!=pResult.Tail.Target) { // We need to append an inter-edge onto the path.
              pResult.AddTransition(new Transition(pResult.Tail.Target,pMin.Transition.Source));
              }
            pResult.AddTransition(pMin.Transition,pMin.Transform);
            }
          else if(pMin.ObjectIndexEntry!=null) {
            // Pages outside the model that an object index entry covers are grouped under one edge
            // into the object state.
            Transition eObj = new Transition(pResult.Tail.Target,_m.ObjectState);
            eObj.ObjectIndexEntry = pMin.ObjectIndexEntry;
            pResult.AddTransition(eObj);
            // Appends consecutive pages starting at FirstPage, one for each page access the object
            // match covers, skipping non-page events.
            for(Int32 j=i;j<pMin.NextIndex;j++) { PageAccessTranscriptEvent ej = _t[j] as PageAccessTranscriptEvent; if(ej!=null) pResult.Tail.PageSequence.Append(ej.Page); }
            }
          else {
            // A page joins the current panic edge while that edge has fewer than
            // MaxPanicPageSequence pages; for example, the 513th consecutive unmatched page opens
            // a second panic edge.
            if(pResult.Tail.Target!=_m.PanicState || pResult.Tail.PageSequence.Length>=MaxPanicPageSequence)
              pResult.AddTransition(new Transition(pResult.Tail.Target,_m.PanicState));
            pResult.Tail.PageSequence.Append(ev.Page);
            }
          }
        else {
          for(Int32 j=i;j<_t.Length;j++) { // Remainder of transcript canonically appended to end of path
            PageAccessTranscriptEvent ei = _t[j] as PageAccessTranscriptEvent;
            if(ei!=null) pResult.Suffix.Append(ei.Page);
            }
          }
        // After the suffix branch, NextIndex is at or beyond Length, which ends the loop.
        i = pMin.NextIndex;
        }

      return pResult;
      }

    //*/ Helper methods
    private Int32 _GetOptimizationHorizonIndex() {
      // Returns 0, so both passes cover the whole transcript.
      return 0;
      }

    private void _ValidatePath(Path p, Braretro.XStream.Model.Transcript.Transcript t) {
      PageSequence sOptimized = new PageSequence();
      foreach(Transition e in p) sOptimized.Append(e.PageSequence);
      sOptimized.Append(p.Suffix);
      PageSequence sReal = new PageSequence();
      for(Int32 i=0;i<t.Length;i++) {
        PageAccessTranscriptEvent e = t[i] as PageAccessTranscriptEvent;
        if(e!=null) sReal.Append(e.Page,0);
        }
      }

    /// <summary>
    /// Ranks each candidate at i by TotalWeight plus 1 when its transition starts at a state other
    /// than s; object and default candidates add nothing. Returns null only for an empty set.
    /// </summary>
    private PathOptimizerEntry _GetOptimumEntryForState(Int32 i, State s) {
      PathOptimizerEntrySet poeSet = _GetOptimizerEntrySetAtIndex(i);
      Int32 iMin = Int32.MaxValue;
      PathOptimizerEntry pMin = null;
      foreach(PathOptimizerEntry pe in poeSet) {
        Int32 iAdditional;
        if(pe.Transition!=null) {
          if(pe.Transition.Source==s) iAdditional = 0;
          else iAdditional = 1;
          }
        else iAdditional = 0;
        if(pe.TotalWeight + iAdditional < iMin) { pMin = pe; iMin = pe.TotalWeight + iAdditional; }
        }
      return pMin;
      }

    /// <summary>
    /// A null slot yields a fresh default set that is not stored; an index at or beyond the list's
    /// count throws.
    /// </summary>
    private PathOptimizerEntrySet _GetOptimizerEntrySetAtIndex(Int32 i) {
      PathOptimizerEntrySet res = null;
      res = _lStateMatches[i];
      if(res==null) res = _CreateDefaultPathOptimizerEntrySet(i);
      return res;
      }

    /// <summary>
    /// Example: a page event, a thread-start event and a page event at indices 0–2 give index 0 a
    /// NextIndex of 2; the last page event, with none after it, gets i+1.
    /// </summary>
    private PathOptimizerEntrySet _CreateDefaultPathOptimizerEntrySet(Int32 i) {
      PathOptimizerEntrySet res = new PathOptimizerEntrySet();
      Int32 iNextIndex = _t.FindFirstPageAccessEvent(i+1);
      if(iNextIndex==-1) iNextIndex=i+1;
      res.Add(new PathOptimizerEntry(iNextIndex));
      return res;
      }
    
    private void _ConstructPartialMatches() {
      while(_lStateMatches.Count<_t.Length) _lStateMatches.Add(_CreateDefaultPathOptimizerEntrySet(_lStateMatches.Count));
      // Prefix matching lets a transition that runs past the transcript end still count. Its
      // NextIndex is then set beyond Length, so the forward pass sends the remaining pages to the
      // suffix.
      for(Int32 i=_t.Length-1;i>=_t.Length-_iMaxModelSequenceLength && i>=0;i--) {
        // Every call resets these trailing slots, so their matches are rebuilt as the transcript
        // grows.
        _lStateMatches[i] = _CreateDefaultPathOptimizerEntrySet(i);
        PageAccessTranscriptEvent e = _t[i] as PageAccessTranscriptEvent;
        if(e!=null) {
          if(_idx.ContainsPrefix(e.Page)) {
            foreach(Transition x in _idx.QueryPrefixes(e.Page)) {
              if(_ExactPrefixMatch(i,x.PageSequence)) {
                Int32 iFollowIndex = _t.FindNthPageAccessEvent(i,x.PageSequence.Length);
                if(iFollowIndex<0) iFollowIndex = _t.Length+1;
                _lStateMatches[i].Add(new PathOptimizerEntry(x,iFollowIndex));
                }
              }
            }
          else if(!_m.PageInModel(e.Page)) {
            // A page absent from the model may still fall inside an object index entry.
            _ConstructObjectIndexEntryStateMatch(i);
            }
          else { // Page is in model, but not in index
            }
          }
        }
      }
    
    private void _UpdateStateMatchTable() {
      Int32 i = _iStateMatchIndex;
      // Stops short of the last _iMaxModelSequenceLength indices, which are left to
      // _ConstructPartialMatches.
      for(;i<_t.Length-_iMaxModelSequenceLength;i++) {
        _BuildStateMatch(i);
        }
      _iStateMatchIndex = i;
      }

    /// <summary>
    /// Grows the list with defaults up to and including index i, or resets an existing slot. It
    /// then adds one candidate for each indexed transition whose full page sequence matches from i.
    /// </summary>
    private void _BuildStateMatch(Int32 i) {
      if(_lStateMatches.Count<=i) {
        while(_lStateMatches.Count<=i) _lStateMatches.Add(_CreateDefaultPathOptimizerEntrySet(_lStateMatches.Count));
        }
      else {
        _lStateMatches[i] = _CreateDefaultPathOptimizerEntrySet(i);
        }
      PageAccessTranscriptEvent e = _t[i] as PageAccessTranscriptEvent;
      if(e==null) return;
      if(_idx.ContainsPrefix(e.Page)) {
        foreach(Transition x in _idx.QueryPrefixes(e.Page)) {
          if(_ExactPageSequenceMatch(i,x.PageSequence)) {
            Int32 iFollowIndex = _t.FindNthPageAccessEvent(i,x.PageSequence.Length);
            _lStateMatches[i].Add(new PathOptimizerEntry(x,iFollowIndex));
            }
          }
        }
      else if(!_m.PageInModel(e.Page)) {
        _ConstructObjectIndexEntryStateMatch(i);
        }
      else { // Page is in model, but not in index
        }
      }

    /// <summary>
    /// Extends from the accessed page through strictly consecutive page numbers no higher than the
    /// object's EndPage, skipping non-page events. Example: pages 10, 11 and 13 with EndPage 20
    /// stop at the event holding 13, which becomes NextIndex.
    /// </summary>
    private void _ConstructObjectIndexEntryStateMatch(Int32 i) {
      PageAccessTranscriptEvent ev = _t[i] as PageAccessTranscriptEvent;
      ObjectIndexEntry obj = _m.ObjectIndex.QueryPage(ev.Page);
      if(obj==null) return;
      Int32 iLastPage = ev.Page;
      Int32 j = i+1;
      while(j<_t.Length) {
        PageAccessTranscriptEvent evCur = _t[j] as PageAccessTranscriptEvent;
        if(evCur==null) { j++; continue; }
        if(evCur.Page!=iLastPage+1 || evCur.Page>obj.EndPage) break;
        iLastPage = evCur.Page;
        j++;
      }
      _lStateMatches[i].Add(new PathOptimizerEntry(obj,ev.Page,j));
      }

    private Boolean _ExactPageSequenceMatch(Int32 i, Braretro.XStream.Model.Assets.PageSequence seq) {
      Int32 iSeqPos = 0;
      // Quick reject when fewer events of any kind remain than the sequence has pages; the
      // comparison below then skips non-page events.
      if(_t.Length<i+seq.Length) return false;
      for(Int32 j=i;iSeqPos<seq.Length && j<_t.Length;j++) {
        PageAccessTranscriptEvent e = _t[j] as PageAccessTranscriptEvent;
        if(e!=null) {
          if(e.Page!=seq[iSeqPos]) return false;
          else iSeqPos++;
          }
        }
      if(iSeqPos==seq.Length) return true;
      return false;
      }

    /// <summary>
    /// Unlike _ExactPageSequenceMatch, this returns true when the transcript ends before the
    /// sequence does, provided every compared page agreed.
    /// </summary>
    private Boolean _ExactPrefixMatch(Int32 i, Braretro.XStream.Model.Assets.PageSequence seq) {
      Int32 iSeqPos = 0;
      for(Int32 j=i;iSeqPos<seq.Length && j<_t.Length;j++) {
        PageAccessTranscriptEvent e = _t[j] as PageAccessTranscriptEvent;
        if(e!=null) {
          if(e.Page!=seq[iSeqPos]) return false;
          else iSeqPos++;
          }
        }
      return true;
      }
    }

  /* PathOptimizerEntry ***********************************************************/
  public class PathOptimizerEntry {
    /// <summary>
    /// This entry's weight plus its chosen successor's TotalWeight, set by the backward pass.
    /// </summary>
    public Int32 TotalWeight;
    public Braretro.XStream.Model.Automata.Transition Transition;
    public ObjectIndexEntry ObjectIndexEntry;
    public Int32 FirstPage;
    public Braretro.XStream.Model.Automata.Transform Transform;
    /// <summary>
    /// Index of the first transcript event after this match; always greater than the entry's own
    /// index.
    /// </summary>
    public Int32 NextIndex;
    
    /// <summary>
    /// Default candidate for an unmatched page; its null Transform makes GetWeight charge
    /// MarginalTransformCost.
    /// </summary>
    public PathOptimizerEntry(Int32 iNextIndex) {
      NextIndex = iNextIndex;
      }
    
    public PathOptimizerEntry(Braretro.XStream.Model.Automata.Transition e, Int32 iNextIndex) { // Path from one specific state
      Transition = e;
      FirstPage = e.PageSequence.FirstPage;
      Transform = new Transform();
      NextIndex = iNextIndex;
      }

    public PathOptimizerEntry(ObjectIndexEntry obj, Int32 iFirstPage, Int32 iNextIndex) {
      ObjectIndexEntry = obj;
      FirstPage = iFirstPage;
      Transform = new Transform();
      NextIndex = iNextIndex;
      }

    /// <summary>
    /// Ignores its arguments: a default candidate costs 2, and transition or object matches cost 0
    /// because their constructors set a Transform.
    /// </summary>
    public Int32 GetWeight(Int32 i, Braretro.XStream.Model.Transcript.Transcript t, Model m) {
      if(Transform==null) return PathOptimizer.MarginalTransformCost;
      return 0;
      }
    }
  }
