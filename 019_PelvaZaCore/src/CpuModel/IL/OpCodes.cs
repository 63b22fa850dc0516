/*
 * Describes CIL instructions as a table of shared, read-only OpCode descriptors, one per
 * instruction; the table holds no logic, and consumers read the fields. Each entry is a static
 * readonly field built once when the type initializes, always from eleven arguments in the same
 * order: mnemonic, pop behavior, push behavior, operand kind, category, encoded length, first
 * byte, second byte, flow kind, a flag, and a net stack change. Single-byte instructions carry
 * length 1 and first byte 255, and two-byte ones carry length 2 and first byte 254. The flag is
 * true exactly on the instructions that never fall through to the next one. No initializer reads
 * another field, so declaration order does not affect initialization.
 */
using PelvaZa.Core.CpuModel.StackMachine;

namespace PelvaZa.Core.CpuModel.IL
{
    /// <summary>
    /// Entries fall into two runs, each in ascending byte order. The one-byte instructions come
    /// first, from nop through prefixref. The two-byte instructions follow, from arglist through
    /// readonly.
    /// </summary>
    public class OpCodes
    {
        /// <summary>
        /// For a one-byte instruction only the second byte goes into the instruction stream, so nop
        /// is encoded as the single byte 0. The 255 in the first-byte slot is how this table marks
        /// the one-byte group.
        /// </summary>
        public static readonly OpCode Nop = new OpCode("nop", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 0, FlowControl.Next, false, 0);

        /// <summary>
        /// FlowControl.Break, rather than Next, marks a debugger stop point in CIL. The stack
        /// change is 0 and the flag is false, so execution continues at the following instruction.
        /// </summary>
        public static readonly OpCode Break = new OpCode("break", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 1, FlowControl.Break, false, 0);

        /// <summary>
        /// The ldarg.N forms fold the argument index into the opcode itself, which is why they are
        /// InlineNone and Macro. ldarg.0 behaves like ldarg with operand 0 but takes one byte
        /// instead of four (two opcode bytes plus a two-byte index).
        /// </summary>
        public static readonly OpCode Ldarg_0 = new OpCode("ldarg.0", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 2, FlowControl.Next, false, 1);

        public static readonly OpCode Ldarg_1 = new OpCode("ldarg.1", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 3, FlowControl.Next, false, 1);

        public static readonly OpCode Ldarg_2 = new OpCode("ldarg.2", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 4, FlowControl.Next, false, 1);

        /// <summary>
        /// Bytes 2 to 5 run in index order, so for these four the argument index is the opcode byte
        /// minus 2. For example, ldarg.3 is 5 − 2 = 3.
        /// </summary>
        public static readonly OpCode Ldarg_3 = new OpCode("ldarg.3", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 5, FlowControl.Next, false, 1);

        /// <summary>
        /// Locals follow the same pattern. Bytes 6 to 9 load locals 0 to 3 (byte minus 6), and each
        /// pushes one item for a change of +1.
        /// </summary>
        public static readonly OpCode Ldloc_0 = new OpCode("ldloc.0", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 6, FlowControl.Next, false, 1);

        public static readonly OpCode Ldloc_1 = new OpCode("ldloc.1", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 7, FlowControl.Next, false, 1);

        public static readonly OpCode Ldloc_2 = new OpCode("ldloc.2", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 8, FlowControl.Next, false, 1);

        public static readonly OpCode Ldloc_3 = new OpCode("ldloc.3", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 9, FlowControl.Next, false, 1);

        /// <summary>
        /// Stores pop the value and push nothing, so the change is −1. Bytes 10 to 13 address
        /// locals 0 to 3; for example, stloc.2 is 12 − 10 = 2.
        /// </summary>
        public static readonly OpCode Stloc_0 = new OpCode("stloc.0", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 10, FlowControl.Next, false, -1);

        public static readonly OpCode Stloc_1 = new OpCode("stloc.1", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 11, FlowControl.Next, false, -1);

        public static readonly OpCode Stloc_2 = new OpCode("stloc.2", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 12, FlowControl.Next, false, -1);

        public static readonly OpCode Stloc_3 = new OpCode("stloc.3", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 13, FlowControl.Next, false, -1);

        /// <summary>
        /// ShortInlineVar is one unsigned operand byte, so indexes 0–255 fit in a two-byte
        /// instruction. Larger indexes need the long ldarg, which has two opcode bytes plus
        /// InlineVar's two-byte index.
        /// </summary>
        public static readonly OpCode Ldarg_S = new OpCode("ldarg.s", StackBehavior.Pop0, StackBehavior.Push1, OperandType.ShortInlineVar, OpCodeType.Macro, 1, 255, 14, FlowControl.Next, false, 1);

        /// <summary>
        /// Address loads use Pushi instead of Push1. The pushed item is tagged as an integer-class
        /// value (a pointer), not as the argument's own type, though the depth still grows by 1.
        /// </summary>
        public static readonly OpCode Ldarga_S = new OpCode("ldarga.s", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.ShortInlineVar, OpCodeType.Macro, 1, 255, 15, FlowControl.Next, false, 1);

        public static readonly OpCode Starg_S = new OpCode("starg.s", StackBehavior.Pop1, StackBehavior.Push0, OperandType.ShortInlineVar, OpCodeType.Macro, 1, 255, 16, FlowControl.Next, false, -1);

        public static readonly OpCode Ldloc_S = new OpCode("ldloc.s", StackBehavior.Pop0, StackBehavior.Push1, OperandType.ShortInlineVar, OpCodeType.Macro, 1, 255, 17, FlowControl.Next, false, 1);

        public static readonly OpCode Ldloca_S = new OpCode("ldloca.s", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.ShortInlineVar, OpCodeType.Macro, 1, 255, 18, FlowControl.Next, false, 1);

        public static readonly OpCode Stloc_S = new OpCode("stloc.s", StackBehavior.Pop1, StackBehavior.Push0, OperandType.ShortInlineVar, OpCodeType.Macro, 1, 255, 19, FlowControl.Next, false, -1);

        /// <summary>
        /// Pushref tags the pushed item as an object reference, unlike the Pushi and Push1 of the
        /// neighbouring loads. The depth grows by 1.
        /// </summary>
        public static readonly OpCode Ldnull = new OpCode("ldnull", StackBehavior.Pop0, StackBehavior.Pushref, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 20, FlowControl.Next, false, 1);

        /// <summary>
        /// ldc.i4.m1 and ldc.i4.0 through ldc.i4.8 carry their constant in the opcode. Bytes 21 to
        /// 30 stand for −1 through 8, so the constant is the byte minus 22: ldc.i4.5 gives 27 − 22
        /// = 5, and ldc.i4.m1 gives 21 − 22 = −1.
        /// </summary>
        public static readonly OpCode Ldc_I4_M1 = new OpCode("ldc.i4.m1", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 21, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_0 = new OpCode("ldc.i4.0", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 22, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_1 = new OpCode("ldc.i4.1", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 23, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_2 = new OpCode("ldc.i4.2", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 24, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_3 = new OpCode("ldc.i4.3", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 25, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_4 = new OpCode("ldc.i4.4", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 26, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_5 = new OpCode("ldc.i4.5", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 27, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_6 = new OpCode("ldc.i4.6", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 28, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_7 = new OpCode("ldc.i4.7", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 29, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4_8 = new OpCode("ldc.i4.8", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Macro, 1, 255, 30, FlowControl.Next, false, 1);

        /// <summary>
        /// ShortInlineI is one signed byte, covering −128..127 in a two-byte instruction. ldc.i4
        /// below takes a four-byte InlineI operand for any 32-bit value, five bytes in total.
        /// </summary>
        public static readonly OpCode Ldc_I4_S = new OpCode("ldc.i4.s", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.ShortInlineI, OpCodeType.Macro, 1, 255, 31, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_I4 = new OpCode("ldc.i4", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineI, OpCodeType.Primitive, 1, 255, 32, FlowControl.Next, false, 1);

        /// <summary>
        /// Pushi8 tags the pushed item as a 64-bit integer. The InlineI8 operand is eight bytes, so
        /// the instruction is nine bytes long.
        /// </summary>
        public static readonly OpCode Ldc_I8 = new OpCode("ldc.i8", StackBehavior.Pop0, StackBehavior.Pushi8, OperandType.InlineI8, OpCodeType.Primitive, 1, 255, 33, FlowControl.Next, false, 1);

        /// <summary>
        /// ShortInlineR is a four-byte float and InlineR an eight-byte one. Pushr4 and Pushr8 keep
        /// the two widths apart, yet both record a change of +1.
        /// </summary>
        public static readonly OpCode Ldc_R4 = new OpCode("ldc.r4", StackBehavior.Pop0, StackBehavior.Pushr4, OperandType.ShortInlineR, OpCodeType.Primitive, 1, 255, 34, FlowControl.Next, false, 1);

        public static readonly OpCode Ldc_R8 = new OpCode("ldc.r8", StackBehavior.Pop0, StackBehavior.Pushr8, OperandType.InlineR, OpCodeType.Primitive, 1, 255, 35, FlowControl.Next, false, 1);

        /// <summary>
        /// Pop1 with Push1_push1 takes one item and puts back two, so the change is 2 − 1 = +1. No
        /// entry uses byte 36; dup sits at 37.
        /// </summary>
        public static readonly OpCode Dup = new OpCode("dup", StackBehavior.Pop1, StackBehavior.Push1_push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 37, FlowControl.Next, false, 1);

        public static readonly OpCode Pop = new OpCode("pop", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 38, FlowControl.Next, false, -1);

        /// <summary>
        /// FlowControl.Call with the flag true: in CIL, jmp leaves the current method for the one
        /// named by the token and never comes back. It records Pop0 and a change of 0 because the
        /// current arguments pass across directly rather than from the evaluation stack.
        /// </summary>
        public static readonly OpCode Jmp = new OpCode("jmp", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineMethod, OpCodeType.Primitive, 1, 255, 39, FlowControl.Call, true, 0);

        /// <summary>
        /// Varpop/Varpush means the real effect depends on the InlineMethod token's signature, so
        /// the stored 0 does not describe it. A consumer has to count parameters and the return
        /// type itself. For example, a static method with two parameters that returns a value
        /// changes the depth by 1 − 2 = −1.
        /// </summary>
        public static readonly OpCode Call = new OpCode("call", StackBehavior.Varpop, StackBehavior.Varpush, OperandType.InlineMethod, OpCodeType.Primitive, 1, 255, 40, FlowControl.Call, false, 0);

        /// <summary>
        /// InlineSig names a standalone signature. Besides the arguments, calli pops the function
        /// pointer on top, so its real change is one lower than a call with the same signature.
        /// </summary>
        public static readonly OpCode Calli = new OpCode("calli", StackBehavior.Varpop, StackBehavior.Varpush, OperandType.InlineSig, OpCodeType.Primitive, 1, 255, 41, FlowControl.Call, false, 0);

        /// <summary>
        /// Varpop because a return value is popped only when the method has one. Return flow with
        /// the flag true means nothing after ret in the block is reached by falling through.
        /// </summary>
        public static readonly OpCode Ret = new OpCode("ret", StackBehavior.Varpop, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 42, FlowControl.Return, true, 0);

        /// <summary>
        /// ShortInlineBrTarget is a signed one-byte offset from the start of the next instruction,
        /// so br.s reaches −128..127 bytes. The long br uses a four-byte offset. Both are
        /// unconditional, hence the flag is true.
        /// </summary>
        public static readonly OpCode Br_S = new OpCode("br.s", StackBehavior.Pop0, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 43, FlowControl.Branch, true, 0);

        /// <summary>
        /// Popi: the tested value is popped whether or not the jump is taken, so the change is −1
        /// on both paths. Cond_Branch with the flag false means the target and the next instruction
        /// are both successors.
        /// </summary>
        public static readonly OpCode Brfalse_S = new OpCode("brfalse.s", StackBehavior.Popi, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 44, FlowControl.Cond_Branch, false, -1);

        public static readonly OpCode Brtrue_S = new OpCode("brtrue.s", StackBehavior.Popi, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 45, FlowControl.Cond_Branch, false, -1);

        /// <summary>
        /// Compare-and-branch forms pop both operands and push no result, so the change is −2. In
        /// CIL, beq.s matches ceq followed by brtrue.s, and the other forms match a comparison
        /// followed by a conditional branch.
        /// </summary>
        public static readonly OpCode Beq_S = new OpCode("beq.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 46, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bge_S = new OpCode("bge.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 47, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bgt_S = new OpCode("bgt.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 48, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Ble_S = new OpCode("ble.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 49, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Blt_S = new OpCode("blt.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 50, FlowControl.Cond_Branch, false, -2);

        /// <summary>
        /// The .un branches compare integers as unsigned and, for floats, also take the branch when
        /// the operands are unordered. So bne.un jumps when either operand is NaN, and bge.un of 0
        /// and −1 as 32-bit integers does not jump, since −1 reads as 4294967295.
        /// </summary>
        public static readonly OpCode Bne_Un_S = new OpCode("bne.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 51, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bge_Un_S = new OpCode("bge.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 52, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bgt_Un_S = new OpCode("bgt.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 53, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Ble_Un_S = new OpCode("ble.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 54, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Blt_Un_S = new OpCode("blt.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Macro, 1, 255, 55, FlowControl.Cond_Branch, false, -2);

        /// <summary>
        /// Each long form's byte is its short form's byte plus 13: br.s 43 pairs with br 56, and
        /// blt.un.s 55 with blt.un 68. The four-byte InlineBrTarget offset removes the −128..127
        /// limit.
        /// </summary>
        public static readonly OpCode Br = new OpCode("br", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Primitive, 1, 255, 56, FlowControl.Branch, true, 0);

        public static readonly OpCode Brfalse = new OpCode("brfalse", StackBehavior.Popi, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Primitive, 1, 255, 57, FlowControl.Cond_Branch, false, -1);

        public static readonly OpCode Brtrue = new OpCode("brtrue", StackBehavior.Popi, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Primitive, 1, 255, 58, FlowControl.Cond_Branch, false, -1);

        public static readonly OpCode Beq = new OpCode("beq", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 59, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bge = new OpCode("bge", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 60, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bgt = new OpCode("bgt", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 61, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Ble = new OpCode("ble", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 62, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Blt = new OpCode("blt", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 63, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bne_Un = new OpCode("bne.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 64, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bge_Un = new OpCode("bge.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 65, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Bgt_Un = new OpCode("bgt.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 66, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Ble_Un = new OpCode("ble.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 67, FlowControl.Cond_Branch, false, -2);

        public static readonly OpCode Blt_Un = new OpCode("blt.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Macro, 1, 255, 68, FlowControl.Cond_Branch, false, -2);

        /// <summary>
        /// The InlineSwitch operand is a four-byte count N followed by N four-byte offsets, so the
        /// instruction takes 1 + 4 + 4N bytes; three targets make 17 bytes. The index is popped
        /// (−1), and an out-of-range index falls through, so the flag is false.
        /// </summary>
        public static readonly OpCode Switch = new OpCode("switch", StackBehavior.Popi, StackBehavior.Push0, OperandType.InlineSwitch, OpCodeType.Primitive, 1, 255, 69, FlowControl.Cond_Branch, false, -1);

        /// <summary>
        /// Indirect loads pop an address and push the value stored there, so the change is 0. The
        /// suffix picks the width and extension: ldind.i1 sign-extends a byte of 200 to −56, while
        /// ldind.u1 zero-extends it to 200.
        /// </summary>
        public static readonly OpCode Ldind_I1 = new OpCode("ldind.i1", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 70, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_U1 = new OpCode("ldind.u1", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 71, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_I2 = new OpCode("ldind.i2", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 72, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_U2 = new OpCode("ldind.u2", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 73, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_I4 = new OpCode("ldind.i4", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 74, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_U4 = new OpCode("ldind.u4", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 75, FlowControl.Next, false, 0);

        /// <summary>
        /// Only the i8, r4, r8 and ref variants push a distinct kind. Every other ldind entry
        /// pushes Pushi whatever its width.
        /// </summary>
        public static readonly OpCode Ldind_I8 = new OpCode("ldind.i8", StackBehavior.Popi, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 76, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_I = new OpCode("ldind.i", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 77, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_R4 = new OpCode("ldind.r4", StackBehavior.Popi, StackBehavior.Pushr4, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 78, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_R8 = new OpCode("ldind.r8", StackBehavior.Popi, StackBehavior.Pushr8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 79, FlowControl.Next, false, 0);

        public static readonly OpCode Ldind_Ref = new OpCode("ldind.ref", StackBehavior.Popi, StackBehavior.Pushref, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 80, FlowControl.Next, false, 0);

        /// <summary>
        /// The address is pushed first and the value sits on top; both leave, for −2. stind.ref
        /// sits at byte 81 ahead of the width-specific stores, and stind.i sits apart at 223.
        /// </summary>
        public static readonly OpCode Stind_Ref = new OpCode("stind.ref", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 81, FlowControl.Next, false, -2);

        public static readonly OpCode Stind_I1 = new OpCode("stind.i1", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 82, FlowControl.Next, false, -2);

        public static readonly OpCode Stind_I2 = new OpCode("stind.i2", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 83, FlowControl.Next, false, -2);

        public static readonly OpCode Stind_I4 = new OpCode("stind.i4", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 84, FlowControl.Next, false, -2);

        /// <summary>
        /// The value pop follows the stored width. Popi_popi8, Popi_popr4 and Popi_popr8 record
        /// that the item on top is a 64-bit integer, a four-byte float or an eight-byte float,
        /// rather than a 32-bit integer.
        /// </summary>
        public static readonly OpCode Stind_I8 = new OpCode("stind.i8", StackBehavior.Popi_popi8, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 85, FlowControl.Next, false, -2);

        public static readonly OpCode Stind_R4 = new OpCode("stind.r4", StackBehavior.Popi_popr4, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 86, FlowControl.Next, false, -2);

        public static readonly OpCode Stind_R8 = new OpCode("stind.r8", StackBehavior.Popi_popr8, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 87, FlowControl.Next, false, -2);

        /// <summary>
        /// Binary operators pop two and push one, so each records −1; a depth of 3 before add
        /// becomes 2 after. Push1 rather than Pushi leaves the result kind to follow the operand
        /// kinds.
        /// </summary>
        public static readonly OpCode Add = new OpCode("add", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 88, FlowControl.Next, false, -1);

        public static readonly OpCode Sub = new OpCode("sub", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 89, FlowControl.Next, false, -1);

        public static readonly OpCode Mul = new OpCode("mul", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 90, FlowControl.Next, false, -1);

        public static readonly OpCode Div = new OpCode("div", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 91, FlowControl.Next, false, -1);

        /// <summary>
        /// div.un and rem.un read both integer operands as unsigned. So 0xFFFFFFFF divided by 2
        /// gives 2147483647 with div.un, but 0 with div, which sees −1 / 2.
        /// </summary>
        public static readonly OpCode Div_Un = new OpCode("div.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 92, FlowControl.Next, false, -1);

        public static readonly OpCode Rem = new OpCode("rem", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 93, FlowControl.Next, false, -1);

        public static readonly OpCode Rem_Un = new OpCode("rem.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 94, FlowControl.Next, false, -1);

        public static readonly OpCode And = new OpCode("and", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 95, FlowControl.Next, false, -1);

        public static readonly OpCode Or = new OpCode("or", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 96, FlowControl.Next, false, -1);

        public static readonly OpCode Xor = new OpCode("xor", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 97, FlowControl.Next, false, -1);

        /// <summary>
        /// The shift amount is on top and the value beneath. shr copies the sign bit in, while
        /// shr.un shifts in zeros: −8 shifted right by 1 is −4 with shr but 0x7FFFFFFC with shr.un
        /// on a 32-bit value.
        /// </summary>
        public static readonly OpCode Shl = new OpCode("shl", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 98, FlowControl.Next, false, -1);

        public static readonly OpCode Shr = new OpCode("shr", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 99, FlowControl.Next, false, -1);

        public static readonly OpCode Shr_Un = new OpCode("shr.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 100, FlowControl.Next, false, -1);

        /// <summary>
        /// Unary operators pop one and push one, so the change is 0. For comparison, not is the
        /// bitwise complement, turning 0 into −1.
        /// </summary>
        public static readonly OpCode Neg = new OpCode("neg", StackBehavior.Pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 101, FlowControl.Next, false, 0);

        public static readonly OpCode Not = new OpCode("not", StackBehavior.Pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 102, FlowControl.Next, false, 0);

        /// <summary>
        /// Plain conversions truncate without checking. conv.i1 of 300 keeps the low byte 44, and
        /// conv.i1 of 200 yields −56. Narrow results are still tagged Pushi.
        /// </summary>
        public static readonly OpCode Conv_I1 = new OpCode("conv.i1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 103, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_I2 = new OpCode("conv.i2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 104, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_I4 = new OpCode("conv.i4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 105, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_I8 = new OpCode("conv.i8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 106, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_R4 = new OpCode("conv.r4", StackBehavior.Pop1, StackBehavior.Pushr4, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 107, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_R8 = new OpCode("conv.r8", StackBehavior.Pop1, StackBehavior.Pushr8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 108, FlowControl.Next, false, 0);

        /// <summary>
        /// Unsigned targets push the same Pushi or Pushi8 kinds as signed ones, so the signedness
        /// of the result is known only from the opcode, not from the push tag.
        /// </summary>
        public static readonly OpCode Conv_U4 = new OpCode("conv.u4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 109, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_U8 = new OpCode("conv.u8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 110, FlowControl.Next, false, 0);

        /// <summary>
        /// Callvirt has the same Varpop/Varpush as call, so its real effect again comes from the
        /// signature, with the receiver as one extra pop. A method with one parameter and no return
        /// value removes 2 items.
        /// </summary>
        public static readonly OpCode Callvirt = new OpCode("callvirt", StackBehavior.Varpop, StackBehavior.Varpush, OperandType.InlineMethod, OpCodeType.Objmodel, 1, 255, 111, FlowControl.Call, false, 0);

        /// <summary>
        /// Both pops are addresses, destination and source, and InlineType names the value type
        /// copied between them. Nothing is pushed, so the change is −2.
        /// </summary>
        public static readonly OpCode Cpobj = new OpCode("cpobj", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 112, FlowControl.Next, false, -2);

        public static readonly OpCode Ldobj = new OpCode("ldobj", StackBehavior.Popi, StackBehavior.Push1, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 113, FlowControl.Next, false, 0);

        /// <summary>
        /// InlineString is a four-byte string token. The loaded string is pushed as a reference,
        /// for +1.
        /// </summary>
        public static readonly OpCode Ldstr = new OpCode("ldstr", StackBehavior.Pop0, StackBehavior.Pushref, OperandType.InlineString, OpCodeType.Objmodel, 1, 255, 114, FlowControl.Next, false, 1);

        /// <summary>
        /// Varpop with a fixed Pushref and a stored +1: the constructor's parameters are popped but
        /// not counted in that figure. A two-parameter constructor really changes the depth by 1 −
        /// 2 = −1.
        /// </summary>
        public static readonly OpCode Newobj = new OpCode("newobj", StackBehavior.Varpop, StackBehavior.Pushref, OperandType.InlineMethod, OpCodeType.Objmodel, 1, 255, 115, FlowControl.Call, false, 1);

        public static readonly OpCode Castclass = new OpCode("castclass", StackBehavior.Popref, StackBehavior.Pushref, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 116, FlowControl.Next, false, 0);

        public static readonly OpCode Isinst = new OpCode("isinst", StackBehavior.Popref, StackBehavior.Pushi, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 117, FlowControl.Next, false, 0);

        /// <summary>
        /// Reads the integer as unsigned before converting, so 0xFFFFFFFF becomes 4294967295.0
        /// rather than −1.0. The result is tagged Pushr8.
        /// </summary>
        public static readonly OpCode Conv_R_Un = new OpCode("conv.r.un", StackBehavior.Pop1, StackBehavior.Pushr8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 118, FlowControl.Next, false, 0);

        /// <summary>
        /// Bytes 119 and 120 have no entry. unbox pushes a pointer into the boxed value (Pushi),
        /// whereas unbox.any further down pushes the value itself (Push1).
        /// </summary>
        public static readonly OpCode Unbox = new OpCode("unbox", StackBehavior.Popref, StackBehavior.Pushi, OperandType.InlineType, OpCodeType.Primitive, 1, 255, 121, FlowControl.Next, false, 0);

        /// <summary>
        /// Throw flow with the flag true: the exception reference is popped (−1), and no
        /// instruction after throw in the block is reached by falling through.
        /// </summary>
        public static readonly OpCode Throw = new OpCode("throw", StackBehavior.Popref, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 122, FlowControl.Throw, true, -1);

        /// <summary>
        /// Pops the instance and pushes the field's value, so the change is 0. ldflda instead
        /// pushes the field's address, tagged Pushi.
        /// </summary>
        public static readonly OpCode Ldfld = new OpCode("ldfld", StackBehavior.Popref, StackBehavior.Push1, OperandType.InlineField, OpCodeType.Objmodel, 1, 255, 123, FlowControl.Next, false, 0);

        public static readonly OpCode Ldflda = new OpCode("ldflda", StackBehavior.Popref, StackBehavior.Pushi, OperandType.InlineField, OpCodeType.Objmodel, 1, 255, 124, FlowControl.Next, false, 0);

        /// <summary>
        /// Popref_pop1 means the instance was pushed first and the new value is on top. Both are
        /// consumed, for −2.
        /// </summary>
        public static readonly OpCode Stfld = new OpCode("stfld", StackBehavior.Popref_pop1, StackBehavior.Push0, OperandType.InlineField, OpCodeType.Objmodel, 1, 255, 125, FlowControl.Next, false, -2);

        /// <summary>
        /// Static fields need no instance. ldsfld and ldsflda pop nothing and add one item (+1),
        /// and stsfld pops only the value (−1).
        /// </summary>
        public static readonly OpCode Ldsfld = new OpCode("ldsfld", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineField, OpCodeType.Objmodel, 1, 255, 126, FlowControl.Next, false, 1);

        public static readonly OpCode Ldsflda = new OpCode("ldsflda", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineField, OpCodeType.Objmodel, 1, 255, 127, FlowControl.Next, false, 1);

        public static readonly OpCode Stsfld = new OpCode("stsfld", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineField, OpCodeType.Objmodel, 1, 255, 128, FlowControl.Next, false, -1);

        /// <summary>
        /// InlineType gives the value type being stored. Popi_pop1 takes the destination address
        /// and then the value on top, for −2.
        /// </summary>
        public static readonly OpCode Stobj = new OpCode("stobj", StackBehavior.Popi_pop1, StackBehavior.Push0, OperandType.InlineType, OpCodeType.Primitive, 1, 255, 129, FlowControl.Next, false, -2);

        /// <summary>
        /// Checked .un conversions read the source as unsigned and fail on overflow in CIL.
        /// conv.ovf.i1.un of 200 fails because 200 &gt; 127, and so does −5, since it reads as
        /// 4294967291.
        /// </summary>
        public static readonly OpCode Conv_Ovf_I1_Un = new OpCode("conv.ovf.i1.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 130, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I2_Un = new OpCode("conv.ovf.i2.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 131, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I4_Un = new OpCode("conv.ovf.i4.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 132, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I8_Un = new OpCode("conv.ovf.i8.un", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 133, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U1_Un = new OpCode("conv.ovf.u1.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 134, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U2_Un = new OpCode("conv.ovf.u2.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 135, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U4_Un = new OpCode("conv.ovf.u4.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 136, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U8_Un = new OpCode("conv.ovf.u8.un", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 137, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I_Un = new OpCode("conv.ovf.i.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 138, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U_Un = new OpCode("conv.ovf.u.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 139, FlowControl.Next, false, 0);

        /// <summary>
        /// InlineType names the value type being boxed: one value in, one reference out, so the
        /// change is 0.
        /// </summary>
        public static readonly OpCode Box = new OpCode("box", StackBehavior.Pop1, StackBehavior.Pushref, OperandType.InlineType, OpCodeType.Primitive, 1, 255, 140, FlowControl.Next, false, 0);

        /// <summary>
        /// Pops the element count and pushes the new array's reference. The allocation leaves the
        /// depth unchanged (0).
        /// </summary>
        public static readonly OpCode Newarr = new OpCode("newarr", StackBehavior.Popi, StackBehavior.Pushref, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 141, FlowControl.Next, false, 0);

        public static readonly OpCode Ldlen = new OpCode("ldlen", StackBehavior.Popref, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 142, FlowControl.Next, false, 0);

        /// <summary>
        /// Element loads pop the array reference and then the index on top, and push one item, so
        /// each records −1. ldelema pushes an element address, tagged Pushi.
        /// </summary>
        public static readonly OpCode Ldelema = new OpCode("ldelema", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 143, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_I1 = new OpCode("ldelem.i1", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 144, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_U1 = new OpCode("ldelem.u1", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 145, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_I2 = new OpCode("ldelem.i2", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 146, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_U2 = new OpCode("ldelem.u2", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 147, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_I4 = new OpCode("ldelem.i4", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 148, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_U4 = new OpCode("ldelem.u4", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 149, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_I8 = new OpCode("ldelem.i8", StackBehavior.Popref_popi, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 150, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_I = new OpCode("ldelem.i", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 151, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_R4 = new OpCode("ldelem.r4", StackBehavior.Popref_popi, StackBehavior.Pushr4, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 152, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_R8 = new OpCode("ldelem.r8", StackBehavior.Popref_popi, StackBehavior.Pushr8, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 153, FlowControl.Next, false, -1);

        public static readonly OpCode Ldelem_Ref = new OpCode("ldelem.ref", StackBehavior.Popref_popi, StackBehavior.Pushref, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 154, FlowControl.Next, false, -1);

        /// <summary>
        /// Element stores pop the array, the index and the value, for −3. As with the stind family,
        /// the value pop follows the width: popi8 for i8, popr4, popr8, and popref for references.
        /// </summary>
        public static readonly OpCode Stelem_I = new OpCode("stelem.i", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 155, FlowControl.Next, false, -3);

        public static readonly OpCode Stelem_I1 = new OpCode("stelem.i1", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 156, FlowControl.Next, false, -3);

        public static readonly OpCode Stelem_I2 = new OpCode("stelem.i2", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 157, FlowControl.Next, false, -3);

        public static readonly OpCode Stelem_I4 = new OpCode("stelem.i4", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 158, FlowControl.Next, false, -3);

        public static readonly OpCode Stelem_I8 = new OpCode("stelem.i8", StackBehavior.Popref_popi_popi8, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 159, FlowControl.Next, false, -3);

        public static readonly OpCode Stelem_R4 = new OpCode("stelem.r4", StackBehavior.Popref_popi_popr4, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 160, FlowControl.Next, false, -3);

        public static readonly OpCode Stelem_R8 = new OpCode("stelem.r8", StackBehavior.Popref_popi_popr8, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 161, FlowControl.Next, false, -3);

        public static readonly OpCode Stelem_Ref = new OpCode("stelem.ref", StackBehavior.Popref_popi_popref, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 1, 255, 162, FlowControl.Next, false, -3);

        /// <summary>
        /// The generic ldelem and stelem take the element type from the InlineType token instead of
        /// the opcode. That is why they use the untyped Push1 and pop1 kinds.
        /// </summary>
        public static readonly OpCode Ldelem = new OpCode("ldelem", StackBehavior.Popref_popi, StackBehavior.Push1, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 163, FlowControl.Next, false, -1);

        public static readonly OpCode Stelem = new OpCode("stelem", StackBehavior.Popref_popi_pop1, StackBehavior.Push0, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 164, FlowControl.Next, false, -3);

        public static readonly OpCode Unbox_Any = new OpCode("unbox.any", StackBehavior.Popref, StackBehavior.Push1, OperandType.InlineType, OpCodeType.Objmodel, 1, 255, 165, FlowControl.Next, false, 0);

        /// <summary>
        /// Bytes 166–178 have no entry; the signed checked conversions start at 179. In CIL they
        /// fail when the value does not fit the target: conv.ovf.u1 of −1 fails, while conv.ovf.u1
        /// of 255 gives 255.
        /// </summary>
        public static readonly OpCode Conv_Ovf_I1 = new OpCode("conv.ovf.i1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 179, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U1 = new OpCode("conv.ovf.u1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 180, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I2 = new OpCode("conv.ovf.i2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 181, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U2 = new OpCode("conv.ovf.u2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 182, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I4 = new OpCode("conv.ovf.i4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 183, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U4 = new OpCode("conv.ovf.u4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 184, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I8 = new OpCode("conv.ovf.i8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 185, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U8 = new OpCode("conv.ovf.u8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 186, FlowControl.Next, false, 0);

        /// <summary>
        /// Pops a typed reference and pushes the address it holds (Pushi), after checking its type
        /// against the InlineType token.
        /// </summary>
        public static readonly OpCode Refanyval = new OpCode("refanyval", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineType, OpCodeType.Primitive, 1, 255, 194, FlowControl.Next, false, 0);

        /// <summary>
        /// Leaves the float in place, for a change of 0, and throws in CIL if the value is NaN or
        /// infinite. For 1.5 the stack looks the same afterwards; for NaN execution leaves through
        /// an exception.
        /// </summary>
        public static readonly OpCode Ckfinite = new OpCode("ckfinite", StackBehavior.Pop1, StackBehavior.Pushr8, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 195, FlowControl.Next, false, 0);

        /// <summary>
        /// Pops an address and pushes a typed reference built from it and the InlineType token, so
        /// the change is 0.
        /// </summary>
        public static readonly OpCode Mkrefany = new OpCode("mkrefany", StackBehavior.Popi, StackBehavior.Push1, OperandType.InlineType, OpCodeType.Primitive, 1, 255, 198, FlowControl.Next, false, 0);

        /// <summary>
        /// InlineTok accepts a type, method or field token. The runtime handle pushed for it is
        /// tagged Pushi (+1).
        /// </summary>
        public static readonly OpCode Ldtoken = new OpCode("ldtoken", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineTok, OpCodeType.Primitive, 1, 255, 208, FlowControl.Next, false, 1);

        /// <summary>
        /// Truncates to the low 16 bits without checking: conv.u2 of 70000 gives 70000 − 65536 =
        /// 4464. It sits at byte 209, just ahead of conv.u1 at 210.
        /// </summary>
        public static readonly OpCode Conv_U2 = new OpCode("conv.u2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 209, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_U1 = new OpCode("conv.u1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 210, FlowControl.Next, false, 0);

        /// <summary>
        /// conv.i and conv.u yield a native-size integer tagged Pushi, the same tag as 32-bit
        /// values. The table does not record the native width.
        /// </summary>
        public static readonly OpCode Conv_I = new OpCode("conv.i", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 211, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_I = new OpCode("conv.ovf.i", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 212, FlowControl.Next, false, 0);

        public static readonly OpCode Conv_Ovf_U = new OpCode("conv.ovf.u", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 213, FlowControl.Next, false, 0);

        /// <summary>
        /// Same −1 change as add, but in CIL overflow raises an exception. add.ovf of 2147483647
        /// and 1 fails, where add wraps to −2147483648. The .un forms check against the unsigned
        /// range instead.
        /// </summary>
        public static readonly OpCode Add_Ovf = new OpCode("add.ovf", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 214, FlowControl.Next, false, -1);

        public static readonly OpCode Add_Ovf_Un = new OpCode("add.ovf.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 215, FlowControl.Next, false, -1);

        public static readonly OpCode Mul_Ovf = new OpCode("mul.ovf", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 216, FlowControl.Next, false, -1);

        public static readonly OpCode Mul_Ovf_Un = new OpCode("mul.ovf.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 217, FlowControl.Next, false, -1);

        public static readonly OpCode Sub_Ovf = new OpCode("sub.ovf", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 218, FlowControl.Next, false, -1);

        public static readonly OpCode Sub_Ovf_Un = new OpCode("sub.ovf.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 219, FlowControl.Next, false, -1);

        /// <summary>
        /// Return flow with the flag true: endfinally ends a finally or fault handler. Control then
        /// goes wherever the pending leave or exception directs, not to the next instruction.
        /// </summary>
        public static readonly OpCode Endfinally = new OpCode("endfinally", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 220, FlowControl.Return, true, 0);

        /// <summary>
        /// Branch flow with the flag true, like br, using the four-byte offset; leave.s next uses
        /// the one-byte offset. In CIL, leave also empties the evaluation stack and runs any
        /// finally blocks it exits on the way to the target.
        /// </summary>
        public static readonly OpCode Leave = new OpCode("leave", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineBrTarget, OpCodeType.Primitive, 1, 255, 221, FlowControl.Branch, true, 0);

        public static readonly OpCode Leave_S = new OpCode("leave.s", StackBehavior.Pop0, StackBehavior.Push0, OperandType.ShortInlineBrTarget, OpCodeType.Primitive, 1, 255, 222, FlowControl.Branch, true, 0);

        /// <summary>
        /// Stores a native-size integer through an address (−2). Byte 223 places it after leave.s
        /// rather than beside the other stind entries at 81–87.
        /// </summary>
        public static readonly OpCode Stind_I = new OpCode("stind.i", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 223, FlowControl.Next, false, -2);

        public static readonly OpCode Conv_U = new OpCode("conv.u", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 1, 255, 224, FlowControl.Next, false, 0);

        /// <summary>
        /// Prefix7 through prefixref fill bytes 248–255 with the Nternal category and Meta flow.
        /// Each records Pop0, Push0 and a change of 0.
        /// </summary>
        public static readonly OpCode Prefix7 = new OpCode("prefix7", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 248, FlowControl.Meta, false, 0);

        public static readonly OpCode Prefix6 = new OpCode("prefix6", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 249, FlowControl.Meta, false, 0);

        public static readonly OpCode Prefix5 = new OpCode("prefix5", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 250, FlowControl.Meta, false, 0);

        public static readonly OpCode Prefix4 = new OpCode("prefix4", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 251, FlowControl.Meta, false, 0);

        public static readonly OpCode Prefix3 = new OpCode("prefix3", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 252, FlowControl.Meta, false, 0);

        public static readonly OpCode Prefix2 = new OpCode("prefix2", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 253, FlowControl.Meta, false, 0);

        /// <summary>
        /// prefix1 carries 254, the same value every two-byte entry below holds as its first byte.
        /// A reader that meets 254 must take one more byte to pick the entry: 254 followed by 1 is
        /// ceq.
        /// </summary>
        public static readonly OpCode Prefix1 = new OpCode("prefix1", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 254, FlowControl.Meta, false, 0);

        public static readonly OpCode Prefixref = new OpCode("prefixref", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Nternal, 1, 255, 255, FlowControl.Meta, false, 0);

        /// <summary>
        /// First of the two-byte instructions: in the stream, 254 then 0. It pushes a handle to the
        /// variable argument list, tagged Pushi (+1).
        /// </summary>
        public static readonly OpCode Arglist = new OpCode("arglist", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 0, FlowControl.Next, false, 1);

        /// <summary>
        /// Comparisons pop two and push an int32 of 0 or 1, for −1; ceq of 3 and 3 pushes 1. cgt.un
        /// and clt.un compare integers as unsigned and yield 1 when floats are unordered.
        /// </summary>
        public static readonly OpCode Ceq = new OpCode("ceq", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 1, FlowControl.Next, false, -1);

        public static readonly OpCode Cgt = new OpCode("cgt", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 2, FlowControl.Next, false, -1);

        public static readonly OpCode Cgt_Un = new OpCode("cgt.un", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 3, FlowControl.Next, false, -1);

        public static readonly OpCode Clt = new OpCode("clt", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 4, FlowControl.Next, false, -1);

        public static readonly OpCode Clt_Un = new OpCode("clt.un", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 5, FlowControl.Next, false, -1);

        /// <summary>
        /// ldftn pushes a function pointer for the InlineMethod token (+1). ldvirtftn also pops the
        /// object used to resolve the virtual method, so its change is 0.
        /// </summary>
        public static readonly OpCode Ldftn = new OpCode("ldftn", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineMethod, OpCodeType.Primitive, 2, 254, 6, FlowControl.Next, false, 1);

        public static readonly OpCode Ldvirtftn = new OpCode("ldvirtftn", StackBehavior.Popref, StackBehavior.Pushi, OperandType.InlineMethod, OpCodeType.Primitive, 2, 254, 7, FlowControl.Next, false, 0);

        /// <summary>
        /// The long argument and local forms use InlineVar, a two-byte index covering 0–65535,
        /// making a four-byte instruction against two for the .s forms. Second byte 8 has no entry,
        /// so ldarg starts at 9.
        /// </summary>
        public static readonly OpCode Ldarg = new OpCode("ldarg", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineVar, OpCodeType.Primitive, 2, 254, 9, FlowControl.Next, false, 1);

        public static readonly OpCode Ldarga = new OpCode("ldarga", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineVar, OpCodeType.Primitive, 2, 254, 10, FlowControl.Next, false, 1);

        public static readonly OpCode Starg = new OpCode("starg", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineVar, OpCodeType.Primitive, 2, 254, 11, FlowControl.Next, false, -1);

        public static readonly OpCode Ldloc = new OpCode("ldloc", StackBehavior.Pop0, StackBehavior.Push1, OperandType.InlineVar, OpCodeType.Primitive, 2, 254, 12, FlowControl.Next, false, 1);

        public static readonly OpCode Ldloca = new OpCode("ldloca", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineVar, OpCodeType.Primitive, 2, 254, 13, FlowControl.Next, false, 1);

        public static readonly OpCode Stloc = new OpCode("stloc", StackBehavior.Pop1, StackBehavior.Push0, OperandType.InlineVar, OpCodeType.Primitive, 2, 254, 14, FlowControl.Next, false, -1);

        /// <summary>
        /// Pops a byte count and pushes a pointer to the newly reserved block, both tagged Pushi,
        /// so the change is 0.
        /// </summary>
        public static readonly OpCode Localloc = new OpCode("localloc", StackBehavior.Popi, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 15, FlowControl.Next, false, 0);

        /// <summary>
        /// Ends a filter block by popping its int32 verdict (−1). Return flow with the flag true,
        /// because control goes back to exception dispatch rather than to the next instruction.
        /// </summary>
        public static readonly OpCode Endfilter = new OpCode("endfilter", StackBehavior.Popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 17, FlowControl.Return, true, -1);

        /// <summary>
        /// Prefixes use the Prefix category and Meta flow: they modify the instruction that follows
        /// and have no stack effect of their own. unaligned. is the only one with a one-byte
        /// operand, giving the alignment, such as 1, 2 or 4.
        /// </summary>
        public static readonly OpCode Unaligned = new OpCode("unaligned.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.ShortInlineI, OpCodeType.Prefix, 2, 254, 18, FlowControl.Meta, false, 0);

        public static readonly OpCode Volatile = new OpCode("volatile.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Prefix, 2, 254, 19, FlowControl.Meta, false, 0);

        /// <summary>
        /// tail. applies to the following call, calli or callvirt so that the callee replaces the
        /// current frame. The prefix records no pop, push or flow change of its own.
        /// </summary>
        public static readonly OpCode Tailcall = new OpCode("tail.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Prefix, 2, 254, 20, FlowControl.Meta, false, 0);

        /// <summary>
        /// Pops the address of a value type and sets it to zero for the InlineType token's type.
        /// Nothing is pushed, so the change is −1.
        /// </summary>
        public static readonly OpCode Initobj = new OpCode("initobj", StackBehavior.Popi, StackBehavior.Push0, OperandType.InlineType, OpCodeType.Objmodel, 2, 254, 21, FlowControl.Next, false, -1);

        /// <summary>
        /// constrained. names a type and applies to the next callvirt, so that the call can run on
        /// a value-type receiver without boxing it first.
        /// </summary>
        public static readonly OpCode Constrained = new OpCode("constrained.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineType, OpCodeType.Prefix, 2, 254, 22, FlowControl.Meta, false, 0);

        /// <summary>
        /// Block operations pop three native values, so each records −3. cpblk takes destination,
        /// source and size; initblk takes address, fill byte and size.
        /// </summary>
        public static readonly OpCode Cpblk = new OpCode("cpblk", StackBehavior.Popi_popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 23, FlowControl.Next, false, -3);

        public static readonly OpCode Initblk = new OpCode("initblk", StackBehavior.Popi_popi_popi, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 24, FlowControl.Next, false, -3);

        /// <summary>
        /// Throw flow, flag true, nothing popped: rethrow raises again the exception being handled,
        /// which is not on the stack. Its change is therefore 0, where throw records −1.
        /// </summary>
        public static readonly OpCode Rethrow = new OpCode("rethrow", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Objmodel, 2, 254, 26, FlowControl.Throw, true, 0);

        /// <summary>
        /// Pushes the size in bytes of the InlineType token's type, for +1.
        /// </summary>
        public static readonly OpCode Sizeof = new OpCode("sizeof", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.InlineType, OpCodeType.Primitive, 2, 254, 28, FlowControl.Next, false, 1);

        public static readonly OpCode Refanytype = new OpCode("refanytype", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.InlineNone, OpCodeType.Primitive, 2, 254, 29, FlowControl.Next, false, 0);

        /// <summary>
        /// Last two-byte entry, at second byte 30; second bytes 8, 16, 25 and 27 have no entry.
        /// readonly. applies to a following ldelema so that the address it pushes is not used for
        /// writing.
        /// </summary>
        public static readonly OpCode Readonly = new OpCode("readonly.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.InlineNone, OpCodeType.Prefix, 2, 254, 30, FlowControl.Meta, false, 0);

        /// <summary>
        /// Every field is static, so an instance holds no data of its own, and every entry is
        /// reached through the type name.
        /// </summary>
        public OpCodes()
        {
        }
    }
}
