/*
 * One 4-byte palette entry stored as blue, green, red, reserved. Save and Load use this order, and
 * Reserved is set only by Load.
 */
using System.IO;

namespace PelvaZa.Core.Images.Icon
{
	public class RGBQUAD
	{
		private byte _Blue;
		private byte _Green;
		private byte _Red;
		private byte _Reserved;
		/// <summary>
		/// ICONIMAGE.SizeOf uses this per palette entry.
		/// </summary>
		public static uint SizeOf = 4;

		public byte Red
		{
			get
			{
				return _Red;
			}
			set
			{
				_Red = value;
			}
		}

		public byte Green
		{
			get
			{
				return _Green;
			}
			set
			{
				_Green = value;
			}
		}

		public byte Blue
		{
			get
			{
				return _Blue;
			}
			set
			{
				_Blue = value;
			}
		}

		public byte Reserved
		{
			get
			{
				return _Reserved;
			}
		}

		public void Save(BinaryWriter writer)
		{
			writer.Write(Blue);
			writer.Write(Green);
			writer.Write(Red);
			writer.Write(Reserved);
		}

		public void Load(BinaryReader reader)
		{
			Blue = reader.ReadByte();
			Green = reader.ReadByte();
			Red = reader.ReadByte();
			_Reserved = reader.ReadByte();
		}
	}
}
