/*
 * Holds one string slot and one integer slot for each Properties member. Integer slots start at
 * UnknownInt (-1) and string slots start at null. The slot count is the enum's member count, read
 * once in the static constructor, and enum values index the arrays directly, so members must stay
 * numbered from 0 to count-1. Equality and hashing cover every slot, while Save and Load persist
 * only environment properties.
 */
using System;
using System.IO;

namespace Braretro.XStream.Model.Automata
{
	public class PropertyVector
	{
		/// <summary>
		/// Do not change the ordering of properties, as it is serialized.
		/// </summary>
		public enum Properties : int
		{
			ProcessDiscriminant		= 0,
			ThreadDiscriminant		= 1,
			PredecessorPage			= 2,
			SuccessorPage			= 3,
			OperatingSystem			= 4
		}

		/// <summary>
		/// Do not change the ordering of operating systems, as it is serialized.
		/// </summary>
		public enum OperatingSystems : int
		{
			Unknown					= -1,
			WinXP					= 1,
			Vista					= 2,
			Win7					= 3
		}

		public const long UnknownInt = -1;

		private string[] _asValues;
		private long[] _alValues;

		private static long _lPropertyCount;

		static PropertyVector()
		{
			_lPropertyCount = Enum.GetValues(typeof(PropertyVector.Properties)).Length;
		}

		public PropertyVector()
		{
			_asValues = new string[PropertyCount];
			_alValues = new long[PropertyCount];
			for (int i = 0; i < _alValues.Length; i++)
			{
				_alValues[i] = UnknownInt;
			}
		}

		public static long PropertyCount
		{
			get { return _lPropertyCount; }
		}

		public string GetStringValue(Properties prop)
		{
			return _asValues[(int)prop];
		}

		public void SetStringValue(Properties prop, string s)
		{
			_asValues[(int)prop] = s;
		}

		public long GetIntValue(Properties prop)
		{
			return _alValues[(int)prop];
		}

		public void SetIntValue(Properties prop, long l)
		{
			_alValues[(int)prop] = l;
		}

		/// <summary>
		/// Only ProcessDiscriminant is a string property; every other member, and any unlisted
		/// value, counts as an integer.
		/// </summary>
		public static bool IsIntProperty(Properties prop)
		{
			switch (prop)
			{
				case Properties.ThreadDiscriminant:
				case Properties.PredecessorPage:
				case Properties.SuccessorPage:
					return true;

				case Properties.ProcessDiscriminant:
					return false;

				case Properties.OperatingSystem:
					return true;

				default:
					return true;
			}
		}

		public static bool IsEnvironmentProperty(Properties prop)
		{
			if (prop == Properties.OperatingSystem) { return true; }

			return false;
		}

		public override bool Equals(object obj)
		{
			PropertyVector pv = obj as PropertyVector;
			if (pv == null) { return false; }

			// String slots compare by value through the string operator, so equal text held in
			// separate instances still matches.
			for (int i = 0; i < PropertyVector.PropertyCount; i++)
			{
				if (_asValues[i] != pv._asValues[i]) { return false; }
				if (_alValues[i] != pv._alValues[i]) { return false; }
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Sums the slot hashes, skipping null strings, so equal vectors get equal hashes.
			int iVal = 0;
			for (int i = 0; i < PropertyVector.PropertyCount; i++)
			{
				if (_asValues[i] != null) { iVal += _asValues[i].GetHashCode(); }
				iVal += _alValues[i].GetHashCode();
			}

			return iVal;
		}

		/// <summary>
		/// A non-NT platform gives Unknown. Major version 5 gives WinXP, 6.0 gives Vista, any other
		/// 6.x gives Win7, and any other major gives Unknown.
		/// </summary>
		public static OperatingSystems GetCurrentOperatingSystem()
		{
			OperatingSystems o = OperatingSystems.Unknown;
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) { return o; }

			switch (Environment.OSVersion.Version.Major)
			{
				case 5:
					return OperatingSystems.WinXP;

				case 6:
					if (Environment.OSVersion.Version.Minor == 0)
					{
						return OperatingSystems.Vista;
					}
					else
					{
						return OperatingSystems.Win7;
					}
			}

			return o;
		}

		/// <summary>
		/// Writes a UInt32 count of environment properties, then for each one its UInt32 id and
		/// either an Int64 or a string. With only OperatingSystem counted, that is count 1, id 4
		/// and an Int64.
		/// </summary>
		public void Save(BinaryWriter writer)
		{
			// count the number of environment properties set...
			long cEnvProps = 0;
			for (int i = 0; i < _lPropertyCount; i++)
			{
				if (PropertyVector.IsEnvironmentProperty((Properties)i)) { cEnvProps++; }
			}

			writer.Write((UInt32)cEnvProps);

			for (int i = 0; i < _lPropertyCount; i++)
			{
				Properties prop = (Properties)i;
				if (PropertyVector.IsEnvironmentProperty(prop))
				{
					writer.Write((UInt32)prop);
					if (IsIntProperty(prop))
					{
						writer.Write(_alValues[i]);
					}
					else
					{
						writer.Write(_asValues[i]);
					}
				}
			}
		}

		/// <summary>
		/// Slots absent from the stream keep their current values. An id of 5 or more takes the
		/// integer branch of IsIntProperty, reads an Int64 and then throws IndexOutOfRangeException
		/// when it indexes the arrays.
		/// </summary>
		public void Load(BinaryReader reader)
		{
			UInt32 cEnvProps = reader.ReadUInt32();

			for (UInt32 i = 0; i < cEnvProps; i++)
			{
				UInt32 prop = reader.ReadUInt32();
				if (IsIntProperty((PropertyVector.Properties)prop))
				{
					Int64 l = reader.ReadInt64();
					SetIntValue((Properties)prop, l);
				}
				else
				{
					String s = reader.ReadString();
					SetStringValue((Properties)prop, s);
				}
			}
		}
	}
}
