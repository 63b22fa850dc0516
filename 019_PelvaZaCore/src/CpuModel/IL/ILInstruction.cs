using System;
using PelvaZa.Core.Metadata;
using PelvaZa.Core.CpuModel.StackMachine;

namespace PelvaZa.Core.CpuModel.IL {
	/// <summary>
	/// Represents an IL instruction.
	/// </summary>
	public class ILInstruction {
		/// <summary>
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> of the instruction.
		/// </summary>
		protected OpCode _opcode;

		/// <summary>
		/// A simple native <c>int</c> used to store various types of data.
		/// </summary>
		protected int _i;

		/// <summary>
		/// An <c>object</c> reference used to store various types of data.
		/// </summary>
		protected object _o;

		/// <summary>
		/// An array of native integers.
		/// </summary>
		private int[] _alArg;

		/// <summary>
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> of the instruction.
		/// </summary>
		public OpCode OpCode {
			get { return _opcode; }
			set { _opcode = value; }
		}

		/// <summary>
		/// Computes the evaluation-stack depth after this instruction from the depth before it,
		/// adding the opcode's fixed net change and, for variable pop or push opcodes, a correction
		/// taken from the method signature in the operand.
		/// </summary>
		public void ComputeStackChange(ref int iDepth) {
			// Leave, leave.s and ret empty the evaluation stack, so the depth is reset to zero
			// instead of being adjusted.
			if (
			(_opcode.Value == OpCodes.Leave.Value)
			|| (_opcode.Value == OpCodes.Leave_S.Value)
			|| (_opcode.Value == OpCodes.Ret.Value)) {
				iDepth = 0;
				return;
			}
			// Starts from the opcode's fixed net change; for call-like opcodes this is only the
			// base before the signature correction below.
			int _iStackChange = _opcode.StackChange;
			Signature _method = null;
			// The signature is looked for in a fixed order: a Method operand, then a MemberRef,
			// then a MethodSpec, and finally a bare Signature as used by calli.
			Method _m1 = this._o as Method;
			if (_m1 != null)
				_method = _m1.MethodSig;
			if (_method == null) {
				MemberRef _m2 = this._o as MemberRef;
				if (_m2 != null)
					_method = _m2.MethodSig;
			}

			if (_method == null) {
				MethodSpec _m3 = this._o as MethodSpec;
				// A MethodSpec points at its generic method through either a MemberRef or a
				// Method; the MemberRef is tried first.
				if (_m3 != null)
					if (_m3.MemberRef != null)
						_method = _m3.MemberRef.MethodSig;
					else if (_m3.Method != null)
						_method = _m3.Method.MethodSig;
			}

			if (_method == null)
				_method = this._o as Signature;

			// A variable-pop opcode removes one stack slot per declared parameter.
			if ((_opcode.StackBehaviorPop == StackBehavior.Varpop)
			&& _method != null) {
				// The parameter count is subtracted in long arithmetic and then narrowed back to
				// int; with a base change of 0 and three parameters the change becomes -3.
				_iStackChange = (int)((long)_iStackChange - _method.ParamList.Count);
				// An instance method also pops its 'this' reference, except for newobj and newarr,
				// which create the object instead of taking it from the stack.
				if ((_method.HasThis)
				&& (_opcode.Value != OpCodes.Newobj.Value) && (_opcode.Value != OpCodes.Newarr.Value))
					--_iStackChange;
			}
			// A variable-push opcode pushes one slot when the signature declares a non-void return
			// type. A variable-push opcode whose operand yields no signature keeps the base change.
			if (_opcode.StackBehaviorPush == StackBehavior.Varpush
			&& _method != null
			&& _method.RetType.RetType
			&& _method.RetType.Type.ElType != ElementType.ElementTypes.Void)
				++_iStackChange;
			// With a depth of 5, a base change of 0, two parameters, an instance target and a
			// non-void return, the depth becomes 5 - 2 - 1 + 1 = 3.
			iDepth += _iStackChange;
		}

		/// <summary>
		/// An unsigned byte operand.
		/// </summary>
		public byte UInt8 {
			// UInt8, Int8, UInt16, Int16, UInt32 and Int32 all share _i, so setting one overwrites
			// the others, and reading a narrower view truncates the stored value.
			get { return (byte)this._i; }
			set { this._i = (int)value; }
		}

		/// <summary>
		/// A signed byte operand.
		/// </summary>
		public sbyte Int8 {
			get { return (sbyte)this._i; }
			set { this._i = (int)value; }
		}

		/// <summary>
		/// An unsigned two-byte operand.
		/// </summary>
		public ushort UInt16 {
			get { return (ushort)this._i; }
			set { this._i = (int)value; }
		}

		/// <summary>
		/// A two-byte signed operand.
		/// </summary>
		public short Int16 {
			get { return (short)this._i; }
			set { this._i = (int)value; }
		}

		public uint UInt32 {
			// The unchecked casts keep the bit pattern, so 0xFFFFFFFF is stored as -1 and is read
			// back as 0xFFFFFFFF.
			get { return unchecked((uint)this._i); }
			set { this._i = unchecked((int)value); }
		}

		/// <summary>
		/// A four-byte signed operand.
		/// </summary>
		public int Int32 {
			get { return this._i; }
			set { this._i = value; }
		}

		/// <summary>
		/// An unsigned eight-byte operand.
		/// </summary>
		public ulong UInt64 {
			// Eight-byte and floating-point operands are boxed into _o, which they share with the
			// reference operands. Unboxing needs the exact stored type, so reading Int64 after
			// UInt64 was set throws InvalidCastException.
			get { return (ulong)this._o; }
			set { this._o = value; }
		}

		/// <summary>
		/// An eight-byte signed operand.
		/// </summary>
		public long Int64 {
			get { return (long)this._o; }
			set { this._o = value; }
		}

		/// <summary>
		/// A floating point, single-precision (4-bytes) operand.
		/// </summary>
		public float Float {
			get { return (float)this._o; }
			set { this._o = value; }
		}

		/// <summary>
		/// A floating point, double-precision (8-bytes) operand.
		/// </summary>
		public double Double {
			get { return (double)this._o; }
			set { this._o = value; }
		}

		/// <summary>
		/// An array of <c>int</c>s operand.
		/// </summary>
		public int[] AInt32 {
			// Switch targets are kept in their own field, so setting an _o-based operand leaves
			// them unchanged.
			get { return _alArg; }
			set { _alArg = value; }
		}

		/// <summary>
		/// A Branch operand, which represents another <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/>
		/// instruction.
		/// </summary>
		public ILInstruction BranchTarget {
			get { return (ILInstruction)_o; }
			set {
				// Giving a short-branch opcode an instruction as its target switches it to the
				// long-branch form. The short form's one-byte offset may be too small for a target
				// that is only resolved later.
				if (this._opcode.OperandType == OperandType.ShortInlineBrTarget)
					this._opcode = OpcodeEncodings.LookupLongBranchCode(this._opcode);
				this._o = value;
			}
		}

		/// <summary>
		/// An array of <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/>s.
		/// </summary>
		public ILInstruction[] BranchTargets {
			// The getter throws InvalidCastException when _o holds some other kind of operand.
			get { return (ILInstruction[])_o; }
			set { _o = value; }
		}

		/// <summary>
		/// A branch target as a short operand.
		/// </summary>
		public sbyte ShortBranchTarget {
			// Short and long branch offsets share _i with the integer operands.
			get { return Int8; }
			set { Int8 = value; }
		}

		/// <summary>
		/// A branch target as a long operand.
		/// </summary>
		public int LongBranchTarget {
			get { return Int32; }
			set { Int32 = value; }
		}

		/// <summary>
		/// A type definition, used by <c>castclass</c>, <c>box</c>, <c>ldtoken</c>, <c>ldelem</c>,
		/// <c>stelem</c>, <c>newarr</c>, <c>unbox.any</c>, <c>refanyval</c>, <c>mkrefany</c>, and
		/// <c>newobj</c> instructions.
		/// </summary>
		public PelvaZa.Core.Metadata.TypeDef TypeDef {
			get {
				// The typed metadata getters return null when _o holds some other operand kind.
				// Write relies on this to find which kind of operand is present.
				if (this._o is PelvaZa.Core.Metadata.TypeDef)
					return (PelvaZa.Core.Metadata.TypeDef)this._o;
				else
					return null;
			}
			set { this._o = value; }
		}

		/// <summary>
		/// A type reference, used by <c>castclass</c>, <c>box</c>, <c>ldtoken</c>, <c>ldelem</c>,
		/// <c>stelem</c>, <c>newarr</c>, <c>unbox.any</c>, <c>refanyval</c>, <c>mkrefany</c>, and
		/// <c>newobj</c> instructions.
		/// </summary>
		public PelvaZa.Core.Metadata.TypeRef TypeRef {
			get {
				if (this._o is PelvaZa.Core.Metadata.TypeRef)
					return (PelvaZa.Core.Metadata.TypeRef)this._o;
				else
					return null;
			}
			set { this._o = value; }
		}

		/// <summary>
		/// A type specification, used by <c>castclass</c>, <c>box</c>, <c>ldtoken</c>, <c>ldelem</c>,
		/// <c>stelem</c>, <c>newarr</c>, <c>unbox.any</c>, <c>refanyval</c>, <c>mkrefany</c>, and
		/// <c>newobj</c> instructions.
		/// </summary>
		public PelvaZa.Core.Metadata.TypeSpec TypeSpec {
			get {
				if (this._o is PelvaZa.Core.Metadata.TypeSpec)
					return (PelvaZa.Core.Metadata.TypeSpec)this._o;
				else
					return null;
			}
			set { this._o = value; }
		}

		/// <summary>
		/// A Method, which doesn't have an equivalent in C#, but required for instructions like
		/// <c>call</c>.
		/// </summary>
		public PelvaZa.Core.Metadata.Method Method {
			get {
				if (this._o is PelvaZa.Core.Metadata.Method)
					return (PelvaZa.Core.Metadata.Method)this._o;
				else
					return null;
			}
			set { this._o = value; }
		}

		/// <summary>
		/// A Field, which doesn't have an equivalent in C#, but required for instructions like
		/// <c>ldfld</c>.
		/// </summary>
		public PelvaZa.Core.Metadata.Field Field {
			get {
				if (this._o is PelvaZa.Core.Metadata.Field)
					return (PelvaZa.Core.Metadata.Field)this._o;
				else
					return null;
			}
			set { this._o = value; }
		}

		/// <summary>
		/// A member reference, used in <c>call</c> or <c>stfld</c> instructions to refer to a method or field.
		/// </summary>
		public PelvaZa.Core.Metadata.MemberRef MemberRef {
			get {
				if (this._o is PelvaZa.Core.Metadata.MemberRef)
					return (MemberRef)this._o;
				else
					return null;
			}
			set { this._o = value; }
		}

		/// <summary>
		/// A byte array of a string, used to represent a Utf-16 encoding of the string. This
        /// information is used in <c>ldstr</c> instructions.
		/// </summary>
		public byte[] Blob {
			// Unlike the typed metadata getters, Blob and Signature cast directly, so they throw
			// when _o holds some other operand kind.
			get { return (byte[])this._o; }
			set { this._o = value; }
		}

		/// <summary>
		/// A function pointer signature, used in <c>calli</c> instructions.
		/// </summary>
		public PelvaZa.Core.Metadata.Signature Signature {
			get { return (PelvaZa.Core.Metadata.Signature)this._o; }
			set { this._o = value; }
		}

		/// <summary>
		/// A method specification, found in <c>call</c> instructions when calling a generic method.
		/// </summary>
		public PelvaZa.Core.Metadata.MethodSpec MethodSpec {
			get {
				if (this._o is PelvaZa.Core.Metadata.MethodSpec)
					return (PelvaZa.Core.Metadata.MethodSpec)this._o;
				else
					return null;
			}
			set { this._o = value; }
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <remarks>
		/// If this constructor is used, the instruction has no operand.
		/// </remarks>
		public ILInstruction(OpCode opcode) { this._opcode = opcode; }

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and up to one byte operand.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="bArg">
		/// Operand as a single byte value, for an instruction having a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.ShortInlineI"/>, <see cref="PelvaZa.Core.CpuModel.IL.OperandType.ShortInlineVar"/>, or
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.ShortInlineBrTarget"/>.
		/// </param>
		public ILInstruction(OpCode opcode, byte bArg) {
			this._opcode = opcode;
			this.UInt8 = bArg;
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and a signed byte operand.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="sbArg">
		/// Operand as a single byte value, for an instruction having a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.ShortInlineI"/>, <see cref="PelvaZa.Core.CpuModel.IL.OperandType.ShortInlineVar"/>, or
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.ShortInlineBrTarget"/>.
		/// </param>
		public ILInstruction(OpCode opcode, sbyte sbArg) {
			this._opcode = opcode;
			this.Int8 = sbArg;
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and up to two byte operands.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="uiArg">
		/// Operand as two byte value, for an instruction having a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineVar"/>.
		/// </param>
		public ILInstruction(OpCode opcode, ushort uiArg) {
			this._opcode = opcode;
			this.UInt16 = uiArg;
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and up to four byte operands.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="ulArg">
		/// An unsigned four byte value.
		/// </param>
		/// <remarks>
		/// This value is used as a raw operand.
		/// </remarks>
		public ILInstruction(OpCode opcode, uint ulArg) {
			this._opcode = opcode;
			this.UInt32 = ulArg;
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and up to four byte operands.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="lArg">
		/// A signed four byte value used as a raw operand, or used as a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineBrTarget"/>.
		/// </param>
		/// <remarks>
		/// This value is used as a branch target, raw operand, metadata token, or function pointer, depending on the
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of the instruction.
		/// </remarks>
		public ILInstruction(OpCode opcode, int lArg) {
			this._opcode = opcode;
			this.Int32 = lArg;
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and up to eight-byte operands.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="llArg">
		/// A signed eight byte value.
		/// </param>
		public ILInstruction(OpCode opcode, long llArg) {
			this._opcode = opcode;
			this.Int64 = llArg;
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and up to eight-byte operands.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="flArg">
		/// A single-precision, floating point raw operand.
		/// </param>
		public ILInstruction(OpCode opcode, float flArg) {
			this._opcode = opcode;
			this.Float = flArg;
		}

		/// <summary>
		/// Creates a new <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and up to eight-byte operands.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="fllArg">
		/// A double-precision, floating point raw operand.
		/// </param>
		public ILInstruction(OpCode opcode, double fllArg) {
			this._opcode = opcode;
			this.Double = fllArg;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and array of branch instructions.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="alArg">
		/// An array of 4-byte (<c>int</c>) operands, representing switch target positions.
		/// </param>
		public ILInstruction(OpCode opcode, int[] alArg) {
			this._opcode = opcode;
			this.AInt32 = alArg;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and a <see cref="PelvaZa.Core.Metadata.TypeDef"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineTok"/>.
		/// </param>
		/// <param name="typedef">
		/// A <see cref="PelvaZa.Core.Metadata.TypeDef"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.TypeDef typedef) {
			this._opcode = opcode;
			this.TypeDef = typedef;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and a <see cref="PelvaZa.Core.Metadata.TypeRef"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineTok"/>.
		/// </param>
		/// <param name="typeref">
		/// A <see cref="PelvaZa.Core.Metadata.TypeRef"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.TypeRef typeref) {
			this._opcode = opcode;
			this.TypeRef = typeref;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and a <see cref="PelvaZa.Core.Metadata.TypeSpec"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineTok"/>.
		/// </param>
		/// <param name="typespec">
		/// A <see cref="PelvaZa.Core.Metadata.TypeSpec"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.TypeSpec typespec) {
			this._opcode = opcode;
			this.TypeSpec = typespec;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> and a
		/// <see cref="PelvaZa.Core.Metadata.Method"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineMethod"/> or <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineTok"/>.
		/// </param>
		/// <param name="method">
		/// A <see cref="PelvaZa.Core.Metadata.Method"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.Method method) {
			// Method, Field and MemberRef operands are rejected when null. The other reference
			// constructors accept null.
			if (method == null)
				throw (new InvalidILException(MessageTable.Messages.InvalidILOperand));
			this._opcode = opcode;
			this.Method = method;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and a <see cref="PelvaZa.Core.Metadata.Field"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineField"/> or <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineTok"/>.
		/// </param>
		/// <param name="field">
		/// A <see cref="PelvaZa.Core.Metadata.Field"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.Field field) {
			if (field == null)
				throw (new InvalidILException(MessageTable.Messages.InvalidILOperand));
			this._opcode = opcode;
			this.Field = field;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and a <see cref="PelvaZa.Core.Metadata.MemberRef"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineTok"/>, <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineField"/>,
		/// or <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineMethod"/>.
		/// </param>
		/// <param name="memberref">
		/// A <see cref="PelvaZa.Core.Metadata.MemberRef"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.MemberRef memberref) {
			if (memberref == null)
				throw (new InvalidILException(MessageTable.Messages.InvalidILOperand));
			this._opcode = opcode;
			this.MemberRef = memberref;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and a <see cref="PelvaZa.Core.Metadata.Signature"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineSig"/>.
		/// </param>
		/// <param name="sig">
		/// A <see cref="PelvaZa.Core.Metadata.Signature"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.Signature sig) {
			this._opcode = opcode;
			this.Signature = sig;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> and
		/// a <see cref="PelvaZa.Core.Metadata.MethodSpec"/> reference.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineMethod"/>.
		/// </param>
		/// <param name="methodspec">
		/// A <see cref="PelvaZa.Core.Metadata.MethodSpec"/> to be resolved to a <see cref="PelvaZa.Core.Metadata.Token"/>.
		/// </param>
		public ILInstruction(OpCode opcode, PelvaZa.Core.Metadata.MethodSpec methodspec) {
			this._opcode = opcode;
			this.MethodSpec = methodspec;
		}

		/// <summary>
		/// Creates a new instruction using the specified <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>
		/// and an UTF-16, encoded string.
		/// </summary>
		/// <param name="opcode">
		/// A <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> supporting a <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of
		/// <see cref="PelvaZa.Core.CpuModel.IL.OperandType.InlineString"/>.
		/// </param>
		/// <param name="blob">
		/// A UTF-16 blob to be resolved to a user string token.
		/// </param>
		public ILInstruction(OpCode opcode, byte[] blob) {
			this._opcode = opcode;
			this.Blob = blob;
		}

		/// <summary>
		/// A basic <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> constructor.
		/// </summary>
		/// <param name="opcode">
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> for the instruction.
		/// </param>
		/// <param name="il">
		/// <see cref="PelvaZa.Core.CpuModel.IL.ILInstruction"/> used as a branch target.
		/// </param>
		public ILInstruction(OpCode opcode, ILInstruction il) {
			this._opcode = opcode;
			this.BranchTarget = il;
		}

		/// <returns>
		/// The size of the encoded instruction in bytes.
		/// </returns>
		public uint GetSize() {
			// Size is the opcode's encoded length plus the operand width implied by the operand
			// type, and it has to match the byte count Write emits.
			uint iSize = 0U;
			iSize += (uint)this._opcode.Encoding.Length;

			switch (this._opcode.OperandType) {
				case OperandType.InlineNone:
					break;
				case OperandType.ShortInlineBrTarget:
				case OperandType.ShortInlineI:
				case OperandType.ShortInlineVar:
					++iSize;
					break;
				case OperandType.InlineVar:
					iSize += 2;
					break;
				case OperandType.InlineField:
				case OperandType.InlineBrTarget:
				case OperandType.InlineI:
				case OperandType.InlineMethod:
				case OperandType.InlineSig:
				case OperandType.InlineString:
				case OperandType.InlineTok:
				case OperandType.InlineType:
				case OperandType.ShortInlineR:
					iSize += 4;
					break;
				case OperandType.InlineI8:
				case OperandType.InlineR:
					iSize += 8;
					break;
				case OperandType.InlineSwitch:
					// A switch operand is a 4-byte count followed by one 4-byte offset per target;
					// three targets take 4 + 12 = 16 bytes. A null switch array throws here.
					iSize += (uint)(4 + 4 * this.AInt32.Length);
					break;
				default:
					break;
			}
			return iSize;
		}

		/// <returns>
		/// Simply return the operand as an <see cref="System.Int32"/>.
		/// </returns>
		public int GetInt32() { return Int32; }

		/// <summary>
		/// An array of <see cref="System.Int32"/>s.
		/// </summary>
		public int[] SwitchOperand {
			get { return AInt32; }
			set { this.AInt32 = value; }
		}

		/// <summary>
		/// The same as <see cref="UInt8"/> but represented as an unsigned <see cref="System.Byte"/>.
		/// </summary>
		public byte ShortOrdinal {
			get { return UInt8; }
		}

		/// <summary>
		/// The same as <see cref="UInt16"/> but represented as an unsigned <see cref="System.UInt16"/>.
		/// </summary>
		public ushort LongOrdinal {
			get { return UInt16; }
		}

		/// <summary>
		/// Used during #~ stream metadata serialization to write an operand.
		/// </summary>
		/// <param name="heapUS">
		/// The <see cref="PelvaZa.Core.Metadata.BlobHeap"/> US stream.
		/// </param>
		/// <param name="standalonesig">
		/// The <see cref="PelvaZa.Core.Metadata.StandAloneSig"/> table of the #~ stream.
		/// </param>
		/// <param name="typespecs">
		/// The <see cref="PelvaZa.Core.Metadata.TypeSpecs"/> table of the #~ stream.
		/// </param>
		/// <param name="methodspecs">
		/// The <see cref="PelvaZa.Core.Metadata.MethodSpecs"/> table of the #~ stream.
		/// </param>
		/// <param name="writer">
		/// The <see cref="System.IO.BinaryWriter"/> used to output metadata.
		/// </param>
		public void Write(BlobHeap heapUS, StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs, System.IO.BinaryWriter writer) {
			// The opcode bytes are written first, then the operand in the layout chosen by the
			// operand type.
			writer.Write(_opcode.Encoding);
			switch (this._opcode.OperandType) {
				case OperandType.InlineBrTarget:
				case OperandType.InlineI:
					writer.Write(Int32);
					break;
				case OperandType.InlineMethod:
					// Method and field operands that already have rows are written by their
					// existing Rid. MethodSpec, TypeSpec and Signature operands are instead
					// inserted into their tables to get a row id.
					if (Method != null) {
						new Token(MetadataTables.Method, Method.Rid).Write(writer);
						break;
					} else if (MemberRef != null) {
						new Token(MetadataTables.MemberRef, MemberRef.Rid).Write(writer);
						break;
					} else if (MethodSpec != null) {
						new Token(MetadataTables.MethodSpec, methodspecs.Insert(MethodSpec, true)).Write(writer);
						break;
					} else break;
				case OperandType.InlineField:
					if (Field != null) {
						new Token(MetadataTables.Field, Field.Rid).Write(writer);
						break;
					} else if (MemberRef != null) {
						new Token(MetadataTables.MemberRef, MemberRef.Rid).Write(writer);
						break;
					} else break;
				case OperandType.InlineSig:
					new Token(MetadataTables.StandAloneSig, standalonesig.Insert(Signature, true)).Write(writer);
					break;
				case OperandType.InlineString:
					// The string blob is added to the US heap, and its heap offset is written as a
					// user-string token.
					writer.Write(Token.ToUserStringToken(heapUS.InsertBlob(Blob)));
					break;
				case OperandType.InlineTok:
					// For ldtoken, types are tried first, then fields, then methods. Only one of
					// these can match because they all share _o.
					if (TypeDef != null) {
						new Token(MetadataTables.TypeDef, TypeDef.Rid).Write(writer);
						break;
					} else if (TypeRef != null) {
						new Token(MetadataTables.TypeRef, TypeRef.Rid).Write(writer);
						break;
					} else if (TypeSpec != null) {
						new Token(MetadataTables.TypeSpec, typespecs.Insert(TypeSpec, true)).Write(writer);
						break;
					} else if (Field != null) {
						new Token(MetadataTables.Field, Field.Rid).Write(writer);
						break;
					} else if (Method != null) {
						new Token(MetadataTables.Method, Method.Rid).Write(writer);
						break;
					} else if (MemberRef != null) {
						new Token(MetadataTables.MemberRef, MemberRef.Rid).Write(writer);
						break;
					} else if (MethodSpec != null) {
						new Token(MetadataTables.MethodSpec, methodspecs.Insert(MethodSpec, true)).Write(writer);
						break;
					} else break;
				case OperandType.InlineType:
					if (TypeDef != null) {
						new Token(MetadataTables.TypeDef, TypeDef.Rid).Write(writer);
						break;
					} else if (TypeRef != null) {
						new Token(MetadataTables.TypeRef, TypeRef.Rid).Write(writer);
						break;
					} else if (TypeSpec != null) {
						new Token(MetadataTables.TypeSpec, typespecs.Insert(TypeSpec, true)).Write(writer);
						break;
					} else break;
				case OperandType.InlineI8:
					writer.Write(Int64);
					break;
				case OperandType.ShortInlineR:
					writer.Write(Float);
					break;
				case OperandType.InlineR:
					writer.Write(Double);
					break;
				case OperandType.ShortInlineBrTarget:
				case OperandType.ShortInlineI:
					// Short branch offsets and short immediates are signed bytes. Short variable
					// indexes are written unsigned below.
					writer.Write(Int8);
					break;
				case OperandType.InlineVar:
					writer.Write(UInt16);
					break;
				case OperandType.ShortInlineVar:
					writer.Write(UInt8);
					break;
				case OperandType.InlineSwitch:
					uint cnt;
					// The target count is written before the offsets, matching the 4 + 4n size
					// from GetSize.
					writer.Write(cnt = (uint)AInt32.Length);
					for (uint i = 0; i < cnt; ++i) {
						writer.Write(AInt32[i]);
					}
					break;
				case OperandType.InlineNone:
				case OperandType.InlinePhi:
				default:
					break;
			}
		}
	}
}
