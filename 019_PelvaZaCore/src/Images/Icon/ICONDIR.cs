/*
 * Icon file directory: a 6-byte header of reserved word, type and image count, followed by one
 * 16-byte ICONDIRENTRY per image. Save and Load handle the parts in that order.
 */
using System;
using System.IO;

namespace PelvaZa.Core.Images.Icon
{

	public class ICONDIR
	{
		private ushort _Reserved;
		/// <summary>
		/// Type 1 marks an icon; only Load can change it.
		/// </summary>
		private ushort _Type = 1;
		private ICONDIRENTRY[] _Entries;
		public static uint SizeOf = 6;

		public ushort Reserved
		{
			get
			{
				return _Reserved;
			}
		}

		public ushort Type
		{
			get
			{
				return _Type;
			}
		}

		public ICONDIRENTRY[] Entries
		{
			get
			{
				return _Entries;
			}
			set
			{
				_Entries = value;
			}
		}

		public void Save(BinaryWriter writer)
		{
			writer.Write(Reserved);
			writer.Write(Type);
			// Entries must be set before Save; the count is written as a ushort.
			writer.Write((ushort)Entries.Length);
			foreach (ICONDIRENTRY Entry in Entries)
			{
				Entry.Save(writer);
			}
		}

		public void Load(BinaryReader reader)
		{
			_Reserved = reader.ReadUInt16();
			_Type = reader.ReadUInt16();
			ushort Count = reader.ReadUInt16();
			Entries = new ICONDIRENTRY[Count];
			for (int i = 0; i < Count; i++)
			{
				Entries[i] = new ICONDIRENTRY();
				Entries[i].Load(reader);
			}
		}
	}
}
