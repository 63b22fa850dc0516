using System;
using System.IO;

using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Prediction;

namespace Braretro.XStream.Model
{
	/// <summary>
	/// Encapsulates license related properties of a given model file
	/// </summary>

	public class LicenseProperties
	{
		/// <summary>
		/// Model license properties version
		/// </summary>

		public const int Version = 1;

		/// <summary>
		/// Model that owns license properties
		/// </summary>

		private Model _m;

		/// <summary>
		/// True is host executing this model should be ignored
		/// </summary>

		public bool AllowExecutionOnAnyHost;

		/// <summary>
		/// Domain-based restrictions on executable
		/// </summary>

		public string AuthorizedDomains;

		/// <summary>
		/// Time until the model expires
		/// </summary>

		public DateTime ExpirationTime;

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseProperties" /> class.
		/// </summary>

		public LicenseProperties(
			Model m)
		{
			//Store model reference

			_m  = m;

			//Initialize properties to benign values

			AllowExecutionOnAnyHost = false;
			// Null means no domain restriction; Save stores it as an empty string and Load maps
			// empty back to null.
			AuthorizedDomains = null;

			//Model by default is good until 2099

			ExpirationTime = new DateTime(2099, 1, 1);
		}
				
		/// <summary>
		/// Copies model license properties from another model file
		/// </summary>

		public void Copy(
			LicenseProperties lic)
		{
			//Copy state

			AllowExecutionOnAnyHost = lic.AllowExecutionOnAnyHost;
			// The expiration time is not copied; the target keeps its own value.
			AuthorizedDomains = lic.AuthorizedDomains;
		}

		/// <summary>
		/// Saves model license properties to the specified writer
		/// </summary>

		public void Save(
			BinaryWriter writer)
		{
			//Save version

			writer.Write((byte)Version);

			//Save content state

			writer.Write(AllowExecutionOnAnyHost);
			// BinaryWriter cannot write a null string.
			writer.Write(AuthorizedDomains == null ? "" : AuthorizedDomains);
			// ToBinary keeps the DateTime Kind so FromBinary restores the same instant.
			writer.Write(ExpirationTime.ToBinary());
		}

		/// <summary>
		/// Loads model license properties from the specified reader
		/// </summary>

		public void Load(
			BinaryReader reader)
		{
			//Load version

			if (reader.ReadByte() > Version)
			{
				// Only versions newer than this code are refused.
				throw new InvalidDataException("Forward license properties version");
			}

			//Load license  state

			AllowExecutionOnAnyHost = reader.ReadBoolean();
			AuthorizedDomains = reader.ReadString();

			// An empty stored string restores the null "no restriction" value.
			if (AuthorizedDomains.Length == 0)
			{
				AuthorizedDomains = null;
			}

			ExpirationTime = DateTime.FromBinary(reader.ReadInt64());
		}
	}
}
