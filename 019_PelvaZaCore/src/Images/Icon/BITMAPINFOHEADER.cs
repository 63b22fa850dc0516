/*
 * Holds the 40-byte bitmap info header used inside icon images. Save writes the eleven fields in
 * declaration order with BinaryWriter (little-endian), and Load reads them back in the same order.
 * Size and Planes have no setters, so only their defaults or Load change them.
 */
using System.IO;

namespace PelvaZa.Core.Images.Icon
{
	public class BITMAPINFOHEADER
	{
		/// <summary>
		/// Starts at SizeOf, so a fresh header written by Save declares 40 bytes.
		/// </summary>
		private uint _Size = SizeOf;
		private int _Width;
		private int _Height;
		private ushort _Planes = 1;
		private ushort _BitCount;
		private uint _Compression;
		private uint _SizeImage;
		private int _XPelsPerMeter;
		private int _YPelsPerMeter;
		private uint _ClrUsed;
		private uint _ClrImportant;
		/// <summary>
		/// Matches the bytes Save writes: 4 + 4 + 4 + 2 + 2 + 6 × 4 = 40.
		/// </summary>
		public static uint SizeOf = 40;

		public uint Size
		{
			get
			{
				return _Size;
			}
		}

		public int Width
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

		/// <summary>
		/// For icon images the caller stores twice the pixel height, because the value covers both
		/// the color rows and the mask rows; ICONIMAGE.GetBytesInRegion halves it again.
		/// </summary>
		public int Height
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

		public ushort Planes
		{
			get
			{
				return _Planes;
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

		public uint Compression
		{
			get
			{
				return _Compression;
			}
			set
			{
				_Compression = value;
			}
		}

		public uint SizeImage
		{
			get
			{
				return _SizeImage;
			}
			set
			{
				_SizeImage = value;
			}
		}

		public int HorizontalResolution
		{
			get
			{
				return _XPelsPerMeter;
			}
			set
			{
				_XPelsPerMeter = value;
			}
		}

		public int VerticalResolution
		{
			get
			{
				return _YPelsPerMeter;
			}
			set
			{
				_YPelsPerMeter = value;
			}
		}

		public uint ColorsUsed
		{
			get
			{
				return _ClrUsed;
			}
			set
			{
				_ClrUsed = value;
			}
		}

		public uint ImportantColors
		{
			get
			{
				return _ClrImportant;
			}
			set
			{
				_ClrImportant = value;
			}
		}

		public void Save(BinaryWriter writer)
		{
			writer.Write(Size);
			writer.Write(Width);
			writer.Write(Height);
			writer.Write(Planes);
			writer.Write(BitCount);
			writer.Write(Compression);
			writer.Write(SizeImage);
			writer.Write(HorizontalResolution);
			writer.Write(VerticalResolution);
			writer.Write(ColorsUsed);
			writer.Write(ImportantColors);
		}

		public void Load(BinaryReader reader)
		{
			// Load consumes exactly 40 bytes; the size value it reads is stored but not used to
			// skip further bytes.
			_Size = reader.ReadUInt32();
			Width = reader.ReadInt32();
			Height = reader.ReadInt32();
			_Planes = reader.ReadUInt16();
			BitCount = reader.ReadUInt16();
			Compression = reader.ReadUInt32();
			SizeImage = reader.ReadUInt32();
			HorizontalResolution = reader.ReadInt32();
			VerticalResolution = reader.ReadInt32();
			ColorsUsed = reader.ReadUInt32();
			ImportantColors = reader.ReadUInt32();
		}
	}
}
