/*
 * Start state of a process, carrying a process name that is saved after the base State data and
 * doubles as the state's annotation.
 */
using System.IO;

namespace Braretro.XStream.Model.Automata
{
	public class ProcessStartState : State
	{
		public const string DefaultProcessName = "Default";
		
		private string _sProcessName;

		public override StateTypes StateType
		{
			get { return StateTypes.ProcessStart; }
		}

		/// <summary>
		/// The name of the process being started.
		/// </summary>
		public string ProcessName
		{
			get { return _sProcessName; }
			set { _sProcessName = value; }
		}

        /// <summary>
        /// Graphviz output vertex label.
        /// </summary>
        public override string Annotation
        {
            get { return _sProcessName; }
            // The setter discards its value, so the annotation always follows ProcessName.
            set { }
        }		

		public ProcessStartState()
			: this(null)
		{
		}

		/// <summary>
		/// A null or empty name becomes "Default"; Load stores the name as read, without this
		/// replacement.
		/// </summary>
		public ProcessStartState(string sProcessName)
		{
			if (sProcessName == null || sProcessName.Length == 0)
			{
				sProcessName = DefaultProcessName;
			}

			_sProcessName = sProcessName;
		}

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write(_sProcessName);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			_sProcessName = reader.ReadString();
		}
	}
}
