/*
 * Groups a prefix, an opcode and two operands into one instruction, each stored exactly as the
 * constructor receives it.
 */
namespace PelvaZa.Core.CpuModel.x86
{
	public class Instruction
	{
		public Prefix Prefix;
		public Opcode Opcode;
		public Operand Operand;
		public Operand Operand2;

		public Instruction(Prefix prefix, Opcode opcode, Operand operand, Operand operand2)
		{
			Prefix = prefix;
			Opcode = opcode;
			Operand = operand;
			Operand2 = operand2;
		}
	}
}
