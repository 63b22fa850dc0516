using System.IO;

using Braretro.Common.Utility;

namespace Braretro.XStream.Model.Transcript
{
	/// <summary>
	/// Tracks execution of a non-resident page
	/// </summary>

	public class BlockedExecutionTranscriptEvent : TranscriptEvent
	{
		/// <summary>
		/// Page where blocked execution happened
		/// </summary>	

		private int _iPage;

		/// <summary>
		/// Pages where thread blocked
		/// </summary>

		public int Page
		{
			get
			{
				return _iPage;
			}
		}

		/// <summary>
		/// Gets type of the event type
		/// </summary>

		public override TranscriptEventTypes EventType
		{
			get
			{
				// The event type identifies the subclass, so each value must map to exactly one
				// event class.
				return TranscriptEvent.TranscriptEventTypes.BlockedExecutionEvent;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BlockedExecutionTranscriptEvent" /> class.
		/// </summary>

		public BlockedExecutionTranscriptEvent()
			: base(0)
		{
			//Put in default values

			_iPage = 0;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BlockedExecutionTranscriptEvent" /> class.
		/// </summary>

		public BlockedExecutionTranscriptEvent(
			long lTicks,
			int iPage)
			: base(lTicks)
		{
			_iPage = iPage;
		}

		/// <summary>
		/// Saves the specified writer.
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
		/// Loads the specified reader.
		/// </summary>
		/// <param name="reader">The reader.</param>

		public override void Load(BinaryReader reader)
		{
			//Load transcript event

			base.Load(reader);

			//Load instance members

			_iPage = reader.ReadInt32();
		}
	}
}
