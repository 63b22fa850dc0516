using System;
using System.Collections;
using System.IO;

using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.CpuModel.IL
{
	/// <summary>
	/// ILBlock
	/// 
	/// A block of IL code, possibly composed of nested blocks.
	/// </summary>
	public class ILBlock : IEnumerable
	{
		protected MethodBody _methodbody;
		/// <summary>
		/// Entries are either ILInstruction or ILBlock; any other object is skipped by size, write
		/// and offset walks.
		/// </summary>
		protected ArrayList _aInstructions;  // These can be ILInstructions or ILBlocks.
		protected SEHContext _context;
		/// <summary>
		/// Start offset set by the last offset computation; stale after the tree is edited until
		/// offsets are recomputed.
		/// </summary>
		protected uint _ulOffset;
		
		public IEnumerator GetEnumerator()
		{
			return(_aInstructions.GetEnumerator());
		}

		public SEHContext SEHContext
		{
			get
			{
				return(_context);
			}
			set
			{
				_context = value;
			}
		}

		public MethodBody MethodBody
		{
			get
			{
				return(_methodbody);
			}
		}
		public int Length
		{
			get
			{
				return(_aInstructions.Count);
			}
		}
		public uint Offset
		{
			get
			{
				return(_ulOffset);
			}
		}
		public uint Size
		{
			get
			{
				return(_GetSize());
			}
		}
		public object this[int i]
		{
			get
			{
				return(_aInstructions[i]);
			}
			set
			{
				_aInstructions[i] = value;
			}
		}

		public ILBlock(MethodBody methodbody)
		{
			_aInstructions = new ArrayList();
			_context = new SEHContext();
			_ulOffset = 0;
			_methodbody = methodbody;
		}

		public ILBlock(Assembly assembly, BlobHeap heapUserStrings, StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs, ILCursor cursor, MethodBody methodbody) : this(methodbody)
		{
			while (!cursor.EOF)
			{
				ILInstruction il = cursor.GetILInstruction(_methodbody.Method, assembly, heapUserStrings, standalonesig, typespecs, methodspecs);
				Insert(il);
				cursor.Next();
			}
		}

		public void Clear()
		{
			_aInstructions.Clear();
		}

		/// <summary>
		/// Insert() wraps an ILInstruction or ILBlock in an entry at this ILBlock, effectively nesting the new entry inside this ILBlock.
		/// </summary>
		/// <param name="il"></param>
		public void Insert(object il)
		{
			_aInstructions.Add(il);
		}

		/// <summary>
		/// Insert() replaces the element at the given index with a new ILBlock holding the given ILBlock followed by that element.
		/// </summary>
		/// <param name="ilb"></param>
		/// <param name="i"></param>
		public void Insert(ILBlock ilb, int i)
		{
			// Inserting at one past the end appends rather than wrapping, since there is no
			// existing element to pair with.
			if (i == _aInstructions.Count)
			{
				Insert(ilb);
				return;
			}

			object o = _aInstructions[i];
			ILBlock block = new ILBlock(_methodbody);

			block.Insert(ilb);
			block.Insert(o);

			_aInstructions[i] = block;
		}

		/// <summary>
		/// InsertFlat() inserts an ILInstruction or ILBlock at the given offset and bumps every element of that level greater than or equal to that offset up one slot.
		/// </summary>
		/// <param name="o"></param>
		/// <param name="i"></param>
		public void InsertFlat(object o, int i)
		{
			// Grows the list by one so the shift loop below has room; equivalent to inserting at
			// i.
			_aInstructions.Add(null);

			for (int ii = _aInstructions.Count - 2; ii >= i; ii--)
			{
				_aInstructions[ii + 1] = _aInstructions[ii];
			}

			_aInstructions[i] = o;
		}

		public void DeleteInstruction(int i)
		{
			_aInstructions.RemoveAt(i);
		}

		public object GetAt(int i)
		{
			return(_aInstructions[i]);
		}
		public void SetAt(object o, int i)
		{
			_aInstructions[i] = o;
		}

		public ILInstruction GetFirstInstruction(int i)
		{
			// Empty block has no first instruction; a nonempty block is indexed without a range
			// check.
			if (_aInstructions.Count == 0)
			{
				return(null);
			}

			if (_aInstructions[i] is ILInstruction)
			{
				return((ILInstruction)_aInstructions[i]);
			}
			if (_aInstructions[i] is ILBlock)
			{
				// Drill on down
				return(((ILBlock)_aInstructions[i]).GetFirstInstruction(0));
			}

			return(null);
		}

		public ILInstruction GetLastInstruction(int i)
		{
			// No empty check here, so an empty nested block fails on index -1.
			if (_aInstructions[i] is ILInstruction)
			{
				return((ILInstruction)_aInstructions[i]);
			}
			if (_aInstructions[i] is ILBlock)
			{
				// Drill on down
				ILBlock blk = (ILBlock)_aInstructions[i];
				return(blk.GetLastInstruction(blk.Length - 1));
			}

			return(null);
		}

		protected uint _GetSize()
		{
			uint ulSize = 0;

			foreach (object o in _aInstructions)
			{
				if (o is ILInstruction)
				{
					ILInstruction il = (ILInstruction)o;
					ulSize += il.GetSize();
				}
				else if (o is ILBlock)
				{
					ILBlock block = (ILBlock)o;
					ulSize += block._GetSize();
				}
			}

			return(ulSize);
		}

		public void Write(BlobHeap heapUS, StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs, BinaryWriter writer)
		{
			// Branch operands must be turned back into byte deltas from current offsets before
			// bytes are written, or moved code would branch to stale targets.
			_UnresolveBranchTargets();
			_Write(heapUS, standalonesig, typespecs, methodspecs, writer);
		}

		public void ComputeOffsets(IDictionary hashInstruction, IDictionary hashOffset)
		{
			_ComputeOffsets(0, hashInstruction, hashOffset);
		}

		public void ResolveBranchTargets()
		{
			Hashtable hashInstruction = new Hashtable();
			Hashtable hashOffsets = new Hashtable();

			ComputeOffsets(hashInstruction, hashOffsets);
			_ResolveBranchTargets(hashOffsets, hashInstruction);
		}

		public void ReduceBranchTargets()
		{
			// Deltas are refreshed from current offsets first, so the range test below sees real
			// distances.
			_UnresolveBranchTargets();
			_ReduceBranchTargets();
		}

		/// <summary>
		/// GetBlock() is used to facilitate operations on a region of an ILBlock.
		/// First GetBlock wraps an ILBlock around all the selected IL entries.
		/// Then it returns that ILBlock so we can operate on it.
		/// </summary>
		/// <param name="ulOffset"></param>
		/// <param name="ulLength"></param>
		/// <returns></returns>
		public ILBlock GetBlock(uint ulOffset, uint ulLength, Hashtable hashInstruction)
		{
			if (ulLength == 0)
			{
				return(null);
			}

			// A request covering exactly this block returns it unchanged instead of nesting a
			// duplicate wrapper.
			if ((_ulOffset == ulOffset) && (Size == ulLength))
			{
				return(this);
			}

			// Needs offsets from a prior offset computation; hashInstruction maps each instruction
			// to its offset.
			int iFirst = _FindIndexForOffset(ulOffset, hashInstruction);
			int iLast = _FindIndexForOffset(ulOffset + ulLength - 1, hashInstruction);
			if ((iFirst == -1) || (iLast == -1))
			{
				throw new InvalidILException(MessageTable.Messages.InvalidILAddress);
			}

			// Case 1:  We are wrapping one element within a block.  Create a ILBlock object, wrap it around the IL element, and return that.
			if (iFirst == iLast)
			{
				if (_aInstructions[iFirst] is ILInstruction)
				{
					ILBlock blockNew = new ILBlock(_methodbody);
					blockNew.Insert(_aInstructions[iFirst]);
					blockNew._ulOffset = ulOffset;

					_aInstructions[iFirst] = blockNew;

					return(blockNew);
				}
					// Case 2:  We're encapsulating a block in a block.  The block element needs to go all the way down its hierarchy.
				else if (_aInstructions[iFirst] is ILBlock)
				{
					return(((ILBlock)_aInstructions[iFirst]).GetBlock(ulOffset, ulLength, hashInstruction));
				}
			}

			// Case 3:  Two new ILBlocks need to be created, prepended to the start and the end of the list of wrapped indicies.
			ILBlock blockFirstNew = null;
			ILBlock blockSecondNew = null;
			// A block straddling the start is split into the part before ulOffset (left outside)
			// and the part from ulOffset on (moved inside). For a block at 10 of size 8 and
			// ulOffset 14, the pieces are 10..13 and 14..17.
			if (_aInstructions[iFirst] is ILBlock)
			{
				ILBlock block = (ILBlock)_aInstructions[iFirst];
				// checked makes an offset past the block's end throw instead of wrapping to a huge
				// uint.
				blockFirstNew = block.GetBlock(block._ulOffset, checked(ulOffset - block._ulOffset), hashInstruction);
				blockSecondNew = block.GetBlock(ulOffset, checked(block._ulOffset + block.Size - ulOffset), hashInstruction);
			}

			ILBlock blockThirdNew = null;
			ILBlock blockFourthNew = null;
			// A block straddling the end is split likewise at ulOffset + ulLength; the tail piece
			// stays outside.
			if (_aInstructions[iLast] is ILBlock)
			{
				ILBlock block = (ILBlock)_aInstructions[iLast];
				blockThirdNew = block.GetBlock(block._ulOffset, checked(ulOffset + ulLength - block._ulOffset), hashInstruction);
				blockFourthNew = block.GetBlock(checked(ulOffset + ulLength), checked(block._ulOffset + block.Size - ulOffset - ulLength), hashInstruction);
			}

			ArrayList listNew = new ArrayList();
			ILBlock blockNew2 = new ILBlock(_methodbody);
			blockNew2._ulOffset = ulOffset;

			// Add elements up through iFirst.
			for (int i = 0; i < iFirst; i++)
			{
				listNew.Add(_aInstructions[i]);
			}

			// Add element iFirst.
			if (_aInstructions[iFirst] is ILBlock)
			{
				// Add it outside the new block
				if (blockFirstNew != null)
				{
					listNew.Add(blockFirstNew);
				}

				// Put the meat(pre-encapsulation) inside the new block
				blockNew2.Insert(blockSecondNew);
			}
			else
			{
				// Put the element inside the new block
				blockNew2.Insert(_aInstructions[iFirst]);
			}

			// Add elements from iFirst + 1 through iLast - 1
			for (int i = iFirst + 1; i < iLast; i++)
			{
				blockNew2.Insert(_aInstructions[i]);
			}

			// Add element iLast
			if (_aInstructions[iLast] is ILBlock)
			{
				// Put the meat(pre-encapsulation) inside the new block
				blockNew2.Insert(blockThirdNew);
			}
			else
			{
				// Put the element inside the new block
				blockNew2.Insert(_aInstructions[iLast]);
			}

			// Add the new block
			listNew.Add(blockNew2);

			// Add element iLast
			if ((_aInstructions[iLast] is ILBlock))
			{
				// Put the element outside the block
				if (blockFourthNew != null)
				{
					listNew.Add(blockFourthNew);
				}
			}

			// Add elements from Last + 1 to the end.
			for (int i = iLast + 1; i < _aInstructions.Count; i++)
			{
				listNew.Add(_aInstructions[i]);
			}

			// Replace the old list of instructions
			_aInstructions = listNew;

			return(blockNew2);
		}

		protected int _FindIndexForOffset(uint ulOffset, Hashtable hashInstruction)
		{
			return(_FindIndexForOffset(0, _aInstructions.Count - 1, ulOffset, hashInstruction));
		}

		/// <summary>
		/// Binary search over a level whose elements are in ascending offset order; returns the
		/// index whose range holds ulOffset, or -1.
		/// </summary>
		protected int _FindIndexForOffset(int i, int j, uint ulOffset, Hashtable hashInstruction)
		{
			// A range narrowed to one index is returned without checking it actually covers
			// ulOffset.
			if (i == j)
			{
				return(i);
			}
			if (j < i)
			{
				return(-1);
			}

			int k = (i + j) / 2;
			if (_aInstructions[k] is ILInstruction)
			{
				ILInstruction il = (ILInstruction)_aInstructions[k];

				if (ulOffset < (uint)hashInstruction[il])
				{
					return(_FindIndexForOffset(i, k - 1, ulOffset, hashInstruction));
				}
				if ((ulOffset >= (uint)hashInstruction[il]) && (ulOffset < ((uint)hashInstruction[il] + il.GetSize())))
				{
					return(k);
				}
				return(_FindIndexForOffset(k + 1, j, ulOffset, hashInstruction));
			}
			else if (_aInstructions[k] is ILBlock)
			{
				ILBlock block = (ILBlock)_aInstructions[k];

				if (ulOffset < block._ulOffset)
				{
					return(_FindIndexForOffset(i, k - 1, ulOffset, hashInstruction));
				}
				// Block ranges use the offset stored by the last offset computation.
				if ((ulOffset >= block._ulOffset) && (ulOffset < (block._ulOffset + block.Size)))
				{
					return(k);
				}
				return(_FindIndexForOffset(k + 1, j, ulOffset, hashInstruction));
			}

			return(-1);
		}

		protected void _Write(BlobHeap heapUS, StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs, BinaryWriter writer)
		{
			foreach (object o in _aInstructions)
			{
				if (o is ILInstruction)
				{
					ILInstruction il = (ILInstruction)o;
					il.Write(heapUS, standalonesig, typespecs, methodspecs, writer);
				}
				else if (o is ILBlock)
				{
					ILBlock block = (ILBlock)o;
					block._Write(heapUS, standalonesig, typespecs, methodspecs, writer);
				}
			}
		}

		/// <summary>
		/// _ResolveBranchTargets() iterates over every instruction in an ILBlock hierarchy, looking for branch instructions.  When it finds one, it replaces
		/// the operand which is a delta on the file offset, with a branch instruction reference operand to the instruction so the code refactorer won't
		/// break the resulting assembly.
		/// </summary>
		/// <param name="hashOffsets"></param>
		/// <param name="hashInstruction"></param>
		protected void _ResolveBranchTargets(Hashtable hashOffsets, Hashtable hashInstruction)
		{
			foreach (object o in _aInstructions)
			{
				if (o is ILInstruction)
				{
					ILInstruction il = (ILInstruction)o;

					// Switch has many targets and is handled separately below.
					if (il.OpCode.OperandType != OperandType.InlineSwitch)
					{
						int iDelta;

						if (il.OpCode.OperandType == OperandType.InlineBrTarget)
						{
							iDelta = il.LongBranchTarget;
						}
						else if (il.OpCode.OperandType == OperandType.ShortInlineBrTarget)
						{
							iDelta = il.ShortBranchTarget;
						}
						else // The other varieties of ILInstruction hold no branch targets.
						{
							continue;
						}

						uint ulOffset = (uint)hashInstruction[il];
						// Branch deltas are relative to the end of the branching instruction. For
						// an instruction at 20 of size 2 with delta 5, the target is 27.
						uint ulNewOffset = ulOffset + il.GetSize() + (uint)iDelta;

						// Sanity check: Make sure the branch operand of the instruction points at a legit instruction.

						if (hashOffsets[ulNewOffset] == null)
						{
							throw new InvalidILException(MessageTable.Messages.InvalidILAddress);
						}

						// Holding the instruction instead of a delta lets code move without
						// breaking branches.
						il.BranchTarget = (ILInstruction)hashOffsets[ulNewOffset];
					}
					else
					{
						// Get the jlist operand
						int[] aiDelta = il.SwitchOperand;
						ILInstruction[] ailTargets = new ILInstruction[aiDelta.Length];

						// Consruct an array of ILInstruction[] which defines targets in order.
						uint ulOffset = (uint)hashInstruction[il];

						for (int i = 0; i < aiDelta.Length; i++)
						{
							// Switch deltas are relative to the end of the whole switch, including
							// its table.
							uint ulNewOffset = (uint)(ulOffset + il.GetSize() + aiDelta[i]);

							// Sanity check: Make sure the branch operand of the instruction points at a legit instruction.
							if (hashOffsets[ulNewOffset] == null)
							{
								throw new InvalidILException(MessageTable.Messages.InvalidILAddress);
							}

							ailTargets[i] = (ILInstruction)hashOffsets[ulNewOffset];
						}
						
						il.BranchTargets = ailTargets;
					}
				}
				else if (o is ILBlock)
				{
					ILBlock block = (ILBlock)o;
					block._ResolveBranchTargets(hashOffsets, hashInstruction);
				}
			}
		}

		/// <summary>
		/// In order for the ILBlock hierarchy to be write()-able, the branch targets cannot process offsets because we will no longer
		/// be the original offset.  Therefore this function is called to revert the structure to offset branches from operands.
		/// </summary>
		protected void _UnresolveBranchTargets()
		{
			Hashtable hashInstruction = new Hashtable();

			ComputeOffsets(hashInstruction, null);

			_UnresolveBranchTargets(hashInstruction);
		}

		protected void _UnresolveBranchTargets(Hashtable hashInstruction)
		{
			foreach (object o in _aInstructions)
			{
				if (o is ILInstruction)
				{
					ILInstruction il = (ILInstruction)o;

					if (il.OpCode.OperandType == OperandType.InlineBrTarget)
					{
						// Delta recomputed from current offsets: target start minus end of this
						// instruction.
						il.LongBranchTarget = (int)((uint)hashInstruction[il.BranchTarget] - (uint)hashInstruction[il] - il.GetSize());
					}
					else if (il.OpCode.OperandType == OperandType.ShortInlineBrTarget)
					{
						// A distance that no longer fits in a short branch cannot be encoded and
						// is rejected.
						int iShortDelta = (int)((uint)hashInstruction[il.BranchTarget] - (uint)hashInstruction[il] - il.GetSize());
						if ((iShortDelta > 127) || (iShortDelta < -128))
						{
							throw new InvalidILException(MessageTable.Messages.InvalidILAddress);
						}
						il.ShortBranchTarget = (sbyte)iShortDelta;
					}
					else if (il.OpCode.OperandType == OperandType.InlineSwitch)
					{
						int[] ailDelta = new int[il.SwitchOperand.Length];

						for (int i = 0; i < il.SwitchOperand.Length; i++)
						{
							ailDelta[i] = (int)((uint)hashInstruction[il.BranchTargets[i]] - (uint)hashInstruction[il] - il.GetSize());
						}

						il.SwitchOperand = ailDelta;
					}
				}
				else if (o is ILBlock)
				{
					ILBlock block = (ILBlock)o;
					block._UnresolveBranchTargets(hashInstruction);
				}
			}
		}

		/// <summary>
		/// Assigns offsets depth-first in list order, setting each block's start, and returns the
		/// offset just past this block.
		/// </summary>
		protected uint _ComputeOffsets(uint ulStartOffset, IDictionary hashInstruction, IDictionary hashOffset)
		{
			_ulOffset = ulStartOffset;
			uint ulOffset = ulStartOffset;

			foreach (object o in _aInstructions)
			{
				if (o is ILInstruction)
				{
					ILInstruction il = (ILInstruction)o;
					hashInstruction[il] = ulOffset;
					// hashOffset may be null when only instruction-to-offset lookups are needed.
					if (hashOffset != null)
					{
						hashOffset[ulOffset] = il;
					}
					ulOffset += il.GetSize();
				}
				else if (o is ILBlock)
				{
					ILBlock block = (ILBlock)o;
					ulOffset = block._ComputeOffsets(ulOffset, hashInstruction, hashOffset);
				}
			}

			return(ulOffset);
		}

		protected void _ReduceBranchTargets()
		{
			foreach (object o in _aInstructions)
			{
				if (o is ILInstruction)
				{
					ILInstruction il = (ILInstruction)o;

					// Long branches whose delta fits in a signed byte become their short forms.
					// The deltas are not recomputed here, and shortening changes sizes and so
					// offsets.
					if ((il.OpCode.OperandType == OperandType.InlineBrTarget) && (il.LongBranchTarget <= 127) && (il.LongBranchTarget >= -128))
					{
						il.OpCode = OpcodeEncodings.LookupShortBranchCode(il.OpCode);
					}
				}
				else if (o is ILBlock)
				{
					ILBlock block = (ILBlock)o;
					block._ReduceBranchTargets();
				}
			}
		}
	}
}
