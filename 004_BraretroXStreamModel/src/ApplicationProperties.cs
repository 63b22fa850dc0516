using System;
using System.IO;

namespace Braretro.XStream.Model
{
	/// <summary>
	/// Container for generic application properties
	/// </summary>

	public class ApplicationProperties
	{
		/// <summary>
		/// Internal name of application
		/// </summary>

		public string InternalName;

		/// <summary>
		/// Major (marketing version) of application 
		/// </summary>

		public int MajorVersion;

		/// <summary>
		/// Minor (feature update version) of application
		/// </summary>

		public int MinorVersion;

		/// <summary>
		/// Build number of application
		/// </summary>

		public int BuildVersion;

		/// <summary>
		/// Revision number of application
		/// </summary>

		public int RevisionVersion;

		/// <summary>
		/// Version of Cask layer this application was built with
		/// </summary>

		public int LayerVersion;

		/// <summary>
		/// Local GUID used by OS for tracking purposes
		/// </summary>

		public Guid ApplicationGuid;

		/// <summary>
		/// GUID of Braretro layer this application was built with
		/// </summary>

		public Guid LayerGuid;

		/// <summary>
		/// Initializes a new instance of the <see cref="ApplicationProperties" /> class.
		/// </summary>

		public ApplicationProperties()
		{
			// Defaults keep Save from writing a null name.
			InternalName = "";

			ApplicationGuid = Guid.Empty;
			LayerGuid = Guid.Empty;
		}

		/// <summary>
		/// Saves the application properties to the specified writer
		/// </summary>

		public void Save(BinaryWriter writer)
		{
			// BinaryWriter.Write(string) throws on null, so a null name is stored as an empty
			// string; Load then returns "" rather than null.
			writer.Write(InternalName == null ? "" : InternalName);
			// Field order here must match Load exactly; the format has no version byte or field
			// tags, so any reorder or added field breaks existing files.
			writer.Write(MajorVersion);
			writer.Write(MinorVersion);
			writer.Write(BuildVersion);
			writer.Write(RevisionVersion);
			writer.Write(LayerVersion);
			// A Guid serializes to 16 bytes; Load reads back the same length.
			writer.Write(ApplicationGuid.ToByteArray());
			writer.Write(LayerGuid.ToByteArray());
		}

		/// <summary>
		/// Loads the application properties from the specified reader.
		/// </summary>

		public void Load(BinaryReader reader)
		{
			InternalName = reader.ReadString();
			MajorVersion = reader.ReadInt32();
			MinorVersion = reader.ReadInt32();
			BuildVersion = reader.ReadInt32();
			RevisionVersion = reader.ReadInt32();
			LayerVersion = reader.ReadInt32();
			// The byte count is taken from an empty Guid so it stays equal to what Save wrote (16
			// bytes).
			ApplicationGuid = new Guid(reader.ReadBytes(Guid.Empty.ToByteArray().Length));
			LayerGuid = new Guid(reader.ReadBytes(Guid.Empty.ToByteArray().Length));
		}
	}
}
