/*
 * Parses and writes a property signature blob: a lead byte, a compressed parameter count, custom
 * modifiers, the property type, and then that many parameter types. Write emits these fields in
 * the same order the constructor reads them. Equivalence between two signatures looks only at the
 * property type.
 */
using System;
using System.IO;

namespace PelvaZa.Core.Metadata
{
	public class PropertySig
	{
		public enum PropertyConventions
		{
			Property = (int) 0x8,
			/// <summary>
			/// Equals 0x08 with the 0x20 bit added, so these are the only two lead bytes accepted.
			/// </summary>
			HasThis = (int)0x28

		}
/*
		PropertySignature:
			PROPERTY HASTHIS? ParamCount CustomMod* TypeSig
 */
		protected PropertyConventions _conv;
		protected CustomModList _custommods;
		protected Type _type;
		protected ParamTypeList _params;

		///
		public PropertyConventions PropertyConvention { get { return _conv; } set { _conv=value; } }
		public CustomModList CustomMods { get { return _custommods; } }
		public Type Type { get { return _type; } set { _type=value; } }
		public ParamTypeList ParamList { get { return _params; } }
		///
		
		public PropertySig(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, byte[] abSig)
		{
			_custommods = new CustomModList();

			// A blob that ends early shows up as EndOfStreamException and is reported as an
			// invalid property signature.
			try
			{
				// set up blob reader
				MemoryStream ms = new MemoryStream(abSig);
				BinaryReader reader = new BinaryReader(ms);

				// read leading byte
				byte bLead = reader.ReadByte();
				// Any other lead byte, such as 0x09 or 0x48, is rejected before anything else is
				// read.
				if (!Enum.IsDefined(typeof(PropertyConventions), (int)bLead))
				{
					throw new InvalidMetadataException(MessageTable.Messages.InvalidPropertySig);
				}

				_conv = (PropertyConventions)bLead;

				// read param count
				uint ulParamCount = BlobHeap.GetBlobSize(reader);

				// parse custom mods
				while (CustomMod.PeekCustomMod(reader))
				{
					_custommods.Insert(new CustomMod(typedefs, typerefs, typespecs, reader));
				}

				// parse type
				_type = new Type(typedefs, typerefs, typespecs, reader);
				
				// build param list
				_params = new ParamTypeList();

				// The count read right after the lead byte is used only here, once the modifiers
				// and the type have been consumed.
				for (uint i=0; i < ulParamCount; i++)
				{
					_params.Insert(new ParamType(typedefs, typerefs, typespecs, reader, false));
				}
			}
			catch (EndOfStreamException)
			{
				throw new InvalidMetadataException(MessageTable.Messages.InvalidPropertySig);
			}
		}
		
		public void Write(TypeSpecs typespecs, BinaryWriter writer)
		{
			writer.Write((byte)_conv);
			// The count is taken from the current list, so it stays consistent with the parameters
			// that follow.
			BlobHeap.WriteCompressedUInt32((UInt32)_params.Count, writer);

			foreach (CustomMod mod in _custommods)
			{
				mod.Write(typespecs, writer);
			}

			_type.Write(typespecs, writer);

			for (int i=0; i < _params.Count; i++)
			{
				_params[i].Write(typespecs, writer);
			}
		}

		public bool IsEquivalent(PropertySig sig)
		{
			// Ignores the calling convention, the modifiers and the parameters, so two signatures
			// that differ only in indexer parameters count as equivalent.
			return _type.IsEquivalent(sig.Type);
		}
	}
}
