/*
 * Parses and writes a field signature blob: a leading 0x06 byte, then any run of custom modifiers,
 * then one type, all resolved against the given TypeDefs, TypeRefs and TypeSpecs. The byte-array
 * constructor wraps the blob in a reader and hands off to the reader constructor. Write emits the
 * same three parts in the same order, so a parsed signature writes back in the layout it was read
 * in. Equals goes through IsEquivalent, and the static Peek and Is helpers check only the leading
 * byte without building an object.
 */
using System;
using System.IO;

namespace PelvaZa.Core.Metadata
{
	public class FieldSig
	{
		protected	Type			_type;
		protected	CustomModList	_custommods;

		public Type Type { get { return _type; } }
		public CustomModList CustomMods{ get { return _custommods; } }

		///////////////////////////////////////////////////////////////////////////

		public FieldSig(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, byte[] abSig)
			: this(typedefs, typerefs, typespecs, new BinaryReader(new MemoryStream(abSig)))
		{
		}

		///////////////////////////////////////////////////////////////////////////

		public FieldSig(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, BinaryReader reader)
		{
			// A blob that ends partway through the signature makes the reader throw
			// EndOfStreamException, which is rethrown as InvalidMetadataException, the same error
			// a wrong leading byte gives.
			try
			{
				// Field Signature
				byte bSignature = reader.ReadByte();
				if (bSignature != 0x06) throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
				
				// CustomMod
				_custommods = new CustomModList();
				while(CustomMod.PeekCustomMod(reader)) _custommods.Insert(new CustomMod(typedefs, typerefs, typespecs, reader));

				// Type
				_type = new Type(typedefs, typerefs, typespecs, reader);
			}
			catch (EndOfStreamException)
			{
				throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
			}
		}

		///////////////////////////////////////////////////////////////////////////

		public void Write(TypeSpecs typespecs, BinaryWriter writer)
		{
			// Write field signature
			writer.Write((byte)0x06);

			// Write custom mods
			foreach(CustomMod mod in _custommods)
			{
				mod.Write(typespecs, writer);
			}

			// Write type
			_type.Write(typespecs, writer);
		}

		///////////////////////////////////////////////////////////////////////////

		public bool IsEquivalent(FieldSig fieldsig)
		{
			if (!_custommods.IsEquivalent(fieldsig._custommods)) return false;
			if (!_type.IsEquivalent(fieldsig._type)) return false;
			return true;
		}

		///////////////////////////////////////////////////////////////////////////

		public override bool Equals(object obj)
		{
			if (!(obj is FieldSig)) return false;
			return IsEquivalent((FieldSig)obj);
		}

		///////////////////////////////////////////////////////////////////////////

		public override int GetHashCode()
		{
			// Only the type feeds the hash, so two signatures that differ only in custom modifiers
			// share a hash code while Equals still tells them apart.
			return _type.GetHashCode();
		}

		///////////////////////////////////////////////////////////////////////////

		static public bool PeekFieldSig(BinaryReader reader)
		{
			try
			{
				// Field Signature
				byte bSignature = reader.ReadByte();
				// Seeking back one byte leaves the reader where it started, so this needs a
				// seekable stream; an empty stream throws InvalidMetadataException instead of
				// returning false.
				reader.BaseStream.Seek(-1, SeekOrigin.Current);
				return bSignature == 0x06;
			}
			catch (EndOfStreamException)
			{
				throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
			}
		}

		///////////////////////////////////////////////////////////////////////////

		static public bool IsFieldSig(byte[] abSig)
		{
			// An empty blob counts as not a field signature rather than failing on the index
			// below.
			if (abSig.Length == 0) return false;
			if	(abSig[0] == 0x06) return true;
			return false;
		}
}	
}
