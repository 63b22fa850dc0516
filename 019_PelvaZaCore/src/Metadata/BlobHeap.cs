namespace PelvaZa.Core.Metadata
{
	using System;
	using System.IO;
	using System.Collections;
	using System.Text;
	//=========================================================================
	//
	//	BlobHeap Class
	//		
	/// <summary>
	/// The BlobHeap class represents the '#Blob' heap.
	/// </summary>
	public class BlobHeap
	{
		//----------------------------------------------------------------------
		// Blob support class.
		//----------------------------------------------------------------------
		#region BlobHashSupport Class
		private class BlobHashSupport : IEqualityComparer
		{
			/// <summary>
			/// Two blobs are equal when their contents match byte for byte, so a new array holding
			/// the same bytes finds the stored entry.
			/// </summary>
			public bool Equals(object x, object y)
			{
				byte[] aX = (byte[])x;
				byte[] aY = (byte[])y;

				return(Braretro.Common.Utility.Util.CompareBlobs(aX, aY) == 0);
			}
			
			/// <summary>
			/// The hash is the plain sum of the bytes, so blobs that hold the same bytes in another
			/// order collide, and the table falls back on Equals to tell them apart.
			/// </summary>
			public int GetHashCode(object o)
			{
				byte[] a = (byte[])o;
				int iSum = 0;
				
				for(int i = 0; i < a.Length; i++)
					iSum += a[i];

				return(iSum);
			}
		}
		#endregion
		
		//----------------------------------------------------------------------
		// Members.
		//----------------------------------------------------------------------
		#region Protected Members
		/// <summary>
		///  List of blobs in offset order.
		/// </summary>
		protected ArrayList _aabBlobs;
		/// <summary>
		///  Offsets keyed by blob.
		/// </summary>
		protected Hashtable _hashOffset;
		/// <summary>
		///  Blobs keyed by offset.
		/// </summary>
		protected Hashtable _hashBlobs;
		/// <summary>
		///  Unicode encoding object.
		/// </summary>
		protected static System.Text.UnicodeEncoding _encoding;
		/// <summary>
		///  Size of the blob heap in bytes (including heap header).
		/// </summary>
		protected uint _ulSize;
		#endregion

		//----------------------------------------------------------------------
		// Properties.
		//----------------------------------------------------------------------
		#region Public Properties
		/// <summary>
		/// Gets the list of blobs.
		/// </summary>
		/// <value>The list of blobs.</value>
		public IEnumerable Blobs
		{
			// This returns the list of blobs itself, so enumerating it yields
			// byte arrays in offset order.
			get
			{
				return(_aabBlobs);
			}
		}
		/// <summary>
		/// Gets an enumerator for the blob entries.
		/// </summary>
		/// <value>The enumerator for the blob entries.</value>
		public IEnumerable BlobEntries
		{
			get
			{
				return(_hashBlobs.Keys);
			}
		}
		/// <summary>
		/// Gets the number of blobs.
		/// </summary>
		/// <value>The number of blobs.</value>
		public int Count
		{
			get
			{
				return(_hashBlobs.Count);
			}
		}
		/// <summary>
		/// Gets whether or not this blob heap is 'wide' and requires four bytes worth 
		/// of offset (true) or only two (false).
		/// </summary>
		/// <value>true if wide, false otherwise</value>
		public bool WideHeap
		{
			get
			{
				// Offsets are two bytes wide only while the heap holds at most 0xFFFF bytes; one
				// more byte makes every blob index four bytes wide.
				return(_ulSize > 0xFFFF);
			}
		}
		#endregion

		//----------------------------------------------------------------------
		// Constructors.
		//----------------------------------------------------------------------
		#region Constructor

		//--------------------------------------------------------------------
		//	BlobHeap Construction
		//--------------------------------------------------------------------
		#region static public BlobHeap()
		/// <summary>
		///  Class constructor.
		/// </summary>
		static BlobHeap()
		{
			_encoding = new System.Text.UnicodeEncoding();
		}
		#endregion

		#region public BlobHeap(BinaryReader reader, uint ulSize) : this(false)
		/// <summary>
		///  Construct a new <see cref="BlobHeap"/> instance based on the specified
		///  binary <see cref="BinaryReader"/> and size containing the blobs.
		/// </summary>
		/// <param name="reader">The MetaData image containing the blob heap.</param>
		/// <param name="ulSize">The size of the blob heap in bytes (not including
		/// the header).</param>
		public BlobHeap(BinaryReader reader, uint ulSize)
			: this(false)
		{
			// Offsets are measured from where the heap starts in the stream, and the loop reads
			// until ulSize bytes are used.
			uint ulStart = unchecked((uint)reader.BaseStream.Position);

			while (reader.BaseStream.Position - ulStart < ulSize)
			{
				uint ulOffset = unchecked((uint)reader.BaseStream.Position);
				// The size prefix is consumed here, so the next ReadBytes starts at the blob data
				// itself.
				uint ulBlobSize = BlobHeap.GetBlobSize(reader);

				byte[] ab = reader.ReadBytes((int) ulBlobSize);
				// Duplicate detection is off so every blob on disk gets its own offset in reading
				// order, even when two blobs hold the same bytes.
				InsertBlob(ab, false);
			}
		}
		#endregion

		#region public BlobHeap(bool fInsertNull)
		/// <summary>
		///  Construct a new <see cref="BlobHeap"/> instance.
		/// </summary>
		/// <param name="fInsertNull">If true, a null entry is inserted into the 
		/// blob heap upon construction.</param>
		public BlobHeap(bool fInsertNull)
		{
			_aabBlobs = new ArrayList();
			_hashOffset = new Hashtable();
			BlobHeap.BlobHashSupport hashsupport = new BlobHeap.BlobHashSupport();
			// Keying by content lets the insert path reuse an earlier offset for any blob with the
			// same bytes.
			_hashBlobs = new Hashtable(hashsupport);
			_ulSize = 0;

			if (fInsertNull)
			{
				// The empty blob takes offset zero and costs one byte (its zero length), so the
				// first real blob lands at offset 1.
				this.InsertBlob(new byte[0]);
			}
		}
		#endregion

		#region public BlobHeap() : this(true)
		/// <summary>
		///  Construct a new <see cref="BlobHeap"/> instance.
		/// </summary>
		public BlobHeap()
			: this(true)
		{
		}
		#endregion

		#endregion

		//--------------------------------------------------------------------
		// Blob Methods
		//--------------------------------------------------------------------
		#region BlobHeap Methods

		#region public byte[] GetBlob(uint ulOffset)
		/// <summary>
		///  Finds the blob at the specified heap offset.
		/// </summary>
		/// <param name="ulOffset">The MetaData heap offset.</param>
		/// <returns>The blob at the specified heap offset.</returns>
		public byte[] GetBlob(uint ulOffset)
		{
			// Offset zero always means no blob and gives null, even when a zero-length blob is
			// stored there.
			if(ulOffset == 0)
				return(null);

			// Only offsets where a blob actually starts are keys, so an offset that points into
			// the middle of a blob is rejected here.
			if(_hashOffset[ulOffset] == null)
				throw new InvalidAssemblyException(MessageTable.Messages.InvalidHeapOffset);

			return((byte[])_hashOffset[ulOffset]);
		}
		#endregion

		#region public uint InsertBlob(byte[] abBlob)
		/// <summary>
		/// Insert a new blob into the heap.
		/// </summary>
		/// <param name="abBlob">The blob to insert.</param>
		/// <returns>The offset within the heap where this blob was stored.</returns>
		public uint InsertBlob(byte[] abBlob)
		{
			return(this.InsertBlob(abBlob, true));
		}
		#endregion

		#region public uint InsertBlob(byte[] abBlob, bool fDetectDuplicates)
		/// <summary>
		/// Insert a new blob into the heap.
		/// </summary>
		/// <param name="abBlob">The blob to insert.</param>
		/// <param name="fDetectDuplicates">Whether or not to detect blob duplicates.</param>
		/// <returns>The offset within the heap where this blob was stored.</returns>
		public uint InsertBlob(byte[] abBlob, bool fDetectDuplicates)
		{
			// Null gets you an offset of zero.
			if(abBlob == null)
				return(0);

			// Is this blob already in the heap?
			if(fDetectDuplicates && _hashBlobs[abBlob] != null)
			{
				// Yep!
				return ((uint)_hashBlobs[abBlob]);
			}
			
			// Insert this blob.
			_aabBlobs.Add(abBlob);

			// Compute its offset.
			uint ulOffset = _ulSize;

			// Both maps are filled so that lookups work by offset and by content; _aabBlobs keeps
			// the order that Write emits.
			_hashOffset[ulOffset] = abBlob;
			_hashBlobs[abBlob] = ulOffset;
			// The heap grows by the length prefix plus the data; for example a 200-byte blob adds
			// 2 + 200 = 202 bytes.
			_ulSize += (BlobHeap.GetSizeOfBlobSize((uint)abBlob.Length) + (uint)abBlob.Length);

			return(ulOffset);
		}
		#endregion

		//-------------------------------------------------------------------------
		//	Static methods.
		//-------------------------------------------------------------------------
		#region Static Blob Methods

		#region public static uint GetBlobSize(BinaryReader reader)
		/// <summary>
		/// Determines the size of the blob starting from the current position inside
		/// the specified binary reader.  After this method returns, the 
		/// caller must adjust the seek position of the reader since this
		/// method does not backseek over the size bytes.
		/// </summary>
		/// <param name="reader">The binary reader containing the blob.</param>
		/// <returns>The size of the blob.</returns>
		public static uint GetBlobSize(BinaryReader reader)
		{
			uint	ulSize;
			byte	ui = reader.ReadByte();

			// The top bits of the first byte give the width: 0xxxxxxx is one byte, 10xxxxxx two
			// bytes, 11xxxxxx four bytes.
			if (ui < 0x80)
			{
				// One byte.
				ulSize = ui;
			}
			else if ((ui & 0xC0) == 0xC0) // two bits are both set.
			{
				// Four bytes.
				byte ui2 = reader.ReadByte();
				byte ui3 = reader.ReadByte();
				byte ui4 = reader.ReadByte();
				
				// The low five bits of the first byte become bits 24 to 28; for example C0 00 40
				// 00 gives 0x4000.
				ulSize = 
					((uint)0x1F & (uint)ui) << 24 |
					((uint)ui2) << 16 |
					((uint)ui3) << 8 |
					((uint)ui4);
			}
			else
			{
				// Two bytes.
				byte ui2 = reader.ReadByte();

				// For example the bytes 0x81 0x02 give ((0x01) << 8) | 0x02 = 0x102.
				ulSize =
					((uint)(0x3F & ui) << 8) | (uint)ui2;
			}

			return(ulSize);
		}
		#endregion

		#region public static uint GetSizeOfBlobSize(uint ulSize)
		/// <summary>
		///  Return the size in bytes of the encoded blob size field.
		/// </summary>
		/// <param name="ulSize">The size of a blob.</param>
		/// <returns>The size in bytes of the encoded blob size field.</returns>
		public static uint GetSizeOfBlobSize(uint ulSize)
		{
			
			// The limits match GetBlobSize: values up to 0x7F fit one byte, up to 0x3FFF two
			// bytes, and the rest take four bytes.
			if (ulSize < 0x80)
			{
				// One byte.
				return(1);
			}
			else if (ulSize < 0x4000)
			{
				// Two bytes.
				return(2);
			}
			else
			{
				// Four bytes.
				return(4);
			}
		}
		#endregion

		#region public static void WriteCompressedUInt32(uint ul, BinaryWriter writer)
		/// <summary>
		///  Write out the compressed <see cref="UInt32"/> value to the specified
		///  stream.
		/// </summary>
		/// <param name="ul">The value to write.</param>
		/// <param name="writer">The stream to write to.</param>
		public static void WriteCompressedUInt32(uint ul, BinaryWriter writer)
		{
			// How many bytes do we need to use.
			switch(BlobHeap.GetSizeOfBlobSize(ul))
			{
				case 1:
					writer.Write((byte)ul); // we are OK since the high bit is unset.
					break;

				case 2:
					// The high bit marks the two-byte form; for example 0x102 is written as 0x81
					// 0x02.
					writer.Write((byte)(0x80 | (ul >> 8)));
					writer.Write((byte)(0xFF & ul));
					break;

				case 4:
					// Values of 0x20000000 or more reach into the 0xC0 tag bits and would read
					// back wrong; this method does not check for that.
					writer.Write((byte)(0xC0 | (ul >> 24)));
					writer.Write((byte)((ul >> 16) & 0xFF));
					writer.Write((byte)((ul >> 8) & 0xFF));
					writer.Write((byte)(ul & 0xFF));
					break;

				default:
					break;
			}
		}
		#endregion
		
		#region public static byte[] GetUSBlobEncoding(string s)
		/// <summary>
		///  Gets the UTF-16 encoded blob for the specified string.
		/// </summary>
		/// <param name="s">The epsecified string to encode.</param>
		/// <returns>The UTF-16 encoded blob for the specified string.</returns>
		public static byte[] GetUSBlobEncoding(string s)
		{
			// One byte more than the UTF-16 encoding holds the trailing flag byte that
			// GetStringFromBlob strips off.
			byte[] ab = new byte[_encoding.GetByteCount(s) + 1];
			_encoding.GetBytes(s, 0, s.Length, ab, 0);

			bool f = false;

			for(int i = 0; i < s.Length; i++)
			{
				// The flag is set to 1 when any character matches the check below; otherwise it
				// stays 0.
				f = f || _RequiresSpecialUnicodeHandling(s[i]);
			}

			if (f)
			{
				// The last byte of the blob is the flag; it is not part of the text.
				ab[ab.Length - 1] = 1;
			}
			else
			{
				ab[ab.Length - 1] = 0;
			}

			return(ab);
		}
		#endregion

		#region public static string GetStringFromBlob(byte[] ab)
		/// <summary>
		///  Gets a string from the specified blob. NOTE: This method assumes that the length
		///  of the blob is processed by the caller. The approach is to call the method
		///  <see cref="BlobHeap.GetBlobSize(System.IO.BinaryReader)"/> and use that value to
		///  read in a byte[] of known length. After the byte[] is read, this
		///  method is called. This allows poorly formatted blobs to by handled gracefully by
		///  the parse.
		/// </summary>
		/// <param name="ab">The blob to convert into a string.</param>
		/// <returns>The appropriate string from the blob.</returns>
		public static string GetStringFromBlob(byte[] ab)
		{
			// If there are zero bytes then there is definitely no string.
			// (The heap offset is zero.  The "#US" stream rules say that the
			// first blob [which is the first thing in the stream, just like a
			// null string at heap offset zero in the other heaps] must be a
			// zero-length.)
			if (ab.Length == 0)
			{
				// Calling GetString with ab.Length - 1 on an empty array would pass a count of -1,
				// so this early return is needed.
				return ("");
			}
			
			// The "#US" strings must be non-zero-length, because they are not
			// allowed to be null (ECMA 22.8 states that all of the bytes, with
			// the exception of the last byte, contain the unicode encoding of
			// the string, and that the single byte at the end shall be zero).
			// Since ECMA claims that we cannot see zero-length "#US" strings,
			// the use of GetString without checking the zero-length condition
			// is valid because we know that the byte[] can never be zero
			// length.  Note that we used to check for zero length prior to
			// calling GetString, but this was negating any benefits we
			// achieved due to the length-prefix-before-blob-mechanism (which
			// is a very effective performance enhancer as it reduces the
			// amount of data we have to read from the disk; we used to read in
			// the entire "#US" blob requiring extra data reading which could
			// not be detected until we dove back into "#US" heap parsing code
			// and realized the utility of the zero-length prefix).

			// Decode using the unicode encoding class.
			return(_encoding.GetString(ab, 0, ab.Length - 1)); // don't count the special byte at the end.
		}
		#endregion

		#region protected static bool _RequiresSpecialUnicodeHandling(char c)
		/// <summary>
		///  Return whether or not the specified character requires special unicode
		///  handling.
		/// </summary>
		/// <param name="c">The character to check.</param>
		/// <returns>true if special unicode handling is required, false otherwise.</returns>
		protected static bool _RequiresSpecialUnicodeHandling(char c)
		{
			int i = (int)c;

			// If any of the hibyte bits are set then special handling is required.
			if ((i >> 8) != 0)
			{
				return(true);
			}

			// Characters below 0x100 are flagged only when they appear in this list.
			switch (i)
			{
				case 0x0001:
				case 0x0002:
				case 0x0003:
				case 0x0004:
				case 0x0005:
				case 0x0006:
				case 0x0007:
				case 0x0008:
				case 0x000E:
				case 0x000F:
				case 0x0010:
				case 0x0011:
				case 0x0012:
				case 0x0013:
				case 0x0014:
				case 0x0015:
				case 0x0016:
				case 0x0017:
				case 0x0018:
				case 0x0019:
				case 0x001A:
				case 0x001B:
				case 0x001C:
				case 0x001D:
				case 0x001E:
				case 0x001F:
				case 0x0027:
				case 0x002D:
				case 0x007F:
					return(true);
			}
			
			return(false);
		}
		#endregion

		#endregion

		#endregion

		//----------------------------------------------------------------------
		// Metadata emitter routines
		//----------------------------------------------------------------------	
		#region Metadata emitter routines
		/// <summary>
		/// Write the blob heap to the provided BinaryWriter.
		/// </summary>
		/// <param name="writer">The writer to write the blob heap to.</param>
		public void Write(BinaryWriter writer)
		{
			// Blobs are written in insertion order, and each gets its length prefix, so the
			// offsets handed out by InsertBlob match the bytes written.
			foreach(byte[] ab in _aabBlobs)
			{
				BlobHeap.WriteCompressedUInt32((uint)ab.Length, writer);
				writer.Write(ab);
			}
	
		}
		#endregion
	}
}
