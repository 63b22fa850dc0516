using PelvaZa.Core.CpuModel.StackMachine;

namespace PelvaZa.Core.CpuModel.IL {
	/// <summary>
	/// Represents a Common Intermediate Language (CIL) opcode.
	/// </summary>
	public class OpCode {
		/// <summary>
		/// The name of the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		internal string _stringname;

		/// <summary>
		/// The <see cref="PelvaZa.Core.CpuModel.StackMachine.StackBehavior"/> of the opcode before execution.
		/// </summary>
		internal StackBehavior _pop;

		/// <summary>
		/// The <see cref="PelvaZa.Core.CpuModel.StackMachine.StackBehavior"/> of the opcode after execution.
		/// </summary>
		internal StackBehavior _push;

		/// <summary>
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of the opcode.
		/// </summary>
		internal OperandType _operand;

		/// <summary>
		/// The <see cref="PelvaZa.Core.CpuModel.IL.OpCodeType"/> of the opcode.
		/// </summary>
		internal OpCodeType _type;

		/// <summary>
		/// The number of bytes needed to encode the opcode.
		/// </summary>
		internal int _size;

		/// <summary>
		/// The first byte of the encoded <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		internal byte _s1;

		/// <summary>
		/// The second byte of the encoded <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		internal byte _s2;

		/// <summary>
		/// The <see cref="PelvaZa.Core.CpuModel.StackMachine.FlowControl"/> of the opcode.
		/// </summary>
		internal FlowControl _ctrl;

		/// <summary>
		/// The encoding of the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		internal byte[] _encoding;

		/// <summary>
		/// Does the opcode end an unconditional jump block?
		/// </summary>
		internal bool _endsUncondJmpBlk;

		/// <summary>
		/// The net change in stack after execution of the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		internal int _stackChange;

		/// <summary>
		/// An internal constructor for creating OpCodes.
		/// </summary>
		internal OpCode(string stringname, StackBehavior pop, StackBehavior push, OperandType operand,
			OpCodeType type, int size, byte s1, byte s2, FlowControl ctrl, bool endsjmpblk, int stack) {
			this._stringname = stringname;
			this._pop = pop;
			this._push = push;
			this._operand = operand;
			this._type = type;
			this._size = size;
			this._s1 = s1;
			this._s2 = s2;
			this._ctrl = ctrl;
			this._endsUncondJmpBlk = endsjmpblk;
			this._stackChange = stack;
			this._encoding = null;
		}

		/// <summary>
		/// Does the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/> signify the end of an unconditional jump block?
		/// </summary>
		/// <returns>
		/// <c>true</c> if so, otherwise <c>false</c>.
		/// </returns>
		internal bool EndsUncondJmpBlk() { return _endsUncondJmpBlk; }

		/// <summary>
		/// Gets the net change to stack that execution of the instruction represents.
		/// </summary>
		public int StackChange {
			get { return _stackChange; }
		}

		/// <summary>
		/// Gets the <see cref="PelvaZa.Core.CpuModel.IL.OperandType"/> of the opcode.
		/// </summary>
		public OperandType OperandType {
			get { return _operand; }
		}

		/// <summary>
		/// Gets the <see cref="PelvaZa.Core.CpuModel.StackMachine.FlowControl"/> of the opcode.
		/// </summary>
		public FlowControl FlowControl {
			get { return _ctrl;	}
		}

		/// <summary>
		/// Gets the <see cref="PelvaZa.Core.CpuModel.IL.OpCodeType"/> of the opcode.
		/// </summary>
		public OpCodeType OpCodeType {
			get { return _type; }
		}

		/// <summary>
		/// Gets the <see cref="PelvaZa.Core.CpuModel.StackMachine.StackBehavior"/> of the opcode before execution.
		/// </summary>
		public StackBehavior StackBehaviorPop {
			get { return _pop; }
		}

		/// <summary>
		/// Gets the <see cref="PelvaZa.Core.CpuModel.StackMachine.StackBehavior"/> of the opcode after execution.
		/// </summary>
		public StackBehavior StackBehaviorPush {
			get { return _push; }
		}

		/// <summary>
		/// Gets the number of bytes required to encode the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		public int Size {
			get { return _size; }
		}
		
		/// <summary>
		/// Gets the short value of the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		public short Value {
			get {
				// Two-byte opcodes join both bytes with the first byte high. One-byte opcodes use
				// only the second byte, so the value of a one-byte opcode ignores _s1.
				if (_size == 2) return (short)(_s1 << 8 | _s2);
				else return (short)_s2;
			}
		}

		/// <summary>
		/// Gets the name of the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		public string Name {
			get { return this._stringname; }
		}

		/// <summary>
		/// Is an object the same as the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>?
		/// </summary>
		/// <returns>
		/// <c>true</c> if so, otherwise <c>false</c> if the object is not a valid
		/// <c>OpCode</c> or does not equal the <c>OpCode</c>.
		/// </returns>
		public override bool Equals(object obj) {
			// Two opcodes count as equal when both encoding bytes match; the name, the stack
			// behaviour and the operand type are not compared.
			if (obj is OpCode && _s1 == (obj as OpCode)._s1 && _s2 == (obj as OpCode)._s2) return true;
			return false;
		}

		/// <summary>
		/// Gets the hash code of the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		/// <returns>
		/// Returns the hash code of the string representation of the <c>OpCode</c>.
		/// </returns>
		public override int GetHashCode() {
			// The hash comes from the name, while equality compares the encoding bytes, so two
			// equal opcodes hash alike only if they share a name.
			return _stringname.GetHashCode();
		}

		/// <summary>
		/// Gets the string representation of the <see cref="PelvaZa.Core.CpuModel.IL.OpCode"/>.
		/// </summary>
		/// <returns>
		/// The string representation of the <c>OpCode</c>.
		/// </returns>
		public override string ToString() { return this._stringname; }

		/// <summary>
		/// Gets the encoding for the <c>OpCode</c>.
		/// </summary>
		public byte[] Encoding {
			get {
				// The encoding is looked up on first use and then cached. The lookup is not
				// synchronized, so concurrent first calls may each perform it.
				if (_encoding==null){
					_encoding = global::PelvaZa.Core.CpuModel.IL.OpcodeEncodings.LookupEncoding(this);				
				}
				return _encoding;
			}
		}
	}
}
