/*
 * One 16-byte icon directory entry describing a single image's size, colors, bit depth, data
 * length and file offset; Save and Load use the same field order.
 */
using System.IO;

namespace PelvaZa.Core.Images.Icon
{
	public class ICONDIRENTRY
	{
		private byte _Width;
		private byte _Height;
		/// <summary>
		/// Set to 0 when the image has more than 8 bits per pixel, as Converter does.
		/// </summary>
		private byte _ColorCount;
		/// <summary>
		/// Left at 0 on new entries; only Load sets it.
		/// </summary>
		private byte _Reserved;
		private ushort _Planes;
		private ushort _BitCount;
		/// <summary>
		/// Byte length of the image's data, which is ICONIMAGE.SizeOf when Converter builds the
		/// entry.
		/// </summary>
		private uint _BytesInRes;
		/// <summary>
		/// Offset of that image's data from the start of the file.
		/// </summary>
		private uint _ImageOffset;
		/// <summary>
		/// 1 + 1 + 1 + 1 + 2 + 2 + 4 + 4 = 16 bytes.
		/// </summary>
		public static uint SizeOf = 16;

		public byte Width
		{
			get
			{
				return _Width;
			}
			set
			{
				_Width = value;
			}
		}

		public byte Height
		{
			get
			{
				return _Height;
			}
			set
			{
				_Height = value;
			}
		}

		public byte ColorCount
		{
			get
			{
				return _ColorCount;
			}
			set
			{
				_ColorCount = value;
			}
		}

		public byte Reserved
		{
			get
			{
				return _Reserved;
			}
		}

		public ushort Planes
		{
			get
			{
				return _Planes;
			}
			set
			{
				_Planes = value;
			}
		}

		public ushort BitCount
		{
			get
			{
				return _BitCount;
			}
			set
			{
				_BitCount = value;
			}
		}

		public uint BytesInResource
		{
			get
			{
				return _BytesInRes;
			}
			set
			{
				_BytesInRes = value;
			}
		}

		public uint ImageOffset
		{
			get
			{
				return _ImageOffset;
			}
			set
			{
				_ImageOffset = value;
			}
		}

		public void Save(BinaryWriter writer)
		{
			writer.Write(Width);
			writer.Write(Height);
			writer.Write(ColorCount);
			writer.Write(Reserved);
			writer.Write(Planes);
			writer.Write(BitCount);
			writer.Write(BytesInResource);
			writer.Write(ImageOffset);
		}

		public void Load(BinaryReader reader)
		{
			Width = reader.ReadByte();
			Height = reader.ReadByte();
			ColorCount = reader.ReadByte();
			_Reserved = reader.ReadByte();
			Planes = reader.ReadUInt16();
			BitCount = reader.ReadUInt16();
			BytesInResource = reader.ReadUInt32();
			ImageOffset = reader.ReadUInt32();
		}
	}
}
