using System;
using System.IO;
using Xenocode.Client.Attributes;

namespace Braretro.XStream.Model.Transcript
{
	/// <summary>
	/// Transcript event used for tracking calls to start subprocessors
	/// </summary>
	
	[RenameSymbol(false)]
	public class ProcessStartTranscriptEvent : TranscriptEvent
	{
		/// <summary>
		/// Name of application being tracked
		/// </summary>

		private string _sProcessName;

		/// <summary>
		/// Gets type of the event type
		/// </summary>

		public override TranscriptEventTypes EventType
		{
			get
			{
				return TranscriptEvent.TranscriptEventTypes.ProcessStartEvent;
			}
		}

		/// <summary>
		/// Gets name of the process that was started
		/// </summary>

		public string ProcessName
		{
			get
			{
				return _sProcessName;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ProcessStartTranscriptEvent" /> 
		/// class instance used when loading transcripts
		/// </summary>

		public ProcessStartTranscriptEvent()
			: this("", 0)
		{
			//No work
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ProcessStartTranscriptEvent" />
		/// class for tracking invocations of a new process
		/// </summary>

		public ProcessStartTranscriptEvent(
			string sProcessName,
			long lTicks)
			: base(lTicks)
		{
			//Store process name uppercase

			_sProcessName = sProcessName.ToUpper();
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

			writer.Write(_sProcessName);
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

			_sProcessName = reader.ReadString();
		}
	}
}
