using System;
using System.Text;
using System.IO;
using System.Collections;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata
{
	/// <summary>
	/// #Strings heap: strings keyed by byte offset, written back in insertion order so read offsets
	/// stay valid.
	/// </summary>
	public class StringHeap
	{
		protected Encoding _encoding; 
		protected ArrayList _asStrings;
		protected SortedList _slistOffset;
		protected Hashtable _hashStrings;
		protected uint _ulSize;

		///
		public int Count {get {return _hashStrings.Count;}}

		/// <summary>
		/// Above 0xFFFF bytes, string indexes need four bytes instead of two.
		/// </summary>
		public bool WideHeap { get { return (_ulSize > 0xFFFFu); } }
		///

		public StringHeap(BinaryReader reader, uint ulSize): this(false)
		{
			_ReadStrings(reader, ulSize);
		}

		public StringHeap(bool fInsertNull)
		{
			_asStrings = new ArrayList();
			_ulSize = 0;
			_slistOffset = new SortedList();
			_hashStrings = new Hashtable();
			_encoding = new UTF8Encoding();

			if (fInsertNull)
			{
				InsertString("");
			}
		}

		public StringHeap(): this(true)
		{
		}

		public string GetString(uint ulOffset)
		{
			string s = (string)_slistOffset[ulOffset];

			// An offset not at a string start points into the middle of a stored string.
			if (s == null)
			{
				if(_slistOffset.Count == 0)
				{
					throw new InvalidAssemblyException(MessageTable.Messages.InvalidHeapOffset);
				}

				// this can only be an offset into one of the strings

				try
				{
					// ask .NET to do the lookup ..
					int idx = Braretro.Common.Utility.Util.BinarySearch(_slistOffset.GetKeyList(),ulOffset);
					// Converts the search result into the index of the string that contains the
					// offset.
					idx=-idx;

					uint proxy = (uint)_slistOffset.GetKeyList()[idx];
					s = (string)_slistOffset.GetValueList()[idx];

					byte[] @sbyte=Encoding.UTF8.GetBytes(s);
					// Returns the tail of the containing string; e.g. offset 12 into "ABCD" stored
					// at 10 gives "CD".
					s = Encoding.UTF8.GetString(@sbyte,(int)(ulOffset-proxy),(int)(@sbyte.Length-(ulOffset-proxy)));
					return s;
				}
				catch
				{
					throw new InvalidAssemblyException(MessageTable.Messages.InvalidHeapOffset);
				}
			}
			else
			{
				// direct hit
				return s;
			}
		}

		public uint InsertString(string s)
		{
			// always detect duplicates
			return InsertString(s, true);
		}

		public uint InsertString(string s, bool fDetectDuplicates)
		{
			// allow shortcuts
			if (s == null)
			{
				return 0;
			}

			// detect and quit on duplicate entries
			if (fDetectDuplicates && _hashStrings[s] != null)
			{
				return (uint)_hashStrings[s];
			}

			// insert new
			_asStrings.Add(s);
			_slistOffset[_ulSize] = s;

			// For duplicate text the first offset is the one later lookups return.
			if (_hashStrings[s] == null) 
			{
				// treat initial insert as default
				_hashStrings[s] = _ulSize;
			}

			uint ulCurrentOffset = _ulSize;
			// Each entry takes its UTF-8 byte length plus a terminating zero; e.g. "Foo" at 10
			// moves the next offset to 14.
			_ulSize += (uint)(_encoding.GetByteCount(s)+1);

			return ulCurrentOffset;
		}

		public void Write(BinaryWriter writer)
		{
			// zero entries are inserted when they read off the heap and
			// encoding after write preserves cross references
			foreach (string s in _asStrings)
			{
				writer.Write(_encoding.GetBytes(s));
				writer.Write((byte) 0);
			}
		}

		protected void _ReadStrings(BinaryReader reader, uint ulSize)
		{
			// copy bytes one by one, when we hit 0 dump out an encoded string
			MemoryStream stm = new MemoryStream(128);

			// Reads exactly ulSize bytes; trailing bytes without a terminating zero are dropped.
			for (uint i=0; i < ulSize; i++)
			{
				byte b = reader.ReadByte();
				if (b == 0)
				{
					string s = new string(_encoding.GetChars(stm.GetBuffer(), 0, (int) stm.Length));
					InsertString(s, false);

					// reset collector
					stm.SetLength(0);
				}
				else
				{
					stm.WriteByte(b);
				}
			}
		}	
	}
}
