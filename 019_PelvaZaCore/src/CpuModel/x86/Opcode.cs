/*
 * Describes one x86 opcode as a plain record of text labels, an AMD64 flag, encoding bytes,
 * operand kinds and an implicit register. Objects of this type are what OpcodeCollection lists.
 */
using System.Text;

namespace PelvaZa.Core.CpuModel.x86
{
	public class Opcode
	{
		public string Name;
		public string Description;
		public string Family;
		public bool IsAmd64;
		public int EncodingSize;
		public byte Encoding;
		public byte Encoding2;
		public byte Encoding3;
		public byte Extension;
		public OperandType Operand1;
		public OperandType Operand2;
		public Register ImplicitRegister;

		/// <summary>
		/// Each argument goes, in order, into its matching field without any check, so an unused
		/// encoding byte or operand must be supplied by the caller as well.
		/// </summary>
		public Opcode(string sName, string sDescription, string sFamily, bool fIsAmd64, int fEncodingSize,
			byte bEncoding, byte bEncoding2, byte bEncoding3, byte bExtension, OperandType operand1, OperandType operand2,
			Register regImplicit)
		{
			Name = sName;
			Description = sDescription;
			Family = sFamily;
			IsAmd64 = fIsAmd64;
			EncodingSize = fEncodingSize;
			Encoding = bEncoding;
			Encoding2 = bEncoding2;
			Encoding3 = bEncoding3;
			Extension = bExtension;
			Operand1 = operand1;
			Operand2 = operand2;
			ImplicitRegister = regImplicit;
		}
	}
}
