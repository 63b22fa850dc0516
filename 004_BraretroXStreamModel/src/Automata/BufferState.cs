/*
 * State subtype reporting StateTypes.Buffer; its Save and Load handle only what the base State
 * writes and reads, adding no fields of its own.
 */
using System;
using System.IO;

namespace Braretro.XStream.Model.Automata
{
	public class BufferState : State
	{
		public override StateTypes StateType
		{
			get { return StateTypes.Buffer; }
		}

		public BufferState()
		{
		}

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
		}
	}
}
