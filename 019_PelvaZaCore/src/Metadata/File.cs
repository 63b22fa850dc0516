/*
 * One File table row: a name, a hash blob and whether the file holds metadata. Two File objects
 * are equal when their names are equal, and the hash code comes from the name alone.
 */
using System;
using System.IO;

namespace PelvaZa.Core.Metadata
{
	public class File
	{
		// Basic information
		protected uint		_ulRid;
		protected bool		_fContainsMetadata;
		protected string	_sName;
		protected byte[]	_abHash;


		public uint Rid { get { return _ulRid; } set { _ulRid = value; } }
		public bool ContainsMetadata { get { return _fContainsMetadata; } set { _fContainsMetadata = value; } }
		/// <summary>
		/// Only the metadata flag survives a round trip: bit 0 set means no metadata, and any other
		/// bits passed to the constructor are dropped.
		/// </summary>
		public uint Flags { get { return _fContainsMetadata ? 0u : 1u ;} }
		public string Name { get { return _sName; } set { _sName = value; } }
		public byte[] HashValue { get { return _abHash; } set { _abHash = value; } }


		///////////////////////////////////////////////////////////////////////////

		public File(uint ulFlags, string sName, byte[] abHash)
		{
			// Example: flags 1 gives ContainsMetadata false, and flags 0 gives true.
			_fContainsMetadata = ((ulFlags & 1) == 0);
			_sName = sName;
			_abHash = abHash;
		}

		///////////////////////////////////////////////////////////////////////////

		public override bool Equals(object obj)
		{
			if (!(obj is File)) return false;
			return _sName == ((File)obj)._sName;
		}

		///////////////////////////////////////////////////////////////////////////

		public override int GetHashCode()
		{
			return _sName.GetHashCode();
		}

		///////////////////////////////////////////////////////////////////////////

	}
}
