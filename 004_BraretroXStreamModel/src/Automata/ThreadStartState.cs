/*
 * Start state of a thread, carrying a 64-bit discriminant that defaults to the primary value -1,
 * is saved after the base State data and doubles as the annotation.
 */
using System;
using System.IO;

namespace Braretro.XStream.Model.Automata
{
	public class ThreadStartState : State
	{
		public const long PrimaryThreadDiscriminant = -1;
		
		public Int64 ThreadDiscriminant;

		public override StateTypes StateType
		{
			get { return StateTypes.ThreadStart; }
		}

        /// <summary>
        /// Graphviz output vertex label.
        /// </summary>
        public override string Annotation
        {
            // Format x8 pads to at least 8 hex digits, so 255 gives 000000ff, while -1 gives
            // sixteen f digits.
            get { return ThreadDiscriminant.ToString("x8"); }
            set { }
        }		

        public ThreadStartState()
		{
			ThreadDiscriminant = PrimaryThreadDiscriminant;
		}

		public ThreadStartState(Int64 lThreadDiscriminant)
			: this()
		{
			ThreadDiscriminant = lThreadDiscriminant;
		}

		public ThreadStartState(BinaryReader reader)
			: base(reader)
		{
			Load(reader);
		}

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write(ThreadDiscriminant);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			ThreadDiscriminant = reader.ReadInt64();
		}
	}
}
