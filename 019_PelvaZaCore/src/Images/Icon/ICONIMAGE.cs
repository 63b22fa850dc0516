/*
 * One icon image: bitmap info header, optional palette, color bits and a 1-bit mask. Load reads
 * the header first and derives the palette length and both data lengths from it. So the header's
 * doubled height and bit count drive every later read.
 */
using System;
using System.IO;

namespace PelvaZa.Core.Images.Icon
{
	public class ICONIMAGE
	{
		private BITMAPINFOHEADER _Header;
		private RGBQUAD[] _Colors;
		private byte[] _ColorData;
		private byte[] _Transparency;

		public uint SizeOf
		{
			get
			{
				// Colors, ColorData and Transparency must all be set before this is read.
				return BITMAPINFOHEADER.SizeOf + (uint)_Colors.Length * RGBQUAD.SizeOf + (uint)_ColorData.Length + (uint)_Transparency.Length;
			}
		}

		public BITMAPINFOHEADER Header
		{
			get
			{
				return _Header;
			}
			set
			{
				_Header = value;
			}
		}

		public RGBQUAD[] Colors
		{
			get
			{
				return _Colors;
			}
			set
			{
				_Colors = value;
			}
		}

		public byte[] ColorData
		{
			get
			{
				return _ColorData;
			}
			set
			{
				_ColorData = value;
			}
		}

		public byte[] Transparency
		{
			get
			{
				return _Transparency;
			}
			set
			{
				_Transparency = value;
			}
		}

		public void Save(BinaryWriter writer)
		{
			Header.Save(writer);
			if (Colors != null)
			{
				foreach (RGBQUAD OneColor in Colors)
				{
					OneColor.Save(writer);
				}
			}
			writer.Write(ColorData);
			writer.Write(Transparency);
		}

		public void Load(BinaryReader reader)
		{
			Header = new BITMAPINFOHEADER();
			Header.Load(reader);
			Colors = new RGBQUAD[_GetColorTableSize()];
			for (int I = 0; I < Colors.Length; I++)
			{
				Colors[I] = new RGBQUAD();
				Colors[I].Load(reader);
			}
			ColorData = reader.ReadBytes(GetBytesInRegion(Header.BitCount));
			Transparency = reader.ReadBytes(GetBytesInRegion(1));
		}

		/// <summary>
		/// Each row is width × bits, rounded up to whole bytes and then to a multiple of 4. For
		/// example, width 20 at 4 bits is 80 bits = 10 bytes, padded to 12; Height 40 means 20
		/// rows, so 240 bytes.
		/// </summary>
		public int GetBytesInRegion(int regionBpp)
		{
			int BytesWide = Header.Width * regionBpp;
			int PaddedBytesWide = (int)Math.Ceiling(((decimal)BytesWide) / 8.0M);
			int BytesPadding = PaddedBytesWide % 4;
			if (BytesPadding != 0)
			{
				PaddedBytesWide += (4 - BytesPadding);
			}
			return PaddedBytesWide * (Header.Height / 2);
		}

		/// <summary>
		/// Only 1-, 4- and 8-bit images carry a palette.
		/// </summary>
		private int _GetColorTableSize()
		{
			switch (Header.BitCount)
			{
				case 1:
					return 2;
				case 4:
					return 16;
				case 8:
					return 256;
				default:
					return 0;
			}
		}
	}
}
