using System;
using System.IO;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Model.ThreadTopology {
  /// <summary>Represents a relation between two threads in a thread topology model.</summary>
  public class ThreadTopologyRelation {
    public readonly ThreadTopologyRelationTypes RelationType;
    /// <summary>
    /// These are set by the first constructor, and the stream constructor looks them up in the model.
    /// </summary>
    public readonly ThreadStartState Thread1, Thread2;

    public ThreadTopologyRelation(ThreadStartState t1, ThreadStartState t2, ThreadTopologyRelationTypes type) {
      Thread1 = t1;
      Thread2 = t2;
      RelationType = type;
      }

    public ThreadTopologyRelation(BinaryReader reader, Model m) {
      // The layout is two 32-bit state ids followed by a 16-bit relation type, which mirrors Save.
      UInt32 iThread1 = reader.ReadUInt32();
      UInt32 iThread2 = reader.ReadUInt32();
      Int16 iRelation = reader.ReadInt16();
      // The looked-up states are stored in Thread1 and Thread2.
      Thread1 = (ThreadStartState)m.GetState(iThread1);
      Thread2 = (ThreadStartState)m.GetState(iThread2);
      RelationType = (ThreadTopologyRelationTypes)iRelation;
      }

    public void Save(BinaryWriter writer) {
      // Ids are written as 32-bit values and read back as UInt32.
      writer.Write((UInt32)Thread1.Id);
      writer.Write((UInt32)Thread2.Id);
      writer.Write((Int16)RelationType);
      }
    }
  }
