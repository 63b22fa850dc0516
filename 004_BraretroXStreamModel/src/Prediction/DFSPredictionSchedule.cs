/*
 * Builds a prediction schedule from a weighted depth-first edge traversal starting at a state. It
 * keeps up to SearchVolume (128) transitions in visit order and records the first transition
 * target that counts as a buffer state as the expected buffer state.
 */
using System;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata.Traversals;

namespace Braretro.XStream.Model.Prediction {
  public class DFSPredictionSchedule : PredictionSchedule {
    public const Int32 SearchVolume = 128;

    public DFSPredictionSchedule(Model m, State s, Path p = null, Braretro.XStream.Model.Transcript.Transcript t = null) : base(m,s,t) {
      WeightedDFSEdgeTraversal dfs = new WeightedDFSEdgeTraversal(m,s,p,t,false);
      _sExpectedBufferState = null;
      foreach(Transition e in dfs) {
        _lSchedule.Add(e);
        if(BufferingSchedule.IsBufferState(e.Target) && _sExpectedBufferState==null) _sExpectedBufferState = e.Target;
        if(_lSchedule.Count>=SearchVolume) break;
        }
      }
    }
  }
