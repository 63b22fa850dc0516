/*
 * Holds relations between a model's thread start states and reads or writes them in a versioned
 * binary form: a version byte, a relation count, then each relation. Only relations are written;
 * Load rebuilds the thread list from both ends of every relation it reads. The builder class keeps
 * an empty dictionary keyed by thread start state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Model.ThreadTopology {
  public class ThreadTopologyModel {
    public const Int32 Version = 1;
    private Model _m;

    /* Storage */
    private List<ThreadStartState> _lThreads;
    private List<ThreadTopologyRelation> _lRelations;

    //* Construction
    public ThreadTopologyModel(Model m) {
      _m = m;
      _lThreads = new List<ThreadStartState>();
      _lRelations = new List<ThreadTopologyRelation>();
      }

    //* Serialization

    public void Load(BinaryReader reader) {
      _lThreads.Clear();
      _lRelations.Clear();
      // A version newer than Version is rejected; older or equal versions are read with the same
      // layout.
      if(reader.ReadByte()>Version) throw new InvalidDataException("Forward thread topology model version");
      UInt32 iRelations = reader.ReadUInt32();
      for(UInt32 i=0;i<iRelations;i++) {
        ThreadTopologyRelation rel = new ThreadTopologyRelation(reader,_m);
        _lRelations.Add(rel);
        // The Contains checks keep each thread once, even when it appears in many relations.
        if(!_lThreads.Contains(rel.Thread1)) _lThreads.Add(rel.Thread1);
        if(!_lThreads.Contains(rel.Thread2)) _lThreads.Add(rel.Thread2);
        }
      }

    /// <summary>
    /// The thread list is not written because Load recovers it from the relations.
    /// </summary>
    public void Save(BinaryWriter writer) {
      writer.Write((Byte)Version);
      writer.Write((UInt32)_lRelations.Count);
      foreach(ThreadTopologyRelation rel in _lRelations) {
        rel.Save(writer);
        }
      }
    }

    /* ThreadTopologyModelBuilder *******************************************************/
    public class ThreadTopologyModelBuilder {
      public const Int64 ThreadSeparationThresholdTicks = 5000; // 500us
      public const Int64 BufferSeparationTransferKbps = 1024; // 1 Mbps
      private Dictionary<ThreadStartState,ThreadStartState> _dictThreads;
      public ThreadTopologyModelBuilder() {
        _dictThreads = new Dictionary<ThreadStartState, ThreadStartState>();
        }
      }
    }
