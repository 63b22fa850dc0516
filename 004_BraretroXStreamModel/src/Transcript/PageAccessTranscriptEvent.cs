using System.IO;
using Xenocode.Client.Attributes;

namespace Braretro.XStream.Model.Transcript
{
	/// <summary>
	/// Transcript for tracking the accessing of states in a model
	/// </summary>
	
	[RenameSymbol(false)]
	public class PageAccessTranscriptEvent : TranscriptEvent
	{
		/// <summary>
		/// Page that was accessed
		/// </summary>

		private int _iPage;

		/// <summary>
		/// Gets type of the event type
		/// </summary>

		public override TranscriptEventTypes EventType
		{
			get
			{
				return TranscriptEvent.TranscriptEventTypes.PageAccessEvent;
			}
		}

		/// <summary>
		/// Gets state that is being tracked
		/// </summary>

		public int Page
		{
			get
			{
				return _iPage;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PageAccessTranscriptEvent" />
		/// class for used when loading transcript file.
		/// </summary>

		public PageAccessTranscriptEvent()
			: this(0, 0)
		{
			//No work
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PageAccessTranscriptEvent" /> class.
		/// </summary>

		public PageAccessTranscriptEvent(
			long lTicks,
			int iPage)
			: base(lTicks)
		{
			//Store state instance

			_iPage = iPage;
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

			writer.Write(_iPage);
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

			_iPage = reader.ReadInt32();
		}
	}
}
