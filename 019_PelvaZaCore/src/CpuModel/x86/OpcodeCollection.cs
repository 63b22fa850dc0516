/*
 * A sealed list of opcodes that adds nothing to List<Opcode> beyond its own type name.
 */
using System.Collections.Generic;

namespace PelvaZa.Core.CpuModel.x86
{
	public sealed class OpcodeCollection : List<Opcode>
	{
		public OpcodeCollection()
			: base()
		{ }
	}
}
