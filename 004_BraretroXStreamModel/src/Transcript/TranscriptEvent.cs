using System;
using System.IO;

namespace Braretro.XStream.Model.Transcript {

  /// <summary>Represents an event in an Xstream transcript.</summary>

  [Xenocode.Client.Attributes.RenameSymbol(false)]
  public abstract class TranscriptEvent {
    /// <summary>
    /// These values are written to the stream as single bytes, so renumbering them breaks
    /// transcripts already saved.
    /// </summary>
    public enum TranscriptEventTypes {
      UnknownEvent = -1,
      ProcessStartEvent = 1,
      ThreadStartEvent = 2,
      PageAccessEvent = 3,
      BlockedExecutionEvent = 4
    }

    /// <summary>
    /// Set by Transcript.AddTranscriptEvent to the transcript that owns this event.
    /// </summary>
    public Transcript Transcript;

    /// <summary>Gets the type of this transcript event.  Each TranscriptEvent subclass returns its own
    /// TranscriptEventTypes value.</summary>

    public abstract TranscriptEventTypes EventType { get; }

    /// <summary>Returns the normalized timestamp of an event in ticks.</summary>

    protected Int64 _lNormalizedTicks;
    public Int64 Ticks { get { return _lNormalizedTicks; } }

    /// <summary>Creates a new instance with the timestamp set to lTicks.</summary>
    /// <param name="lTicks">Ticks since January 1, 1601.</param>

    protected TranscriptEvent(Int64 lTicks) { _lNormalizedTicks = lTicks; }

    /// <summary>Serializes a transcript event to the BinaryWriter.</summary>
    /// <param name="writer">The BinaryWriter.</param>

    public virtual void Save(BinaryWriter writer) {
      // The type byte comes first, because Transcript._Load reads it to choose the subclass before
      // calling Load.
      writer.Write((Byte)this.EventType);
      writer.Write(_lNormalizedTicks);
    }

    /// <summary>Deserializes a transcript event from the BinaryReader.</summary>
    /// <param name="reader">The BinaryReader.</param>

    public virtual void Load(BinaryReader reader) {
      // Load does not read the type byte, since the caller has already consumed it.
      _lNormalizedTicks = reader.ReadInt64();
      // Values that fit in 32 bits are taken as milliseconds and scaled to 100ns ticks. For
      // example, 1500 becomes 15,000,000.
      if(_lNormalizedTicks<=0xFFFFFFFF) _lNormalizedTicks *= TimeSpan.TicksPerMillisecond;
    }
    }
  }
