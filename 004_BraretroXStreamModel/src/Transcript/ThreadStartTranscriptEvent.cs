using System.IO;
using Xenocode.Client.Attributes;

namespace Braretro.XStream.Model.Transcript
{
	/// <summary>
	/// Transcript event used for tracking thread starts
	/// </summary>
	
	[RenameSymbol(false)]
	public class ThreadStartTranscriptEvent : TranscriptEvent
	{
		/// <summary>
		/// Discrminant value
		/// </summary>

		[RenameSymbol(false)]
		public long ThreadDiscriminant;

		/// <summary>
		/// Gets type of the event type
		/// </summary>

		public override TranscriptEventTypes EventType
		{
			get
			{
				return TranscriptEvent.TranscriptEventTypes.ThreadStartEvent;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ThreadStartTranscriptEvent" /> 
		/// class instance used when loading transcripts
		/// </summary>

		public ThreadStartTranscriptEvent()
			: this(0)
		{
			//No work
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ThreadStartTranscriptEvent" />
		/// class for tracking the start of a new thread
		/// </summary>

		public ThreadStartTranscriptEvent(
			long lTicks)
			: base(lTicks)
		{
			//No work
		}
		
		/// <summary>
		/// Saves the transcript event to the specified binary writer.
		/// </summary>
		/// <param name="writer">The writer.</param>

		public override void Save(BinaryWriter writer)
		{
			//Save transcript event

			base.Save(writer);

			//Save instance members

			writer.Write(ThreadDiscriminant);
		}

		/// <summary>
		/// Loads transcription event from the specified binary reader.
		/// </summary>
		/// <param name="reader">The reader.</param>

		public override void Load(BinaryReader reader)
		{
			//Load transcript event

			base.Load(reader);

			//Load instance memebrs

			ThreadDiscriminant = reader.ReadInt64();
		}
	}
}
