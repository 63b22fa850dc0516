using System;
using System.Collections.Generic;
using System.Collections;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata.Traversals;
using Braretro.XStream.Model.Build;

namespace Braretro.XStream.Model.Prediction {

  /// <summary>
  /// The set of transitions to prefetch so that the data for upcoming buffer states arrives within
  /// the transfer budget.
  /// </summary>
  public class BufferingSchedule : IEnumerable<Automata.Transition>{

    private List<Transition> _lTransitions;
    protected State _sMaximumLikelihoodNextBufferState;

    public static bool IsBufferState(State s) {
      // Buffer points are explicit buffer states, state id 0, thread starts, and states with
      // degree 0.
      return s is BufferState || s.Id==Model.OriginStateId || s is ThreadStartState || s.Degree==0;
      }

    public State MaximumLikelihoodNextBufferState { get { return _sMaximumLikelihoodNextBufferState; } }

    public BufferingSchedule(Model m, State s, Path p, Braretro.XStream.Model.Transcript.Transcript tr, Int32 iXferRateKbps, Int32 iBufferWindowSeconds, bool fBlockedOnRootState) {
      _lTransitions = new List<Transition>();
      WeightedDFSEdgeTraversal dfs = new WeightedDFSEdgeTraversal(m,s,p,tr,false);
      List<State> lBufferStates = new List<State>();
      foreach(Transition e in dfs) { // Search for next buffer state.
        // A negative buffering-matrix entry counts as no estimate, and such targets are never
        // scheduled from the first search.
        if(IsBufferState(e.Target) && m.BufferingMatrix.GetEntry(s,e.Target)>=0) {
          if(iBufferWindowSeconds>=0) {
            // The window is in seconds and the matrix is compared in milliseconds. With a 5-second
            // window, targets estimated past 5000 are skipped.
            if(m.BufferingMatrix.GetEntry(s,e.Target)>iBufferWindowSeconds*1000) continue;
            lBufferStates.Add(e.Target);
            }
          else {
            lBufferStates.Add(e.Target); // Always add if we don't care about buffering time window (ie. when not in buffered page usage.)
            }
          // Records the first buffer state in traversal order, which is taken as the most likely
          // next one.
          if(_sMaximumLikelihoodNextBufferState==null) _sMaximumLikelihoodNextBufferState = e.Target;
          }
        }
      // From the origin, buffer states reachable from each process's thread starts are also added,
      // subject to the window.
      if(s==m.OriginState) { // If the next state doesn't have a thread configurator yet, go ahead and check if one probably will and buffer those.
        foreach(Transition te in s.Transitions) {
          ProcessStartState ps = te.Target as ProcessStartState;
          if(ps!=null) {
            foreach(Transition be in ps.Transitions) {
              ThreadStartState tss = be.Target as ThreadStartState;
              if(tss!=null) {
                // A window of zero or less accepts every thread start here, while the first loop
                // skips only negative windows.
                if(iBufferWindowSeconds<=0 || (m.BufferingMatrix.GetEntry(s,tss)>=0 && m.BufferingMatrix.GetEntry(s,tss)<=iBufferWindowSeconds*1000)) {
                  WeightedDFSEdgeTraversal dfx = new WeightedDFSEdgeTraversal(m,tss,null,null,true);
                  foreach(Transition de in dfx) {
                    if(IsBufferState(de.Target) && !lBufferStates.Contains(de.Target)) {
                      lBufferStates.Add(de.Target); // Always add the thread configurators to the schedule because we don't have data on arcs from origin state to process start yet.
                      }
                    }
                  }
                }
              }
            }
          }
        }
      foreach(State st in lBufferStates) { // Construct a minimized schedule for getting to each buffer state.
        if(s.Id==st.Id) continue; // No path to self.
        // Buffer states reached only through the second search may have no path in the first one,
        // and those are skipped.
        Path p2 = dfs.GetPathToState(st);
        if(p2!=null) {
          Boolean fPathContainsBufferedState = p2.ContainsIntermediateBufferingState();
          // The page size is taken as 4096 bytes.
          Int64 iCurrentBufferSizeBytes = (Int64)p2.TotalPages * ModelCompiler.PageSize;
          Int64 iBufferThresholdBytes;
          if(fBlockedOnRootState && !fPathContainsBufferedState) {
            // A zero threshold means the whole path must be prefetched.
            iBufferThresholdBytes = 0; // Zero out the 'already buffered' estimate if we know that we'll be blocked on root state.
            }
          else {
            // This is the bytes expected to arrive during the estimated time to reach the state.
            // At 1024 kbps and 2000 ms, 1024*1024/8*2000/1000 gives 262144 bytes.
            iBufferThresholdBytes = (Int64)iXferRateKbps*1024/8*m.BufferingMatrix.GetEntry(s,st)/1000; // Bytes = Kb/s * b/Kb *B/b * ms * s/ms
            }
          // A path is scheduled only when its data exceeds what can stream in before it is
          // reached.
          if(iBufferThresholdBytes < iCurrentBufferSizeBytes) {
            Int64 iBytesLeftToBuffer = iCurrentBufferSizeBytes - iBufferThresholdBytes;
            Int64 iBytesBuffered = 0;
            foreach(Transition et in p2) {
              // Takes transitions from the start of the path until the deficit is covered, so the
              // leading pages are buffered first.
              if(iBytesBuffered >= iBytesLeftToBuffer) break;
              // Transitions shared between paths are listed once.
              if(!_lTransitions.Contains(et)) _lTransitions.Add(et);
              iBytesBuffered += (Int64)et.PageSequence.Length * ModelCompiler.PageSize;
              }
            }
          }
        }
      }

    public IEnumerator<Transition> GetEnumerator() {
      return _lTransitions.GetEnumerator();
      }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
      }
    }
  }
