/*
 * Builds one process-wide table of x86 instruction encodings and hands it out through a read-only
 * static property. The static constructor creates an empty OpcodeCollection, builds one Opcode per
 * encoding form and adds each in the order written; no other code in the class writes the field.
 * Each row gives a mnemonic, a description, a repeated name, a flag, a byte count, three byte
 * slots, a value that is either 0xff (or 255) or a number from 0 to 7, two operand types and a
 * register. The runtime runs the static constructor once, before the first use of any static
 * member, so the property returns the filled table. If any constructor or Add call throws, the
 * type initializer fails and every later access to Opcodes throws TypeInitializationException.
 */
using System;
using System.Linq;

namespace PelvaZa.Core.CpuModel.x86
{
    /// <summary>
    /// Class containing all the opcodes, both normal and two byte (prefix 0x0f)
    /// </summary>
    public class Opcodes
    {
        /// <summary>
        /// The shared table for the whole process. It is assigned once, in the static constructor,
        /// and read only through the OpcodeCollection property. Because it is static and Opcodes
        /// has no instance members, creating Opcodes objects gives no separate tables; every caller
        /// reaches this one field.
        /// </summary>
        private static OpcodeCollection _opcodes;
        /// <summary>
        /// An opcode defines the format of the rest of the instruction.
        /// Not all instructions have the same number of fields.
        /// Some instructions are a single byte, whereas others can be up to 6 bytes.
        /// </summary>
        public static OpcodeCollection OpcodeCollection
        {
            // There is no setter, so code outside the class cannot replace the table with another
            // instance. Any caller that gets the collection gets the one built below.
            get
            {
                // Returns the field and builds nothing. The cost of creating and adding every row
                // is paid once, when the first static member access triggers the static
                // constructor, and later reads cost only the field load.
                return _opcodes;
            }
        }


        /// <summary>
        /// Runs at most once per application domain, before the first access to a static member of
        /// Opcodes. The runtime makes other threads wait while it runs, so none of them reads the
        /// table half filled through the property. Rows are added strictly in source order, one
        /// statement per row.
        /// </summary>
        static Opcodes()
        {
            // The collection must exist before the first Add. Until this assignment the field is
            // null, so moving any Add above this line would throw a NullReferenceException inside
            // the type initializer.
            _opcodes = new OpcodeCollection();

// One local is reused for every row. Each statement builds a new Opcode, stores it in op and
// passes it to Add. Assigning the next row to op afterwards does not change the argument that an
// earlier Add call already received.
Opcode op;
// The argument layout, traced through this row: name Aaa, description, the mnemonic Aaa again, the
// flag false, the count 1, byte slots 0x37, 0 and 0, then 0xff, two operand types and a register.
// With a count of 1, only the first byte slot holds an opcode byte. The unused slots hold 0, and
// both operand types are None because the instruction works on AL implicitly.
op = new Opcode("Aaa", "Create an unpacked BCD number. (Invalid in 64-bit mode.)", "Aaa", false, 1, 0x37, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// A count of 2 puts the second slot to use. The bytes are 0xd5 and then 10 (0x0a), the fixed
// base-ten byte that the x86 encoding places after D5 in the plain form. So this row spans two
// bytes, with no operand type.
op = new Opcode("Aad", "Adjust two BCD digits in AL and AH. (Invalid in 64-bit mode.)", "Aad", false, 2, 0xd5, 10, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Aad2 takes the base as an explicit Imm8 operand instead of a fixed second byte, so its count is
// 1 and its first operand type is Imm8. It shares 0xd5 with the Aad row above, and the count and
// operand type are what separate the two.
op = new Opcode("Aad2", "Adjust two BCD digits to the immediate byte base. (Invalid in 64-bit mode.)", "Aad2", false, 1, 0xd5, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// Same shape as Aad: 0xd4 followed by 10 as a second counted byte. Aam divides AL by that base and
// puts the quotient in AH and the remainder in AL. For example, AL = 47 gives AH = 4 and AL = 7.
op = new Opcode("Aam", "Create a pair of unpacked BCD values in AH and AL. (Invalid in 64-bit mode.)", "Aam", false, 2, 0xd4, 10, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x3f is the subtraction counterpart of Aaa (0x37). Both are single bytes with implicit operands,
// so both operand types are None and the 0–7 slot holds 0xff.
op = new Opcode("Aas", "Create an unpacked BCD number from the contents of the AL register. (Invalid in 64-bit mode.)", "Aas", false, 1, 0x3f, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Start of the Add group. 0x04 is the short accumulator form: AL is implied by the opcode byte, so
// the row needs no 0–7 value and carries 0xff. Its only operand type is the trailing Imm8. For
// example, AL = 0xF0 plus imm8 0x20 gives AL = 0x10 with carry set.
op = new Opcode("Add", "Add imm8 to AL.", "Add", false, 1, 0x4, 0x0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x05 serves AX, EAX and RAX. These rows differ only in operand type and text, because in x86 the
// operand-size prefix 0x66 or REX.W selects the width. Neither prefix is part of these rows'
// bytes.
op = new Opcode("Add", "Add imm16 to AX.", "Add", false, 1, 0x5, 0x0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
// The EAX and RAX rows carry the same arguments apart from the description. Both are 0x05 with
// Imm32, because the 64-bit form still takes a 4-byte immediate and sign-extends it. For example,
// 0xFFFFFFFF adds -1 to RAX.
op = new Opcode("Add", "Add imm32 to EAX.", "Add", false, 1, 0x5, 0x0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm32 to RAX.", "Add", false, 1, 0x5, 0x0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x80 is the group-1 byte for 8-bit reg/mem with imm8. The operation comes from the 0–7 value,
// here 0 for Add. The same byte appears below with 4 for And, 3 for Sbb, 5 for Sub, 6 for Xor and
// 7 for Cmp, which agrees with the reg field of the ModRM byte in the x86 encoding. On this byte,
// that value is the only argument that separates those operations.
op = new Opcode("Add", "Add imm8 to reg/mem8.", "Add", false, 1, 0x80, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x81 is the same group with a full-size immediate. The 16-bit row lists Imm16, and the 32- and
// 64-bit rows both list Imm32, since x86 never encodes an 8-byte immediate here.
op = new Opcode("Add", "Add imm16 to reg/mem16", "Add", false, 1, 0x81, 0x0, 0, 0x0, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add imm32 to reg/mem32.", "Add", false, 1, 0x81, 0x0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm32 to reg/mem64.", "Add", false, 1, 0x81, 0x0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x83 takes an 8-bit immediate that the processor sign-extends to the operand size. That is why
// these rows list Imm8 even though the target is 16, 32 or 64 bits. For example, an immediate byte
// of 0xFF adds -1, and 0x7F adds 127.
op = new Opcode("Add", "Add sign-extended imm8 to reg/mem16", "Add", false, 1, 0x83, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm8 to reg/mem32.", "Add", false, 1, 0x83, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm8 to reg/mem64.", "Add", false, 1, 0x83, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x00–0x02 are the register/ModRM forms. Both operands come from the ModRM byte, so the first
// operand type is a RegMem kind, the second stays None and the 0–7 slot holds 0xff. The even byte
// 0x00 is the 8-bit form, and the odd byte 0x01 covers 16, 32 and 64 bits.
op = new Opcode("Add", "Add reg8 to reg/mem8.", "Add", false, 1, 0x0, 0x0, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg16 to reg/mem16.", "Add", false, 1, 0x1, 0x0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg32 to reg/mem32.", "Add", false, 1, 0x1, 0x0, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg64 to reg/mem64.", "Add", false, 1, 0x1, 0x0, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0x02 reverses the direction of 0x00: the reg/mem operand is the source and the register is the
// destination. The operand type alone does not show which side is written; the opcode byte does.
op = new Opcode("Add", "Add reg/mem8 to reg8.", "Add", false, 1, 0x2, 0x0, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add imm8 to AL.", "Add", false, 1, 0x4, 0x0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add imm16 to AX.", "Add", false, 1, 0x5, 0x0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add imm32 to EAX.", "Add", false, 1, 0x5, 0x0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm32 to RAX.", "Add", false, 1, 0x5, 0x0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add imm8 to reg/mem8.", "Add", false, 1, 0x80, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add imm16 to reg/mem16", "Add", false, 1, 0x81, 0x0, 0, 0x0, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add imm32 to reg/mem32.", "Add", false, 1, 0x81, 0x0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm32 to reg/mem64.", "Add", false, 1, 0x81, 0x0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm8 to reg/mem16", "Add", false, 1, 0x83, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm8 to reg/mem32.", "Add", false, 1, 0x83, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add sign-extended imm8 to reg/mem64.", "Add", false, 1, 0x83, 0x0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg8 to reg/mem8.", "Add", false, 1, 0x0, 0x0, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg16 to reg/mem16.", "Add", false, 1, 0x1, 0x0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg32 to reg/mem32.", "Add", false, 1, 0x1, 0x0, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg64 to reg/mem64.", "Add", false, 1, 0x1, 0x0, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Add", "Add reg/mem8 to reg8.", "Add", false, 1, 0x2, 0x0, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
// And mirrors Add. 0x24 is AL with Imm8, 0x25 covers the wider accumulators, and the group-1 bytes
// 0x80 and 0x81 carry the value 4. For example, AL = 0x3C AND 0x0F gives 0x0C.
op = new Opcode("And", "AND the contents of AL with an immediate 8-bit value and store", "And", false, 1, 0x24, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of AL with an immediate 8-bit value and store", "And", false, 1, 0x24, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x25 is shared by the AX, EAX and RAX rows. Only the Imm16 versus Imm32 operand type and the
// text differ, so the width has to come from outside these bytes.
op = new Opcode("And", "AND the contents of AX with an immediate 16-bit value and store", "And", false, 1, 0x25, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of AX with an immediate 16-bit value and store", "And", false, 1, 0x25, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of EAX with an immediate 32-bit value and", "And", false, 1, 0x25, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of EAX with an immediate 32-bit value and", "And", false, 1, 0x25, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// The RAX form still lists Imm32. The 4-byte immediate is sign-extended to 64 bits, so 0x80000000
// ANDs as 0xFFFFFFFF80000000.
op = new Opcode("And", "AND the contents of RAX with a sign-extended immediate 32-bit", "And", false, 1, 0x25, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of RAX with a sign-extended immediate 32-bit", "And", false, 1, 0x25, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// Value 4 on 0x80 or 0x81 selects And. The same bytes with 0 were Add, so this value is what
// separates these rows from the Add rows with the same bytes and operand types.
op = new Opcode("And", "AND the contents of reg/mem8 with imm8.", "And", false, 1, 0x80, 0, 0, 0x4, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of reg/mem16 with imm16.", "And", false, 1, 0x81, 0, 0, 0x4, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of reg/mem32 with imm32.", "And", false, 1, 0x81, 0, 0, 0x4, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("And", "AND the contents of reg/mem64 with sign-extended imm32.", "And", false, 1, 0x81, 0, 0, 0x4, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x62 with RegMem16 or RegMem32. The memory operand holds a pair of bounds of that width, so 4
// bytes in the 16-bit form and 8 in the 32-bit form. The operand type records only the index
// width.
op = new Opcode("Bound", "Test whether a 16-bit array index is within the bounds specified by the two 16-bit values in mem16&mem16. (Invalid in 64-bit mode.)", "Bound", false, 1, 0x62, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bound", "Test whether a 32-bit array index is within the bounds specified by the two 32-bit values in mem32&mem32. (Invalid in 64-bit mode.)", "Bound", false, 1, 0x62, 0, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
// The two-byte forms start with the 0x0f escape and set the count to 2. The second slot holds the
// opcode that follows the escape, here 0xbc, and the third slot stays 0. A reader of these rows
// has to check the count before trusting the second slot.
op = new Opcode("Bsf", "Bit scan forward on the contents of reg/mem16.", "Bsf", false, 2, 0x0f, 0xbc, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bsf", "Bit scan forward on the contents of reg/mem32.", "Bsf", false, 2, 0x0f, 0xbc, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bsf", "Bit scan forward on the contents of reg/mem64.", "Bsf", false, 2, 0x0f, 0xbc, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xbd is Bsr, one above Bsf. Bit scan reverse finds the highest set bit, so a source of
// 0x0050 gives 6 where Bsf gives 4.
op = new Opcode("Bsr", "Bit scan reverse on the contents of reg/mem16.", "Bsr", false, 2, 0x0f, 0xbd, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bsr", "Bit scan reverse on the contents of reg/mem32.", "Bsr", false, 2, 0x0f, 0xbd, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bsr", "Bit scan reverse on the contents of reg/mem64.", "Bsr", false, 2, 0x0f, 0xbd, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xc8 is a base value. x86 adds the register number 0–7 to the second byte, so Bswap on the
// other registers uses 0xc9 through 0xcf. The operand type Reg32 or Reg64 marks this
// register-in-opcode form. For example, 0x12345678 becomes 0x78563412.
op = new Opcode("Bswap", "Reverse the byte order of reg32.", "Bswap", false, 2, 0x0f, 0xc8, 0, 0xff, OperandType.Reg32, OperandType.None, Register.None); _opcodes.Add(op);
// Its fourth argument is true, as it is on the four Cmpxchg8b rows and the 64-bit Mov immediate
// row. Every other row passes false.
op = new Opcode("Bswap", "Reverse the byte order of reg64.", "Bswap", true, 2, 0x0f, 0xc8, 0, 0xff, OperandType.Reg64, OperandType.None, Register.None); _opcodes.Add(op);
// Bt has two families. 0x0f 0xa3 takes the bit index from a register (the RegMem rows), and 0x0f
// 0xba with value 4 takes it from an Imm8. For example, testing bit 3 of 0x08 sets CF to 1.
op = new Opcode("Bt", "Copy the value of the selected bit to the carry flag.", "Bt", false, 2, 0x0f, 0xa3, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bt", "Copy the value of the selected bit to the carry flag.", "Bt", false, 2, 0x0f, 0xa3, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bt", "Copy the value of the selected bit to the carry flag.", "Bt", false, 2, 0x0f, 0xa3, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// These three rows carry the same arguments and text for the 16-, 32- and 64-bit immediate forms.
// Nothing in them records the operand width. 0x0f 0xba is shared with Bts (5), Btr (6) and Btc
// (7).
op = new Opcode("Bt", "Copy the value of the selected bit to the carry flag.", "Bt", false, 2, 0x0f, 0xba, 0, 4, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bt", "Copy the value of the selected bit to the carry flag.", "Bt", false, 2, 0x0f, 0xba, 0, 4, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bt", "Copy the value of the selected bit to the carry flag.", "Bt", false, 2, 0x0f, 0xba, 0, 4, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xbb is the register-index form of Btc. Further down, value 7 on 0x0f 0xba gives its
// immediate form. For example, complementing bit 0 of 0x05 leaves 0x04 and sets CF to 1.
op = new Opcode("Btc", "Copy the value of the selected bit to the carry flag, then complement the selected bit.", "Btc", false, 2, 0x0f, 0xbb, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btc", "Copy the value of the selected bit to the carry flag, then complement the selected bit.", "Btc", false, 2, 0x0f, 0xbb, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btc", "Copy the value of the selected bit to the carry flag, then complement the selected bit.", "Btc", false, 2, 0x0f, 0xbb, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// Value 7 on 0x0f 0xba selects Btc. With the same two bytes, this value is the only argument that
// separates Btc from Bt, Bts and Btr.
op = new Opcode("Btc", "Copy the value of the selected bit to the carry flag, then complement the selected bit.", "Btc", false, 2, 0x0f, 0xba, 0, 7, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btc", "Copy the value of the selected bit to the carry flag, then complement the selected bit.", "Btc", false, 2, 0x0f, 0xba, 0, 7, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btc", "Copy the value of the selected bit to the carry flag, then complement the selected bit.", "Btc", false, 2, 0x0f, 0xba, 0, 7, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xb3 is the register-index form of Btr, and value 6 on 0x0f 0xba is the immediate form.
// Clearing bit 2 of 0x07 leaves 0x03 and sets CF to 1.
op = new Opcode("Btr", "Copy the value of the selected bit to the carry flag, then clear the selected bit.", "Btr", false, 2, 0x0f, 0xb3, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btr", "Copy the value of the selected bit to the carry flag, then clear the selected bit.", "Btr", false, 2, 0x0f, 0xb3, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btr", "Copy the value of the selected bit to the carry flag, then clear the selected bit.", "Btr", false, 2, 0x0f, 0xb3, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btr", "Copy the value of the selected bit to the carry flag, then clear the selected bit.", "Btr", false, 2, 0x0f, 0xba, 0, 6, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btr", "Copy the value of the selected bit to the carry flag, then clear the selected bit.", "Btr", false, 2, 0x0f, 0xba, 0, 6, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Btr", "Copy the value of the selected bit to the carry flag, then clear the selected bit.", "Btr", false, 2, 0x0f, 0xba, 0, 6, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xab is the register-index form of Bts, and value 5 on 0x0f 0xba is the immediate form.
// Setting bit 4 of 0x00 gives 0x10 and CF = 0.
op = new Opcode("Bts", "Copy the value of the selected bit to the carry flag, then set the selected bit.", "Bts", false, 2, 0x0f, 0xab, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bts", "Copy the value of the selected bit to the carry flag, then set the selected bit.", "Bts", false, 2, 0x0f, 0xab, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bts", "Copy the value of the selected bit to the carry flag, then set the selected bit.", "Bts", false, 2, 0x0f, 0xab, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bts", "Copy the value of the selected bit to the carry flag, then set the selected bit.", "Bts", false, 2, 0x0f, 0xba, 0, 5, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bts", "Copy the value of the selected bit to the carry flag, then set the selected bit.", "Bts", false, 2, 0x0f, 0xba, 0, 5, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Bts", "Copy the value of the selected bit to the carry flag, then set the selected bit.", "Bts", false, 2, 0x0f, 0xba, 0, 5, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0xe8 is a relative near call. The displacement width follows the operand size, so the 16- and
// 32-bit rows differ only in Imm16 versus Imm32. The target is the address of the next instruction
// plus the signed displacement.
op = new Opcode("Call", "Near call with the target specified by a 16-bit relative displacement.", "Call", false, 1, 0xe8, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Call", "Near call with the target specified by a 32-bit relative displacement.", "Call", false, 1, 0xe8, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// 0xff with value 2 is the indirect near call through a ModRM operand. Its operand types are None
// even though the target comes from reg/mem, so this row records no operand width. Jmp uses the
// same byte with value 4, and Inc and Dec use 0 and 1.
op = new Opcode("Call", "Near call with the target specified by reg/mem16.", "Call", false, 1, 0xff, 0, 0, 2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x9a carries the far pointer inside the instruction: an offset followed by a 16-bit selector.
// That is 2 + 2 = 4 bytes with a 16-bit offset and 4 + 2 = 6 bytes with a 32-bit one, which lines
// up with Rel32 and Rel48 (32 and 48 bits).
op = new Opcode("Call", "Far call direct, with the target specified by a far pointer contained in the instruction. (Invalid in 64-bit mode.)", "Call", false, 1, 0x9a, 0, 0, 0xff, OperandType.Rel32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Call", "Far call direct, with the target specified by a far pointer contained in the instruction. (Invalid in 64-bit mode.)", "Call", false, 1, 0x9a, 0, 0, 0xff, OperandType.Rel48, OperandType.None, Register.None); _opcodes.Add(op);
// 0xff with value 3 is the indirect far call. The pointer is read from memory, so both operand
// types are None. These three rows match in every argument, including the text.
op = new Opcode("Call", "Far call indirect, with the target specified by a far pointer in memory.", "Call", false, 1, 0xff, 0, 0, 3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Call", "Far call indirect, with the target specified by a far pointer in memory.", "Call", false, 1, 0xff, 0, 0, 3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Call", "Far call indirect, with the target specified by a far pointer in memory.", "Call", false, 1, 0xff, 0, 0, 3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x98 covers all three sign extensions. Only the operand-size prefix or REX.W picks AL→AX, AX→EAX
// or EAX→RAX, so a single row holds all three in its description. For example, AL = 0x80 becomes
// AX = 0xFF80.
op = new Opcode("Cbw", "Sign-extend AL into AX. Sign-extend AX into EAX. Sign-extend EAX into RAX.", "Cbw", false, 1, 0x98, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x99 extends into the register pair rather than in place. AX = 0x8000 fills DX with 0xFFFF, and
// AX = 0x7FFF fills it with 0.
op = new Opcode("Cwd", "Sign-extend AX into DX:AX. Sign-extend EAX into EDX:EAX. Sign-extend RAX into RDX:RAX.", "Cwd", false, 1, 0x99, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// The flag instructions are one byte each with no operands: count 1, 0xff in the 0–7 slot and None
// for both operand types. Clc is 0xf8, and Stc further down is 0xf9.
op = new Opcode("Clc", "Clear the carry flag (CF) to zero.", "Clc", false, 1, 0xf8, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xfc clears DF, so the string instructions below (Cmps, Lods, Movs, Scas, Stos, Ins, Outs) step
// rSI and rDI upward. After Std (0xfd) they step downward.
op = new Opcode("Cld", "Clear the direction flag (DF) to zero.", "Cld", false, 1, 0xfc, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xf5 flips CF, so CF = 1 becomes 0 and CF = 0 becomes 1. The two Cmc rows carry the same
// arguments.
op = new Opcode("Cmc", "Complement the carry flag (CF).", "Cmc", false, 1, 0xf5, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmc", "Complement the carry flag (CF).", "Cmc", false, 1, 0xf5, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Cmovcc is 0x0f followed by 0x40 plus the condition code: O is 0, NO is 1, B/C/NAE are 2 and NB
// is 3. The source is a RegMem operand, and the destination register comes from the ModRM reg
// field. These rows write 255, which is the same value as 0xff elsewhere.
op = new Opcode("Cmovo", "Move if overflow (OF = 1).", "Cmovo", false, 2, 0xf, 0x40, 0, 255, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmovno", "Move if not overflow (OF = 0).", "Cmovno", false, 2, 0xf, 0x41, 0, 255, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
// Cmovb, Cmovc and Cmovnae share 0x0f 0x42 because all three test CF = 1. Only the name and text
// differ, so looking up by bytes alone finds three rows here.
op = new Opcode("Cmovb", "Move if below (CF = 1).", "Cmovb", false, 2, 0xf, 0x42, 0, 255, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmovc", "Move if carry (CF = 1).", "Cmovc", false, 2, 0xf, 0x42, 0, 255, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmovnae", "Move if not above or equal (CF = 1).", "Cmovnae", false, 2, 0xf, 0x42, 0, 255, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmovnb", "Move if not below (CF = 0).", "Cmovnb", false, 2, 0xf, 0x43, 0, 255, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
// 0x3c and 0x3d are the accumulator forms of Cmp. Cmp subtracts without storing, so AL = 5
// compared with 5 sets ZF and leaves AL at 5.
op = new Opcode("Cmp", "Compare an 8-bit immediate value with the contents of the AL register.", "Cmp", false, 1, 0x3c, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmp", "Compare a 16-bit immediate value with the contents of the AX register.", "Cmp", false, 1, 0x3d, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmp", "Compare a 32-bit immediate value with the contents of the EAX register.", "Cmp", false, 1, 0x3d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmp", "Compare a 32-bit immediate value with the contents of the RAX register.", "Cmp", false, 1, 0x3d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// On 0x80, 0x81 and 0x83, value 7 selects Cmp. The same bytes hold Add (0), And (4), Sbb (3), Sub
// (5) and Xor (6).
op = new Opcode("Cmp", "Compare an 8-bit immediate value with the contents of an 8-bit register or memory operand.", "Cmp", false, 1, 0x80, 0, 0, 0x7, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmp", "Compare a 16-bit immediate value with the contents of a 16-bit register or memory operand.", "Cmp", false, 1, 0x81, 0, 0, 0x7, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmp", "Compare a 32-bit immediate value with the contents of a 32-bit register or memory operand.", "Cmp", false, 1, 0x81, 0, 0, 0x7, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmp", "Compare a 32-bit signed immediate value with the contents of a 64-bit register or memory operand.", "Cmp", false, 1, 0x81, 0, 0, 0x7, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// The 0x83 rows list Imm8, which the processor sign-extends. An immediate byte of 0x80 is
// therefore compared as -128, not 128.
op = new Opcode("Cmp", "Compare an 8-bit signed immediate value with the contents of a 16-bit register or memory operand.", "Cmp", false, 1, 0x83, 0, 0, 0x7, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmp", "Compare an 8-bit signed immediate value with the contents of a 32-bit register or memory operand.", "Cmp", false, 1, 0x83, 0, 0, 0x7, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0xa6 is the byte form of Cmps, and 0xa7 serves word, doubleword and quadword. The operands are
// implicit (DS:rSI and ES:rDI), so both operand types are None. After the compare, each pointer
// moves by the element size, for example 4 for doublewords.
op = new Opcode("Cmps", "Compare the byte at DS:rSI with the byte at ES:rDI and then increment or decrement rSI and rDI.", "Cmps", false, 1, 0xa6, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmps", "Compare the word at DS:rSI with the word at ES:rDI and then increment or decrement rSI and rDI.", "Cmps", false, 1, 0xa7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmps", "Compare the doubleword at DS:rSI with the doubleword at ES:rDI and then increment or decrement rSI and rDI.", "Cmps", false, 1, 0xa7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmps", "Compare the quadword at DS:rSI with the quadword at ES:rDI and then increment or decrement rSI and rDI.", "Cmps", false, 1, 0xa7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Cmpsb, Cmpsw, Cmpsd and Cmpsq are the explicit-width names for the bytes Cmps uses: 0xa6 for b
// and 0xa7 for the others. Only the name ties each row to its width.
op = new Opcode("Cmpsb", "Compare the byte at DS:rSI with the byte at ES:rDI and then increment or decrement rSI and rDI.", "Cmpsb", false, 1, 0xa6, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpsw", "Compare the word at DS:rSI with the word at ES:rDI and then increment or decrement rSI and rDI.", "Cmpsw", false, 1, 0xa7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpsd", "Compare the doubleword at DS:rSI with the doubleword at ES:rDI and then increment or decrement rSI and rDI.", "Cmpsd", false, 1, 0xa7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpsq", "Compare the quadword at DS:rSI with the quadword at ES:rDI and then increment or decrement rSI and rDI.", "Cmpsq", false, 1, 0xa7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Cmpxchg uses 0x0f 0xb0 for bytes and 0x0f 0xb1 for wider operands. The accumulator operand is
// implicit, so only the RegMem operand appears. For example, AL = 3 and a destination of 3 get the
// source written there and ZF set.
op = new Opcode("Cmpxchg", "Compare AL register with an 8-bit register or memory location. If equal, copy the second operand to the first operand. Otherwise, copy the first operand to AL.", "Cmpxchg", false, 2, 0xf, 0xb0, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg", "Compare AX register with a 16-bit register or memory location. If equal, copy the second operand to the first operand. Otherwise, copy the first operand to AX.", "Cmpxchg", false, 2, 0xf, 0xb1, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg", "Compare EAX register with a 32-bit register or memory location. If equal, copy the second operand to the first operand. Otherwise, copy the first operand to EAX.", "Cmpxchg", false, 2, 0xf, 0xb1, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg", "Compare RAX register with a 64-bit register or memory location. If equal, copy the second operand to the first operand. Otherwise, copy the first operand to RAX.", "Cmpxchg", false, 2, 0xf, 0xb1, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xc7 with value 1, and a Mem64 operand of 8 bytes, the size of EDX:EAX (2 × 32 bits). These
// four rows carry the flag true and match in every argument.
op = new Opcode("Cmpxchg8b", "Compare EDX:EAX register to 64-bit memory location. If equal,", "Cmpxchg8b", true, 2, 0xf, 0xc7, 0, 1, OperandType.Mem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg8b", "Compare EDX:EAX register to 64-bit memory location. If equal,", "Cmpxchg8b", true, 2, 0xf, 0xc7, 0, 1, OperandType.Mem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg8b", "Compare EDX:EAX register to 64-bit memory location. If equal,", "Cmpxchg8b", true, 2, 0xf, 0xc7, 0, 1, OperandType.Mem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg8b", "Compare EDX:EAX register to 64-bit memory location. If equal,", "Cmpxchg8b", true, 2, 0xf, 0xc7, 0, 1, OperandType.Mem64, OperandType.None, Register.None); _opcodes.Add(op);
// Same bytes and the same value 1 as Cmpxchg8b. Mem128 is 16 bytes, the size of RDX:RAX. The bytes
// and value do not separate it from Cmpxchg8b; the operand type, the flag and the name do.
op = new Opcode("Cmpxchg16b", "Compare RDX:RAX register to 128-bit memory location. If equal,", "Cmpxchg16b", false, 2, 0xf, 0xc7, 0, 1, OperandType.Mem128, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg16b", "Compare RDX:RAX register to 128-bit memory location. If equal,", "Cmpxchg16b", false, 2, 0xf, 0xc7, 0, 1, OperandType.Mem128, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg16b", "Compare RDX:RAX register to 128-bit memory location. If equal,", "Cmpxchg16b", false, 2, 0xf, 0xc7, 0, 1, OperandType.Mem128, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cmpxchg16b", "Compare RDX:RAX register to 128-bit memory location. If equal,", "Cmpxchg16b", false, 2, 0xf, 0xc7, 0, 1, OperandType.Mem128, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xa2 takes no explicit operands. Both input (EAX) and outputs (EAX, EBX, ECX, EDX) are
// fixed registers, so both operand types are None.
op = new Opcode("Cpuid", "Returns information about the processor and its capabilities.  EAX specifies the function number, and the data is returned in EAX, EBX, ECX, EDX.", "Cpuid", false, 2, 0xf, 0xa2, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Cpuid", "Returns information about the processor and its capabilities.  EAX specifies the function number, and the data is returned in EAX, EBX, ECX, EDX.", "Cpuid", false, 2, 0xf, 0xa2, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x27 adjusts AL after an addition and 0x2f after a subtraction. For example, 0x09 + 0x08 = 0x11
// with AF set becomes 0x17 after Daa.
op = new Opcode("Daa", "Decimal adjust AL. (Invalid in 64-bit mode.)", "Daa", false, 1, 0x27, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Daa", "Decimal adjust AL. (Invalid in 64-bit mode.)", "Daa", false, 1, 0x27, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Das", "Decimal adjusts AL after subtraction. (Invalid in 64-bit mode.)", "Das", false, 1, 0x2f, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xfe and 0xff with value 1 are the ModRM forms of Dec. 0xfe is the 8-bit form, and 0xff covers
// 16, 32 and 64 bits depending on operand size. Decrementing 0x00 gives 0xFF in 8 bits.
op = new Opcode("Dec", "Decrement the contents of an 8-bit register or memory location by 1.", "Dec", false, 1, 0xfe, 0, 0, 0x1, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Dec", "Decrement the contents of a 16-bit register or memory location by 1.", "Dec", false, 1, 0xff, 0, 0, 0x1, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Dec", "Decrement the contents of a 32-bit register or memory location by 1.", "Dec", false, 1, 0xff, 0, 0, 0x1, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Dec", "Decrement the contents of a 64-bit register or memory location by 1.", "Dec", false, 1, 0xff, 0, 0, 0x1, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x48 is the base of the register-in-opcode form. x86 adds the register number, so Dec on
// registers 0–7 spans 0x48–0x4f. Those bytes lie in the 0x40–0x4f range that 64-bit mode uses for
// REX prefixes.
op = new Opcode("Dec", "Decrement the contents of a 16-bit register by 1.", "Dec", false, 1, 0x48, 0, 0, 0xff, OperandType.Reg16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Dec", "Decrement the contents of a 32-bit register by 1.", "Dec", false, 1, 0x48, 0, 0, 0xff, OperandType.Reg32, OperandType.None, Register.None); _opcodes.Add(op);
// In the 0xf6/0xf7 group, the byte picks the width class (0xf6 for 8-bit) and the value picks the
// operation: 6 is Div, 7 Idiv, 5 Imul, 4 Mul, 3 Neg, 2 Not and 0 Test. For example, AX = 100
// divided by 7 gives AL = 14 and AH = 2.
op = new Opcode("Div", "Perform unsigned division of AX by the contents of an 8-bit register or memory location and store the quotient in AL and the remainder in AH.", "Div", false, 1, 0xf6, 0, 0, 0x6, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// The 0xf7 form divides the double-width register pair. DX:AX = 0x0001:0x0000 (65536) divided by 2
// gives AX = 32768 and DX = 0.
op = new Opcode("Div", "Perform unsigned division of DX:AX by the contents of a 16-bit register or memory operand store the quotient in AX and the remainder in DX.", "Div", false, 1, 0xf7, 0, 0, 0x6, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// In x86, Enter (0xc8) is followed by a 16-bit frame size and an 8-bit nesting level. Of these
// three rows, the last lists both as operand types (Imm16, then Imm8). Besides the Shld and Shrd
// immediate rows, it is the row that fills the second operand type.
op = new Opcode("Enter", "Create a procedure stack frame.", "Enter", false, 2, 0xc8, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Enter", "Create a nested stack frame for a procedure.", "Enter", false, 2, 0xc8, 1, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Enter", "Create a nested stack frame for a procedure.", "Enter", false, 1, 0xc8, 0, 0, 0xff, OperandType.Imm16, OperandType.Imm8, Register.None); _opcodes.Add(op);
// Value 7 selects Idiv on 0xf6 and 0xf7. Signed division truncates toward zero, so AX = -7 divided
// by 2 gives AL = -3 and AH = -1.
op = new Opcode("Idiv", "Perform signed division of AX by the contents of an 8-bit register or memory location and store the quotient in AL and the remainder in AH.", "Idiv", false, 1, 0xf6, 0, 0, 0x7, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Idiv", "Perform signed division of DX:AX by the contents of a 16-bit register or memory location and store the quotient in AX and the remainder in DX.", "Idiv", false, 1, 0xf7, 0, 0, 0x7, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Value 5 selects one-operand Imul. The product is twice the operand width: 8 × 8 bits goes to the
// 16-bit AX, so AL = -2 times 3 gives AX = 0xFFFA.
op = new Opcode("Imul", "Multiply the contents of AL by the contents of an 8-bit memory or register operand and put the signed result in AX.", "Imul", false, 1, 0xf6, 0, 0, 0x5, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Imul", "Multiply the contents of AX by the contents of a 16-bit memory or register operand and put the signed result in DX:AX.", "Imul", false, 1, 0xf7, 0, 0, 0x5, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Imul", "Multiply the contents of EAX by the contents of a 32-bit memory or register operand and put the signed result in EDX:EAX.", "Imul", false, 1, 0xf7, 0, 0, 0x5, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Imul", "Multiply the contents of RAX by the contents of a 64-bit memory or register operand and put the signed result in RDX:RAX.", "Imul", false, 1, 0xf7, 0, 0, 0x5, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// The two-operand Imul uses 0x0f 0xaf and names the source as RegMem16. The destination register
// comes from the ModRM reg field, so no 0–7 value is used. The product is truncated to the
// destination width.
op = new Opcode("Imul", "Multiply the contents of a 16-bit destination register by the contents of a 16-bit register or memory operand and put the signed result in the 16-bit destination register.", "Imul", false, 2, 0xf, 0xaf, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
// 0xe4 and 0xe5 take the port number as an Imm8, so they reach ports 0–255. 0xec and 0xed take the
// port from DX (0–65535), so those rows have no operand type. The even bytes move a byte, and the
// odd bytes move a word or doubleword depending on operand size.
op = new Opcode("In", "Input a byte from the port at the address specified by imm8 and put it into the AL register.", "In", false, 1, 0xe4, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("In", "Input a word from the port at the address specified by imm8 and put it into the AX register.", "In", false, 1, 0xe5, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("In", "Input a doubleword from the port at the address specified by imm8 and put it into the EAX register.", "In", false, 1, 0xe5, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("In", "Input a byte from the port at the address specified by the DX register and put it into the AL register.", "In", false, 1, 0xec, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("In", "Input a word from the port at the address specified by the DX register and put it into the AX register.", "In", false, 1, 0xed, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("In", "Input a doubleword from the port at the address specified by the DX register and put it into the EAX register.", "In", false, 1, 0xed, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Value 0 on 0xfe and 0xff selects Inc, and value 1 on the same bytes was Dec. Incrementing 0xFF
// in 8 bits gives 0x00 and leaves CF unchanged.
op = new Opcode("Inc", "Increment the contents of an 8-bit register or memory location by 1.", "Inc", false, 1, 0xfe, 0, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Inc", "Increment the contents of a 16-bit register or memory location by 1.", "Inc", false, 1, 0xff, 0, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Inc", "Increment the contents of a 32-bit register or memory location by 1.", "Inc", false, 1, 0xff, 0, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Inc", "Increment the contents of a 64-bit register or memory location by 1.", "Inc", false, 1, 0xff, 0, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x40 is the base of the register-in-opcode form, and adding registers 0–7 gives 0x40–0x47. As
// the description says, 64-bit mode reads these bytes as REX prefixes, so they cannot mean Inc
// there.
op = new Opcode("Inc", "Increment the contents of a 16-bit register by 1. (These opcodes are used as REX prefixes in 64-bit mode.)", "Inc", false, 1, 0x40, 0, 0, 0xff, OperandType.Reg16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Inc", "Increment the contents of a 32-bit register by 1. (These opcodes are used as REX prefixes in 64-bit mode.)", "Inc", false, 1, 0x40, 0, 0, 0xff, OperandType.Reg32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x6c is the byte form of Ins, and 0x6d covers word or doubleword. The port (DX) and destination
// (ES:rDI) are implicit. Insb, Insw and Insd are width-named rows for the same two bytes.
op = new Opcode("Ins", "Input a byte from the port specified by DX, put it into the memory location specified in ES:rDI, and then increment or decrement rDI.", "Ins", false, 1, 0x6c, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Ins", "Input a word from the port specified by DX register, put it into the memory location specified in ES:rDI, and then increment or decrement rDI.", "Ins", false, 1, 0x6d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Ins", "Input a doubleword from the port specified by DX, put it into the memory location specified in ES:rDI, and then increment or decrement rDI.", "Ins", false, 1, 0x6d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Insb", "Input a byte from the port specified by DX, put it into the memory location specified in ES:rDI, and then increment or decrement rDI.", "Insb", false, 1, 0x6c, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Insw", "Input a word from the port specified by DX, put it into the memory location specified in ES:rDI, and then increment or decrement rDI.", "Insw", false, 1, 0x6d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Insd", "Input a doubleword from the port specified by DX, put it into the memory location specified in ES:rDI, and then increment or decrement rDI.", "Insd", false, 1, 0x6d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xcd is followed by the vector as an Imm8, so vectors 0–255 are reachable. The two rows match in
// every argument.
op = new Opcode("Int", "Call interrupt service routine specified by interrupt vector imm8.", "Int", false, 1, 0xcd, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Int", "Call interrupt service routine specified by interrupt vector imm8.", "Int", false, 1, 0xcd, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0xce takes no operand. It raises the overflow exception only when OF = 1 and otherwise does
// nothing.
op = new Opcode("Into", "Call overflow exception if the overflow flag is set.", "Into", false, 1, 0xce, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xe3 with Rel8 for all three names. Which count register is tested depends on the address size,
// not the bytes, so these rows differ only in name and text. Rel8 reaches -128 to +127 bytes from
// the end of the instruction.
op = new Opcode("Jcxz", "Jump short if the 16-bit count register (CX) is zero.", "Jcxz", false, 1, 0xe3, 0, 0, 0xff, OperandType.Rel8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Jecxz", "Jump short if the 32-bit count register (ECX) is zero.", "Jecxz", false, 1, 0xe3, 0, 0, 0xff, OperandType.Rel8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Jrcxz", "Jump short if the 64-bit count register (RCX) is zero.", "Jrcxz", false, 1, 0xe3, 0, 0, 0xff, OperandType.Rel8, OperandType.None, Register.None); _opcodes.Add(op);
// 0xeb is the short jump with an 8-bit displacement. For example, a displacement of 0xFE jumps
// back 2 bytes to its own start, which loops forever.
op = new Opcode("Jmp", "Short jump with the target specified by an 8-bit signed displacement.", "Jmp", false, 1, 0xeb, 0, 0, 0xff, OperandType.Rel8, OperandType.None, Register.None); _opcodes.Add(op);
// 0xe9 is the near jump. Its displacement width follows the operand size, so these two rows differ
// only in Rel16 versus Rel32.
op = new Opcode("Jmp", "Near jump with the target specified by a 16-bit signed displacement.", "Jmp", false, 1, 0xe9, 0, 0, 0xff, OperandType.Rel16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Jmp", "Near jump with the target specified by a 32-bit signed displacement.", "Jmp", false, 1, 0xe9, 0, 0, 0xff, OperandType.Rel32, OperandType.None, Register.None); _opcodes.Add(op);
// 0xff with value 4 is the indirect near jump through reg/mem, and the three rows differ only in
// text. The same byte with 2 was the indirect call.
op = new Opcode("Jmp", "Near jump with the target specified reg/mem16.", "Jmp", false, 1, 0xff, 0, 0, 4, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Jmp", "Near jump with the target specified reg/mem32. (No prefix for encoding in 64-bit mode.)", "Jmp", false, 1, 0xff, 0, 0, 4, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Jmp", "Near jump with the target specified reg/mem64.", "Jmp", false, 1, 0xff, 0, 0, 4, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xea is the direct far jump. As with the 0x9a far call, the pointer is a 2-byte selector plus a
// 2- or 4-byte offset: 4 or 6 bytes, matching Rel32 or Rel48.
op = new Opcode("Jmp", "Far jump direct, with the target specified by a far pointer contained in the instruction. (Invalid in 64-bit mode.)", "Jmp", false, 1, 0xea, 0, 0, 0xff, OperandType.Rel32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Jmp", "Far jump direct, with the target specified by a far pointer contained in the instruction. (Invalid in 64-bit mode.)", "Jmp", false, 1, 0xea, 0, 0, 0xff, OperandType.Rel48, OperandType.None, Register.None); _opcodes.Add(op);
// 0x9f copies SF, ZF, AF, PF and CF into AH, an implicit register. The matching store back, Sahf,
// is 0x9e.
op = new Opcode("Lahf", "Load the SF, ZF, AF, PF, and CF flags into the AH register.", "Lahf", false, 1, 0x9f, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Lds (0xc5) and Les (0xc4) are one-byte opcodes. Lfs, Lgs and Lss use the 0x0f escape with 0xb4,
// 0xb5 and 0xb2. With a 16-bit offset, the far pointer read from memory is 4 bytes.
op = new Opcode("Lds", "Load DS:reg16 with a far pointer from memory.", "Lds", false, 1, 0xc5, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lds", "Load DS:reg16 with a far pointer from memory.", "Lds", false, 1, 0xc5, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lds", "Load DS:reg32 with a far pointer from memory.", "Lds", false, 1, 0xc5, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lds", "Load DS:reg32 with a far pointer from memory.", "Lds", false, 1, 0xc5, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Les", "Load ES:reg16 with a far pointer from memory.", "Les", false, 1, 0xc4, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Les", "Load ES:reg16 with a far pointer from memory.", "Les", false, 1, 0xc4, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Les", "Load ES:reg32 with a far pointer from memory.", "Les", false, 1, 0xc4, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Les", "Load ES:reg32 with a far pointer from memory.", "Les", false, 1, 0xc4, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
// The 0x0f-escaped segment loads set the count to 2, so the second slot carries 0xb4, 0xb5 or
// 0xb2. Their third slot stays 0.
op = new Opcode("Lfs", "Load FS:reg16 with a far pointer from memory.", "Lfs", false, 2, 0xf, 0xb4, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lfs", "Load FS:reg32 with a far pointer from memory.", "Lfs", false, 2, 0xf, 0xb4, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lgs", "Load GS:reg16 with a far pointer from memory.", "Lgs", false, 2, 0xf, 0xb5, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lgs", "Load GS:reg32 with a far pointer from memory.", "Lgs", false, 2, 0xf, 0xb5, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lss", "Load SS:reg16 with a far pointer from memory.", "Lss", false, 2, 0xf, 0xb2, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lss", "Load SS:reg32 with a far pointer from memory.", "Lss", false, 2, 0xf, 0xb2, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
// 0x8d stores an address, not memory contents. The ModRM memory form is recorded as RegMem of the
// destination width. For example, [rBX + 8] with rBX = 0x1000 gives 0x1008.
op = new Opcode("Lea", "Store effective address in a 16-bit register.", "Lea", false, 1, 0x8d, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lea", "Store effective address in a 32-bit register.", "Lea", false, 1, 0x8d, 0, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lea", "Store effective address in a 64-bit register.", "Lea", false, 1, 0x8d, 0, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0xc9 serves every width. The operand size decides whether SP/BP, ESP/EBP or RSP/RBP are used, so
// the three rows differ only in text.
op = new Opcode("Leave", "Set the stack pointer register SP to the value in the BP register and pop BP.", "Leave", false, 1, 0xc9, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Leave", "Set the stack pointer register ESP to the value in the EBP register and pop EBP. (No prefix for encoding this in 64-bit mode.)", "Leave", false, 1, 0xc9, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Leave", "Set the stack pointer register RSP to the value in the RBP register and pop RBP.", "Leave", false, 1, 0xc9, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// One of the rows with a count of 3: 0x0f 0xae 0xe8, so every byte slot is used. Mfence (0xf0) and
// Sfence (0xf8) share the first two bytes and differ only in the third.
op = new Opcode("Lfence", "Force strong ordering of (serialize) load operations.", "Lfence", false, 3, 0xf, 0xae, 0xe8, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xac is the byte form of Lods, and 0xad covers word, doubleword and quadword. The operands are
// implicit, and rSI moves by the element size according to DF.
op = new Opcode("Lods", "Load byte at DS:rSI into AL and then increment or decrement rSI.", "Lods", false, 1, 0xac, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lods", "Load word at DS:rSI into AX and then increment or decrement", "Lods", false, 1, 0xad, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lods", "Load word at DS:rSI into AX and then increment or decrement", "Lods", false, 1, 0xad, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lods", "Load doubleword at DS:rSI into EAX and then increment or", "Lods", false, 1, 0xad, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Lods", "Load doubleword at DS:rSI into EAX and then increment or", "Lods", false, 1, 0xad, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Loop is 0xe2, Loope 0xe1 and Loopne 0xe0, all with Rel8. rCX is decremented before the test, so
// a loop entered with rCX = 1 falls through after one pass, once rCX reaches 0.
op = new Opcode("Loop", "Decrement rCX, then jump short if rCX is not 0.", "Loop", false, 1, 0xe2, 0, 0, 0xff, OperandType.Rel8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Loope", "Decrement rCX, then jump short if rCX is not 0 and ZF is 1.", "Loope", false, 1, 0xe1, 0, 0, 0xff, OperandType.Rel8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Loopne", "Decrement rCX, then Jump short if rCX is not 0 and ZF is 0.", "Loopne", false, 1, 0xe0, 0, 0, 0xff, OperandType.Rel8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xae 0xf0 orders both loads and stores. It shares its first two bytes with Lfence and
// Sfence.
op = new Opcode("Mfence", "Force strong ordering of (serialized) load and store operations.", "Mfence", false, 3, 0xf, 0xae, 0xf0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xb8 is the register-in-opcode base (0xb8–0xbf), here with Reg64 and the flag true. In x86 an
// 8-byte immediate follows the byte.
op = new Opcode("Mov", "Move an 64-bit immediate value into a 64-bit register.", "Mov", true, 1, 0xb8, 0, 0, 0xff, OperandType.Reg64, OperandType.None, Register.None); _opcodes.Add(op);
// 0xc6 and 0xc7 with value 0 move an immediate to reg/mem. The 64-bit form still takes Imm32 and
// sign-extends it, so 0xFFFFFFFF stores -1 across all 64 bits.
op = new Opcode("Mov", "Move an 8-bit immediate value to an 8-bit register or memory operand.", "Mov", false, 1, 0xc6, 0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Mov", "Move a 16-bit immediate value to a 16-bit register or memory operand.", "Mov", false, 1, 0xc7, 0, 0, 0x0, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Mov", "Move a 32-bit immediate value to a 32-bit register or memory operand.", "Mov", false, 1, 0xc7, 0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Mov", "Move a 32-bit signed immediate value to a 64-bit register or memory operand.", "Mov", false, 1, 0xc7, 0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// These rows put the 0x66 prefix into the first byte slot with count 3 (0x66 0x0f 0x6e or 0x7e).
// That is what sets the XMM forms apart from the MMX forms below, which use count 2 and 0x0f 0x6e
// or 0x7e.
op = new Opcode("Movd", "Move 32-bit value from a general-purpose register or 32-bit memory location to an XMM register.", "Movd", false, 3, 0x66, 0xf, 0x6e, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movd", "Move 64-bit value from a general-purpose register or 64-bit memory location to an XMM register.", "Movd", false, 3, 0x66, 0xf, 0x6e, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0x6e moves into the vector register, and 0x7e moves out of it. The operand type names the
// general-purpose or memory side and its width.
op = new Opcode("Movd", "Move 32-bit value from an XMM register to a 32-bit general-purpose register or memory location.", "Movd", false, 3, 0x66, 0xf, 0x7e, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movd", "Move 64-bit value from an XMM register to a 64-bit general-purpose register or memory location.", "Movd", false, 3, 0x66, 0xf, 0x7e, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// The MMX forms drop the 0x66 and use count 2. Their first slot is the 0x0f escape, not a prefix.
op = new Opcode("Movd", "Move 32-bit value from a general-purpose register or 32-bit memory location to an MMX register.", "Movd", false, 2, 0xf, 0x6e, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movd", "Move 64-bit value from a general-purpose register or 64-bit memory location to an MMX register.", "Movd", false, 2, 0xf, 0x6e, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movd", "Move 32-bit value from an MMX register to a 32-bit general-purpose register or memory location.", "Movd", false, 2, 0xf, 0x7e, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movd", "Move 64-bit value from an MMX register to a 64-bit general-", "Movd", false, 2, 0xf, 0x7e, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// Movmskpd is 0x66 0x0f 0x50 (count 3), and Movmskps drops the 0x66 and uses 0x0f 0x50 with count
// 2. The mask holds 2 bits for pd (two 64-bit lanes in 128) and 4 bits for ps (four 32-bit lanes).
op = new Opcode("Movmskpd", "Move sign bits 127 and 63 in an XMM register to a 32-bit general-", "Movmskpd", false, 3, 0x66, 0xf, 0x50, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movmskpd", "Move sign bits 127 and 63 in an XMM register to a 32-bit general-", "Movmskpd", false, 3, 0x66, 0xf, 0x50, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movmskps", "Move sign bits 127, 95, 63, 31 in an XMM register to a 32-bit", "Movmskps", false, 2, 0xf, 0x50, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movmskps", "Move sign bits 127, 95, 63, 31 in an XMM register to a 32-bit", "Movmskps", false, 2, 0xf, 0x50, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xc3 stores a register to memory. The 32- and 64-bit rows differ only in RegMem32 versus
// RegMem64.
op = new Opcode("Movnti", "Stores a 32-bit general-purpose register value into a 32-bit memory location, minimizing cache pollution.", "Movnti", false, 2, 0xf, 0xc3, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movnti", "Stores a 64-bit general-purpose register value into a 64-bit memory location, minimizing cache pollution.", "Movnti", false, 2, 0xf, 0xc3, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0xa4 is the byte form of Movs, and 0xa5 covers word and doubleword. Both pointers move by the
// element size, for example 2 for words.
op = new Opcode("Movs", "Move byte at DS:rSI to ES:rDI, and then increment or decrement rSI and rDI.", "Movs", false, 1, 0xa4, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movs", "Move word at DS:rSI to ES:rDI, and then increment or decrement rSI and rDI.", "Movs", false, 1, 0xa5, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movs", "Move doubleword at DS:rSI to ES:rDI, and then increment or decrement rSI and rDI.", "Movs", false, 1, 0xa5, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xbe takes an 8-bit source, and 0x0f 0xbf a 16-bit one. The operand type records the source
// width, not the destination, so rows for different destinations share their arguments.
// Sign-extending 0x80 gives 0xFF80 in 16 bits.
op = new Opcode("Movsx", "Move the contents of an 8-bit register or memory location to a 16-bit register with sign extension.", "Movsx", false, 2, 0xf, 0xbe, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movsx", "Move the contents of an 8-bit register or memory location to a 32-bit register with sign extension.", "Movsx", false, 2, 0xf, 0xbe, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movsx", "Move the contents of an 8-bit register or memory location to a 64-bit register with sign extension.", "Movsx", false, 2, 0xf, 0xbe, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movsx", "Move the contents of an 16-bit register or memory location to a 32-bit register with sign extension.", "Movsx", false, 2, 0xf, 0xbf, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movsx", "Move the contents of an 16-bit register or memory location to a 64-bit register with sign extension.", "Movsx", false, 2, 0xf, 0xbf, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
// 0x63 is a one-byte opcode with a RegMem32 source. The 64-bit result copies bit 31 upward, so
// 0x80000000 becomes 0xFFFFFFFF80000000.
op = new Opcode("Movsxd", "Move the contents of a 32-bit register or memory operand to a 64-bit register with sign extension.", "Movsxd", false, 1, 0x63, 0, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xb6 and 0x0f 0xb7 mirror Movsx but fill with zeros. Zero-extending 0x80 gives 0x0080,
// where Movsx gave 0xFF80.
op = new Opcode("Movzx", "Move the contents of an 8-bit register or memory operand to a 16-bit register with zero-extension.", "Movzx", false, 2, 0xf, 0xb6, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movzx", "Move the contents of an 8-bit register or memory operand to a 32-bit register with zero-extension.", "Movzx", false, 2, 0xf, 0xb6, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movzx", "Move the contents of an 8-bit register or memory operand to a 64-bit register with zero-extension.", "Movzx", false, 2, 0xf, 0xb6, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movzx", "Move the contents of a 16-bit register or memory operand to a 32-bit register with zero-extension.", "Movzx", false, 2, 0xf, 0xb7, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Movzx", "Move the contents of a 16-bit register or memory operand to a 64-bit register with zero-extension.", "Movzx", false, 2, 0xf, 0xb7, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
// Value 4 on 0xf6 and 0xf7 selects Mul. 0xf6 writes AX, and 0xf7 writes the register pair. For
// example, AL = 200 times 2 gives AX = 400.
op = new Opcode("Mul", "Multiplies an 8-bit register or memory operand by the contents of the AL register and stores the result in the AX register.", "Mul", false, 1, 0xf6, 0, 0, 0x4, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Mul", "Multiplies a 16-bit register or memory operand by the contents of the AX register and stores the result in the DX:AX register.", "Mul", false, 1, 0xf7, 0, 0, 0x4, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Mul", "Multiplies a 32-bit register or memory operand by the contents of the EAX register and stores the result in the EDX:EAX register.", "Mul", false, 1, 0xf7, 0, 0, 0x4, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Mul", "Multiplies a 64-bit register or memory operand by the contents of the RAX register and stores the result in the RDX:RAX register.", "Mul", false, 1, 0xf7, 0, 0, 0x4, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Value 3 selects Neg. For example, negating 0x01 gives 0xFF in 8 bits, and negating 0 gives 0
// with CF cleared.
op = new Opcode("Neg", "Performs a two's complement negation on an 8-bit register or memory operand.", "Neg", false, 1, 0xf6, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Neg", "Performs a two's complement negation on a 16-bit register or memory operand.", "Neg", false, 1, 0xf7, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Neg", "Performs a two's complement negation on a 32-bit register or memory operand.", "Neg", false, 1, 0xf7, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Neg", "Performs a two's complement negation on a 64-bit register or memory operand.", "Neg", false, 1, 0xf7, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x90 takes no operands and writes nothing.
op = new Opcode("Nop", "Performs no operation.", "Nop", false, 1, 0x90, 0x0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Value 2 selects Not. For example, complementing 0x0F gives 0xF0, and no flags change.
op = new Opcode("Not", "Complements the bits in an 8-bit register or memory operand.", "Not", false, 1, 0xf6, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Not", "Complements the bits in a 16-bit register or memory operand.", "Not", false, 1, 0xf7, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Not", "Complements the bits in a 32-bit register or memory operand.", "Not", false, 1, 0xf7, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Not", "Compliments the bits in a 64-bit register or memory operand.", "Not", false, 1, 0xf7, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xe6 sends AL to a port given by an Imm8. Like In, it reaches ports 0–255 with the immediate
// form.
op = new Opcode("Out", "Output the byte in the AL register to the port specified by an 8-bit immediate value.", "Out", false, 1, 0xe6, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x6e is the byte form of Outs, and 0x6f covers word and doubleword. DX holds the port and rSI
// the source.
op = new Opcode("Outs", "Output the byte in DS:rSI to the port specified in DX, then increment or decrement rSI.", "Outs", false, 1, 0x6e, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Outs", "Output the word in DS:rSI to the port specified in DX, then increment or decrement rSI.", "Outs", false, 1, 0x6f, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Outs", "Output the doubleword in DS:rSI to the port specified in DX, then increment or decrement rSI.", "Outs", false, 1, 0x6f, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Pause is encoded as 0xf3 0x90 with a count of 2: the repeat prefix in the first slot, followed
// by the Nop byte. It therefore starts with 0xf3, not with 0x90.
op = new Opcode("Pause", "Provides a hint to processor that a spin loop is being executed.", "Pause", false, 2, 0xf3, 0x90, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x61 pops all eight 16-bit or 32-bit general registers. The stored SP value is skipped, not
// loaded.
op = new Opcode("Popa", "Pop the DI, SI, BP, SP, BX, DX, CX, and AX registers.", "Popa", false, 1, 0x61, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Popa", "(Invalid in 64-bit mode.", "Popa", false, 1, 0x61, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Popf, Popfd and Popfq share 0x9d. The pop width (2, 4 or 8 bytes) comes from the operand size,
// not from the bytes, so these rows differ only in name and text.
op = new Opcode("Popf", "Pop a word from the stack into the FLAGS register.", "Popf", false, 1, 0x9d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Popfd", "Pop a double word from the stack into the EFLAGS register. (No", "Popfd", false, 1, 0x9d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Popfd", "Pop a double word from the stack into the EFLAGS register. (No", "Popfd", false, 1, 0x9d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Popfq", "Pop a quadword from the stack to the RFLAGS register.", "Popfq", false, 1, 0x9d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Popfq", "Pop a quadword from the stack to the RFLAGS register.", "Popfq", false, 1, 0x9d, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0x0d with value 0 or 1. Here the 0–7 value separates the plain prefetch from the one that
// marks the line modified.
op = new Opcode("Prefetch", "Prefetch processor cache line into L1 data cache.", "Prefetch", false, 2, 0xf, 0xd, 0, 0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Prefetch", "Prefetch processor cache line into L1 data cache and mark it modified.", "Prefetch", false, 2, 0xf, 0xd, 0, 1, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0x18 with values 0–3 gives NTA, T0, T1 and T2 in that order. All four rows share the same
// two bytes, so that value is what tells them apart.
op = new Opcode("Prefetchnta", "Move data closer to the processor using the NTA reference.", "Prefetchnta", false, 2, 0xf, 0x18, 0, 0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Prefetcht0", "Move data closer to the processor using the T0 reference.", "Prefetcht0", false, 2, 0xf, 0x18, 0, 1, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Prefetcht1", "Move data closer to the processor using the T1 reference.", "Prefetcht1", false, 2, 0xf, 0x18, 0, 2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Prefetcht2", "Move data closer to the processor using the T2 reference.", "Prefetcht2", false, 2, 0xf, 0x18, 0, 3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x60 serves both Pusha and Pushad. The operand size picks 16- or 32-bit registers, so 8
// registers push 16 or 32 bytes.
op = new Opcode("Pusha", "Push the contents of the AX, CX, DX, BX, original SP, BP, SI, and DI registers onto the stack. (Invalid in 64-bit mode.)", "Pusha", false, 1, 0x60, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Pushad", "Push the contents of the EAX, ECX, EDX, EBX, original ESP, EBP, ESI, and EDI registers onto the stack. (Invalid in 64-bit mode.)", "Pushad", false, 1, 0x60, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Pusha", "Push the contents of the AX, CX, DX, BX, original SP, BP, SI, and DI registers onto the stack. (Invalid in 64-bit mode.)", "Pusha", false, 1, 0x60, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Pushad", "Push the contents of the EAX, ECX, EDX, EBX, original ESP, EBP, ESI, and EDI registers onto the stack. (Invalid in 64-bit mode.)", "Pushad", false, 1, 0x60, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Pushf, Pushfd and Pushfq share 0x9c, just as the pops share 0x9d. The width comes from the
// operand size.
op = new Opcode("Pushf", "Push the FLAGS word onto the stack.", "Pushf", false, 1, 0x9c, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Pushfd", "Push the EFLAGS doubleword onto stack. (No prefix encoding", "Pushfd", false, 1, 0x9c, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Pushfd", "Push the EFLAGS doubleword onto stack. (No prefix encoding", "Pushfd", false, 1, 0x9c, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Pushfq", "Push the RFLAGS quadword onto stack.", "Pushfq", false, 1, 0x9c, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Pushfq", "Push the RFLAGS quadword onto stack.", "Pushfq", false, 1, 0x9c, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// The shift/rotate group: 0xd0/0xd1 rotate by 1, 0xd2/0xd3 by CL and 0xc0/0xc1 by an Imm8 count.
// The even bytes are 8-bit forms, and the odd bytes cover the wider forms. Value 2 selects Rcl, 3
// Rcr, 0 Rol and 1 Ror.
op = new Opcode("Rcl", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location left 1 bit.", "Rcl", false, 1, 0xd0, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Rcl rotates through CF, 9 bits in total for a byte. For example, 0x80 with CF = 0 rotated left
// by 1 gives 0x00 and CF = 1.
op = new Opcode("Rcl", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location left the number of bits specified in the CL register.", "Rcl", false, 1, 0xd2, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// The 0xc0 and 0xc1 rows list Imm8 for the count, while the 0xd0–0xd3 rows have none because their
// count is fixed at 1 or taken from CL.
op = new Opcode("Rcl", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location left the number of bits specified by an 8-bit immediate value.", "Rcl", false, 1, 0xc0, 0, 0, 0x2, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// Through 17 bits for a 16-bit operand, CF plus the 16 data bits. For example, 0x8000 with CF = 1
// rotated left by 1 gives 0x0001 and CF = 1.
op = new Opcode("Rcl", "Rotate the 17 bits consisting of the carry flag and a 16-bit register or memory location left 1 bit.", "Rcl", false, 1, 0xd1, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the17 bits consisting of the carry flag and a 16-bit register or memory location left the number of bits specified in the CL register.", "Rcl", false, 1, 0xd3, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 17 bits consisting of the carry flag and a 16-bit register or memory location left the number of bits specified by an 8-bit immediate value.", "Rcl", false, 1, 0xc1, 0, 0, 0x2, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 33 bits consisting of the carry flag and a 32-bit register or memory location left 1 bit.", "Rcl", false, 1, 0xd1, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location left 1 bit.", "Rcl", false, 1, 0xd0, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location left the number of bits specified in the CL register.", "Rcl", false, 1, 0xd2, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location left the number of bits specified by an 8-bit immediate value.", "Rcl", false, 1, 0xc0, 0, 0, 0x2, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 17 bits consisting of the carry flag and a 16-bit register or memory location left 1 bit.", "Rcl", false, 1, 0xd1, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the17 bits consisting of the carry flag and a 16-bit register or memory location left the number of bits specified in the CL register.", "Rcl", false, 1, 0xd3, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 17 bits consisting of the carry flag and a 16-bit register or memory location left the number of bits specified by an 8-bit immediate value.", "Rcl", false, 1, 0xc1, 0, 0, 0x2, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcl", "Rotate the 33 bits consisting of the carry flag and a 32-bit register or memory location left 1 bit.", "Rcl", false, 1, 0xd1, 0, 0, 0x2, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Value 3 selects Rcr. For example, 0x01 with CF = 0 rotated right by 1 gives 0x00 and CF = 1.
op = new Opcode("Rcr", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location right 1 bit.", "Rcr", false, 1, 0xd0, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcr", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location right the number of bits specified in the CL register.", "Rcr", false, 1, 0xd2, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcr", "Rotate the 9 bits consisting of the carry flag and an 8-bit register or memory location right the number of bits specified by an 8-bit immediate value.", "Rcr", false, 1, 0xc0, 0, 0, 0x3, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcr", "Rotate the 17 bits consisting of the carry flag and a 16-bit register or memory location right 1 bit.", "Rcr", false, 1, 0xd1, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcr", "Rotate the17 bits consisting of the carry flag and a 16-bit register or memory location right the number of bits specified in the CL register.", "Rcr", false, 1, 0xd3, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rcr", "Rotate the 17 bits consisting of the carry flag and a 16-bit register or memory location right the number of bits specified by an 8-bit immediate value.", "Rcr", false, 1, 0xc1, 0, 0, 0x3, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// Through 33 bits for a 32-bit operand. 0xd1 with value 3 rotates right by one, so bit 0 moves
// into CF.
op = new Opcode("Rcr", "Rotate the 33 bits consisting of the carry flag and a 32-bit register or memory location right 1 bit.", "Rcr", false, 1, 0xd1, 0, 0, 0x3, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xc3 is the plain near return. 0xc2 is followed by an Imm16 count of bytes to release after
// popping the return address; 8, for example, drops two 32-bit arguments.
op = new Opcode("Ret", "Near return to the calling procedure.", "Ret", false, 1, 0xc3, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Ret", "Near return to the calling procedure then pop of the specified", "Ret", false, 1, 0xc2, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Ret", "Near return to the calling procedure then pop of the specified", "Ret", false, 1, 0xc2, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
// 0xcb and 0xca follow the near pattern. A far return pops the selector as well as the offset.
op = new Opcode("Retf", "Far return to the calling procedure.", "Retf", false, 1, 0xcb, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Retf", "Far return to the calling procedure, then pop of the specified number of bytes from the stack.", "Retf", false, 1, 0xca, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Retf", "Far return to the calling procedure, then pop of the specified number of bytes from the stack.", "Retf", false, 1, 0xca, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
// Value 0 on 0xd3 (count in CL) and on 0xc1 (Imm8 count) selects Rol. For example,
// 0x8000000000000001 rotated left by 1 gives 0x0000000000000003.
op = new Opcode("Rol", "Rotate a 64-bit register or memory operand left the number of bits specified in the CL register.", "Rol", false, 1, 0xd3, 0, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Rol", "Rotate a 64-bit register or memory operand left the number of bits specified by an 8-bit immediate value.", "Rol", false, 1, 0xc1, 0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// Value 1 on the same bytes selects Ror. 0x0000000000000003 rotated right by 1 gives
// 0x8000000000000001.
op = new Opcode("Ror", "Rotate a 64-bit register or memory operand right the number of bits specified in the CL register.", "Ror", false, 1, 0xd3, 0, 0, 0x1, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Ror", "Rotate a 64-bit register or memory operand right the number of bits specified by an 8-bit immediate value.", "Ror", false, 1, 0xc1, 0, 0, 0x1, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0x9e is the reverse of Lahf. Bits 7, 6, 4, 2 and 0 of AH become SF, ZF, AF, PF and CF.
op = new Opcode("Sahf", "Loads the sign flag, the zero flag, the auxiliary flag, the parity flag, and the carry flag from the AH register into the lower 8 bits of the EFLAGS register.", "Sahf", false, 1, 0x9e, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x1c and 0x1d are the accumulator forms of Sbb, and 0x80/0x81 take value 3. The borrow is CF: AL
// = 5 minus imm 3 with CF = 1 gives 1.
op = new Opcode("Sbb", "Subtract an immediate 8-bit value from the AL register with borrow.", "Sbb", false, 1, 0x1c, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 16-bit value from the AX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 32-bit value from the EAX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract a sign-extended immediate 32-bit value from the RAX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// Value 3 on 0x80 and 0x81 selects Sbb. Unlike Add, Cmp and Sub, the rows written for Sbb include
// no 0x83 form.
op = new Opcode("Sbb", "Subtract an immediate 8-bit value from an 8-bit register or memory location with borrow.", "Sbb", false, 1, 0x80, 0, 0, 0x3, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 16-bit value from a 16-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 32-bit value from a 32-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract a sign-extended immediate 32-bit value from a 64-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 8-bit value from the AL register with borrow.", "Sbb", false, 1, 0x1c, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 16-bit value from the AX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 32-bit value from the EAX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract a sign-extended immediate 32-bit value from the RAX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 8-bit value from an 8-bit register or memory location with borrow.", "Sbb", false, 1, 0x80, 0, 0, 0x3, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 16-bit value from a 16-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 32-bit value from a 32-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract a sign-extended immediate 32-bit value from a 64-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 8-bit value from the AL register with borrow.", "Sbb", false, 1, 0x1c, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 16-bit value from the AX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 32-bit value from the EAX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract a sign-extended immediate 32-bit value from the RAX register with borrow.", "Sbb", false, 1, 0x1d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 8-bit value from an 8-bit register or memory location with borrow.", "Sbb", false, 1, 0x80, 0, 0, 0x3, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 16-bit value from a 16-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract an immediate 32-bit value from a 32-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sbb", "Subtract a sign-extended immediate 32-bit value from a 64-bit register or memory location with borrow.", "Sbb", false, 1, 0x81, 0, 0, 0x3, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// 0xae is the byte form of Scas, and 0xaf covers the wider forms. The accumulator is compared with
// ES:rDI, and only rDI moves.
op = new Opcode("Scas", "Compare the contents of the AL register with the byte at ES:rDI,", "Scas", false, 1, 0xae, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Scas", "Compare the contents of the AL register with the byte at ES:rDI,", "Scas", false, 1, 0xae, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Scas", "Compare the contents of the AX register with the word at ES:rDI,", "Scas", false, 1, 0xaf, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Scas", "Compare the contents of the AX register with the word at ES:rDI,", "Scas", false, 1, 0xaf, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Scas", "Compare the contents of the EAX register with the doubleword at", "Scas", false, 1, 0xaf, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Scas", "Compare the contents of the EAX register with the doubleword at", "Scas", false, 1, 0xaf, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Scas", "Compare the contents of the RAX register with the quadword at", "Scas", false, 1, 0xaf, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Scas", "Compare the contents of the RAX register with the quadword at", "Scas", false, 1, 0xaf, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Setcc is 0x0f followed by 0x90 plus the condition code: 0x96 BE, 0x97 NBE, 0x98 S, 0x99 NS, 0x9a
// P, 0x9b NP, 0x9c L, 0x9d NL, 0x9e LE and 0x9f NLE. These rows carry 0 in the 0–7 slot and no
// operand type.
op = new Opcode("Setbe", "Set byte if below or equal (CF = 1 or ZF = 1).", "Setbe", false, 2, 0xf, 0x96, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setbe", "Set byte if below or equal (CF = 1 or ZF = 1).", "Setbe", false, 2, 0xf, 0x96, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnbe", "Set byte if not below or equal (CF = 0 and ZF = 0).", "Setnbe", false, 2, 0xf, 0x97, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnbe", "Set byte if not below or equal (CF = 0 and ZF = 0).", "Setnbe", false, 2, 0xf, 0x97, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Sets writes 1 when the last result was negative. For example, after 0x7F + 1 in 8 bits, SF = 1
// and the byte becomes 1.
op = new Opcode("Sets", "Set byte if sign (SF = 1).", "Sets", false, 2, 0xf, 0x98, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setns", "Set byte if not sign (SF = 0).", "Setns", false, 2, 0xf, 0x99, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// PF reflects only the low 8 bits of a result: an even number of set bits gives PF = 1, so 0x03
// gives 1 and 0x07 gives 0.
op = new Opcode("Setp", "Set byte if parity (PF = 1).", "Setp", false, 2, 0xf, 0x9a, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setp", "Set byte if parity (PF = 1).", "Setp", false, 2, 0xf, 0x9a, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnp", "Set byte if not parity (PF = 0).", "Setnp", false, 2, 0xf, 0x9b, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnp", "Set byte if not parity (PF = 0).", "Setnp", false, 2, 0xf, 0x9b, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// SF <> OF: comparing -1 with 1 gives -2 without overflow, so SF = 1 and OF = 0, and Setl writes
// 1.
op = new Opcode("Setl", "Set byte if less (SF <> OF).", "Setl", false, 2, 0xf, 0x9c, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setl", "Set byte if less (SF <> OF).", "Setl", false, 2, 0xf, 0x9c, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnl", "Set byte if not less (SF = OF).", "Setnl", false, 2, 0xf, 0x9d, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnl", "Set byte if not less (SF = OF).", "Setnl", false, 2, 0xf, 0x9d, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// Setle adds ZF to Setl's test, so comparing 1 with 1 also writes 1.
op = new Opcode("Setle", "Set byte if less or equal (ZF = 1 or SF <> OF).", "Setle", false, 2, 0xf, 0x9e, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setle", "Set byte if less or equal (ZF = 1 or SF <> OF).", "Setle", false, 2, 0xf, 0x9e, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnle", "Set byte if not less or equal (ZF = 0 and SF = OF).", "Setnle", false, 2, 0xf, 0x9f, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Setnle", "Set byte if not less or equal (ZF = 0 and SF = OF).", "Setnle", false, 2, 0xf, 0x9f, 0, 0x0, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xae 0xf8 uses all three byte slots, like Lfence and Mfence.
op = new Opcode("Sfence", "Force strong ordering of (serialized) store operations.", "Sfence", false, 3, 0xf, 0xae, 0xf8, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xa4 takes its count as Imm8 and fills the second operand type. 0x0f 0xa5 takes the count
// from CL and lists only the destination. Shifting 0x1234 left by 4 with source 0xABCD gives
// 0x234A.
op = new Opcode("Shld", "Shift bits of a 16-bit destination register or memory operand to the left the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa4, 0, 0xff, OperandType.RegMem16, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 16-bit destination register or memory operand to the left the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa5, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 32-bit destination register or memory operand to the left the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa4, 0, 0xff, OperandType.RegMem32, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 32-bit destination register or memory operand to the left the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa5, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 64-bit destination register or memory operand to the left the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa4, 0, 0xff, OperandType.RegMem64, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 64-bit destination register or memory operand to the left the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa5, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 16-bit destination register or memory operand to the left the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa4, 0, 0xff, OperandType.RegMem16, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 16-bit destination register or memory operand to the left the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa5, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 32-bit destination register or memory operand to the left the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa4, 0, 0xff, OperandType.RegMem32, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 32-bit destination register or memory operand to the left the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa5, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 64-bit destination register or memory operand to the left the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa4, 0, 0xff, OperandType.RegMem64, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shld", "Shift bits of a 64-bit destination register or memory operand to the left the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shld", false, 2, 0xf, 0xa5, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xac (Imm8 count) and 0x0f 0xad (CL count) shift right. Shifting 0x1234 right by 4 with
// source 0xABCD gives 0xD123.
op = new Opcode("Shrd", "Shift bits of a 16-bit destination register or memory operand to the right the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xac, 0, 0xff, OperandType.RegMem16, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 16-bit destination register or memory operand to the right the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xad, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 32-bit destination register or memory operand to the right the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xac, 0, 0xff, OperandType.RegMem32, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 32-bit destination register or memory operand to the right the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xad, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 64-bit destination register or memory operand to the right the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xac, 0, 0xff, OperandType.RegMem64, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 64-bit destination register or memory operand to the right the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xad, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 16-bit destination register or memory operand to the right the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xac, 0, 0xff, OperandType.RegMem16, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 16-bit destination register or memory operand to the right the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xad, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 32-bit destination register or memory operand to the right the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xac, 0, 0xff, OperandType.RegMem32, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 32-bit destination register or memory operand to the right the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xad, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 64-bit destination register or memory operand to the right the number of bits specified in an 8-bit immediate value, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xac, 0, 0xff, OperandType.RegMem64, OperandType.Imm8, Register.None); _opcodes.Add(op);
op = new Opcode("Shrd", "Shift bits of a 64-bit destination register or memory operand to the right the number of bits specified in the CL register, while shifting in bits from the second operand.", "Shrd", false, 2, 0xf, 0xad, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// Stc (0xf9) and Std (0xfd) are the set counterparts of Clc (0xf8) and Cld (0xfc); each set byte
// is one higher.
op = new Opcode("Stc", "Set the carry flag (CF) to one.", "Stc", false, 1, 0xf9, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Std", "Set the direction flag (DF) to one.", "Std", false, 1, 0xfd, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0xaa is the byte form of Stos, and 0xab covers the wider forms. Stosb and Stosw name the same
// bytes explicitly, and only rDI moves.
op = new Opcode("Stos", "Store the contents of the AL register to ES:rDI, and then", "Stos", false, 1, 0xaa, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stos", "Store the contents of the AL register to ES:rDI, and then", "Stos", false, 1, 0xaa, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stos", "Store the contents of the AX register to ES:rDI, and then", "Stos", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stos", "Store the contents of the AX register to ES:rDI, and then", "Stos", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stos", "Store the contents of the EAX register to ES:rDI, and then", "Stos", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stos", "Store the contents of the EAX register to ES:rDI, and then", "Stos", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stos", "Store the contents of the RAX register to ES:rDI, and then", "Stos", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stos", "Store the contents of the RAX register to ES:rDI, and then", "Stos", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stosb", "Store the contents of the AL register to ES:rDI, and then", "Stosb", false, 1, 0xaa, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stosb", "Store the contents of the AL register to ES:rDI, and then", "Stosb", false, 1, 0xaa, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stosw", "Store the contents of the AX register to ES:rDI, and then", "Stosw", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Stosw", "Store the contents of the AX register to ES:rDI, and then", "Stosw", false, 1, 0xab, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x2c and 0x2d are the accumulator forms of Sub, and value 5 on 0x80, 0x81 and 0x83 gives the
// reg/mem forms. For example, AL = 3 minus 5 gives 0xFE with CF = 1.
op = new Opcode("Sub", "Subtract an immediate 8-bit value from the AL register and store the result in AL.", "Sub", false, 1, 0x2c, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract an immediate 16-bit value from the AX register and store the result in AX.", "Sub", false, 1, 0x2d, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract an immediate 32-bit value from the EAX register and store the result in EAX.", "Sub", false, 1, 0x2d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract a sign-extended immediate 32-bit value from the RAX register and store the result in RAX.", "Sub", false, 1, 0x2d, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract an immediate 8-bit value from an 8-bit destination register or memory location.", "Sub", false, 1, 0x80, 0, 0, 0x5, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract an immediate 16-bit value from a 16-bit destination register or memory location.", "Sub", false, 1, 0x81, 0, 0, 0x5, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract an immediate 32-bit value from a 32-bit destination register or memory location.", "Sub", false, 1, 0x81, 0, 0, 0x5, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract a sign-extended immediate 32-bit value from a 64-bit destination register or memory location.", "Sub", false, 1, 0x81, 0, 0, 0x5, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x83 sign-extends its byte. Subtracting an immediate byte of 0xFF from a 32-bit value subtracts
// -1, which adds 1.
op = new Opcode("Sub", "Subtract a sign-extended immediate 8-bit value from a 16-bit register or memory location.", "Sub", false, 1, 0x83, 0, 0, 0x5, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract a sign-extended immediate 8-bit value from a 32-bit register or memory location.", "Sub", false, 1, 0x83, 0, 0, 0x5, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Sub", "Subtract a sign-extended immediate 8-bit value from a 64-bit register or memory location.", "Sub", false, 1, 0x83, 0, 0, 0x5, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
// 0xa8 and 0xa9 AND the accumulator with an immediate and keep only the flags. For example, AL =
// 0x0F tested with 0xF0 sets ZF and leaves AL unchanged.
op = new Opcode("Test", "AND an immediate 8-bit value with the contents of the AL register and set rFLAGS to reflect the result.", "Test", false, 1, 0xa8, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND an immediate 16-bit value with the contents of the AX register and set rFLAGS to reflect the result.", "Test", false, 1, 0xa9, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND an immediate 32-bit value with the contents of the EAX register and set rFLAGS to reflect the result.", "Test", false, 1, 0xa9, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND a sign-extended immediate 32-bit value with the contents of the RAX register and set rFLAGS to reflect the result.", "Test", false, 1, 0xa9, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// Value 0 on 0xf6 and 0xf7 is the only argument that separates Test from Not (2), Neg (3), Mul
// (4), Imul (5), Div (6) and Idiv (7) on those bytes.
op = new Opcode("Test", "AND an immediate 8-bit value with the contents of an 8-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0xf6, 0, 0, 0x0, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND an immediate 16-bit value with the contents of a 16-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0xf7, 0, 0, 0x0, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND an immediate 32-bit value with the contents of a 32-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0xf7, 0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND a sign-extended immediate32-bit value with the contents of a 64-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0xf7, 0, 0, 0x0, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// 0x84 and 0x85 are the register-to-reg/mem forms, so they carry 0xff and a RegMem operand type.
op = new Opcode("Test", "AND the contents of an 8-bit register with the contents of an 8-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0x84, 0, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND the contents of a 16-bit register with the contents of a 16-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0x85, 0, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND the contents of a 32-bit register with the contents of a 32-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0x85, 0, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Test", "AND the contents of a 64-bit register with the contents of a 64-bit register or memory operand and set rFLAGS to reflect the result.", "Test", false, 1, 0x85, 0, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0x0f 0xc0 is the byte form of Xadd, and 0x0f 0xc1 covers the wider forms. With a destination of
// 3 and a source of 4, the destination becomes 7 and the source becomes 3.
op = new Opcode("Xadd", "Exchange the contents of an 8-bit register with the contents of an 8-bit destination register or memory operand and load their sum into the destination.", "Xadd", false, 2, 0xf, 0xc0, 0, 0xff, OperandType.RegMem8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xadd", "Exchange the contents of a 16-bit register with the contents of a 16-bit destination register or memory operand and load their sum into the destination.", "Xadd", false, 2, 0xf, 0xc1, 0, 0xff, OperandType.RegMem16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xadd", "Exchange the contents of a 32-bit register with the contents of a 32-bit destination register or memory operand and load their sum into the destination.", "Xadd", false, 2, 0xf, 0xc1, 0, 0xff, OperandType.RegMem32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xadd", "Exchange the contents of a 64-bit register with the contents of a 64-bit destination register or memory operand and load their sum into the destination.", "Xadd", false, 2, 0xf, 0xc1, 0, 0xff, OperandType.RegMem64, OperandType.None, Register.None); _opcodes.Add(op);
// 0xd7 treats AL as unsigned. AL = 0xFF reads the byte at rBX + 255, not at rBX - 1. Xlat and
// Xlatb name the same byte.
op = new Opcode("Xlat", "Set AL to the contents of DS:[rBX + unsigned AL].", "Xlat", false, 1, 0xd7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xlatb", "Set AL to the contents of DS:[rBX + unsigned AL].", "Xlatb", false, 1, 0xd7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xlat", "Set AL to the contents of DS:[rBX + unsigned AL].", "Xlat", false, 1, 0xd7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xlatb", "Set AL to the contents of DS:[rBX + unsigned AL].", "Xlatb", false, 1, 0xd7, 0, 0, 0xff, OperandType.None, OperandType.None, Register.None); _opcodes.Add(op);
// 0x34 and 0x35 are the accumulator forms of Xor. Xoring a value with itself gives 0, for example
// 0x5A ^ 0x5A.
op = new Opcode("Xor", "XOR the contents of AL with an immediate 8-bit operand and store the result in AL.", "Xor", false, 1, 0x34, 0, 0, 0xff, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xor", "XOR the contents of AX with an immediate 16-bit operand and store the result in AX.", "Xor", false, 1, 0x35, 0, 0, 0xff, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xor", "XOR the contents of EAX with an immediate 32-bit operand and store the result in EAX.", "Xor", false, 1, 0x35, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xor", "XOR the contents of RAX with a sign-extended immediate 32-bit operand and store the result in RAX.", "Xor", false, 1, 0x35, 0, 0, 0xff, OperandType.Imm32, OperandType.None, Register.None); _opcodes.Add(op);
// Value 6 on 0x80 and 0x81 selects Xor, the same bytes that carry Add, And, Sbb, Sub and Cmp. This
// is the last row the static constructor adds.
op = new Opcode("Xor", "XOR the contents of an 8-bit destination register or memory operand with an 8-bit immediate value and store the result in the destination.", "Xor", false, 1, 0x80, 0, 0, 0x6, OperandType.Imm8, OperandType.None, Register.None); _opcodes.Add(op);
op = new Opcode("Xor", "XOR the contents of a 16-bit destination register or memory operand with a 16-bit immediate value and store the result in the destination.", "Xor", false, 1, 0x81, 0, 0, 0x6, OperandType.Imm16, OperandType.None, Register.None); _opcodes.Add(op);
        }
    }
}
