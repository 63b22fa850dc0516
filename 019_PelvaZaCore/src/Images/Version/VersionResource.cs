using System;
using System.IO;
using Braretro.Common.Utility.Win32;
using PelvaZa.Core.Images.PE;

namespace PelvaZa.Core.Images.Version
{
	/// <summary>
	/// This is a class for editing the Version Resource, typically used as application meta data such as Name, Description, and Version
	/// </summary>
	public class VersionResource
	{

		private bool _fIsFromScratch;
		private ResourceEntry _re;
		private VS_VersionInfo _versionInfo;

		/// <summary>
		/// Assembly Copyright property
		/// </summary>
		public string Copyright
		{
			get
			{
				return _GetString("LegalCopyright");
			}
			set
			{
				_SetString("LegalCopyright", value);
			}
		}

		/// <summary>
		/// Assembly Title property
		/// </summary>
		public string Title
		{
			get
			{
				return _GetString("ProductName");
			}
			set
			{
				_SetString("ProductName", value);
			}
		}

		/// <summary>
		/// Assembly Provider property
		/// </summary>
		public string Publisher
		{
			get
			{
				return _GetString("CompanyName");
			}
			set
			{
				_SetString("CompanyName", value);
			}
		}

		/// <summary>
		/// Assembly Description property
		/// </summary>
		public string Description
		{
			get
			{
				return _GetString("Comments");
			}
			set
			{
				_SetString("Comments", value);
				if (_fIsFromScratch)
					_SetString("FileDescription", value);
			}
		}

		/// <summary>
		/// Assembly Version property
		/// </summary>
		public string Version
		{
			get
			{
				return _GetString("ProductVersion");
			}
			set
			{
				_SetString("ProductVersion", value);

				string[] aVersion = value.Split('.');

				this._versionInfo.Value.dwProductVersionMS = ParseInt(aVersion[0], 0) * 65536 + (aVersion.Length > 1 ? ParseInt(aVersion[1], 0) : 0); ;
				this._versionInfo.Value.dwProductVersionLS = (aVersion.Length > 2 ? ParseInt(aVersion[2], 0) : 0) * 65536 + (aVersion.Length > 3 ? ParseInt(aVersion[3], 0) : 0);
				// File version and FileDescription follow the product values only for a freshly
				// built resource, so an existing executable keeps its own file version.
				if (this._fIsFromScratch)
				{
					_SetString("FileVersion", value);
					this._versionInfo.Value.dwFileVersionMS = ParseInt(aVersion[0], 0) * 65536 + (aVersion.Length > 1 ? ParseInt(aVersion[1], 0) : 0); ;
					this._versionInfo.Value.dwFileVersionLS = (aVersion.Length > 2 ? ParseInt(aVersion[2], 0) : 0) * 65536 + (aVersion.Length > 3 ? ParseInt(aVersion[3], 0) : 0);
				}
			}
		}

		/// <summary>
		/// The iDefault argument is overwritten by TryParse, so a failed parse always yields 0
		/// whatever default is passed.
		/// </summary>
		static int ParseInt(string sInt, int iDefault)
		{
			if (int.TryParse(sInt, out iDefault))
				return iDefault;
			return 0;
		}
		#region Custom Meta Information (not standard in .Net meta data)

		/// <summary>
		/// Assembly Official Website property
		/// </summary>
		public string Website
		{
			get
			{
				return this._GetString("Website");
			}
			set
			{
				this._SetString("Website", value);
			}
		}
		#endregion

		/// <summary>
		/// Create a Version Resource editor based from an existing retrieved version info resource
		/// </summary>
		/// <param name="re"></param>
		public VersionResource(ResourceEntry re)
		{
			this._Initialize(re);
		}

		/// <summary>
		/// Reads a PE file to see if there's an existing version resource
		/// Otherwise creates a new version meta data
		/// </summary>
		/// <param name="stm">Stream containing Exe code, set to null if none</param>
		/// <param name="sFilenameOrPath">Filename (just the base name is enough) of the Exe</param>
		public VersionResource(Stream stm, string sFilenameOrPath)
		{
			// Any failure while reading the PE falls through to a fresh resource rather than
			// throwing.
			if (stm != null && PE.PE.IsPE(stm))
			{
				// retrieving version resource from specified PE
				try
				{
					PE.PE pe = new PE.PE(stm, true, null, true, true, true, null, null);
					if (pe.ResourceTable != null)
					{
						// Only the top-level entry with type id 16 counts; its nested language
						// entries are reached through _Data.
						foreach (ResourceEntry reResourceType in pe.ResourceTable.IdEntries)
						{
							// if this is a version resource
							if (reResourceType.Id == Win32VersionResourceType)
							{
								// found it
								this._Initialize(reResourceType);
								// Returning here skips the InternalName and OriginalFilename
								// defaults, so an existing resource keeps its own names.
								return;
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}
			this._CreateFromScratch();
			// Generate some data if none is present yet
			if (!string.IsNullOrEmpty(sFilenameOrPath))
			{
				// Only the base name is kept and its extension is forced to ".exe", e.g.
				// "C:\\apps\\tool.dll" becomes "tool.exe".
				string sExternalName = Path.ChangeExtension(Path.GetFileName(sFilenameOrPath), ".exe");
				this._SetString("InternalName", sExternalName);
				this._SetString("OriginalFilename", sExternalName);
			}
		}

		public VersionResource(Stream stm) : this(stm, string.Empty)	{}

		public VersionResource() : this(null, string.Empty)	{}

		/// <summary>
		/// Set the minimum data for the resource to be added into an executable
		/// </summary>
		private void _CreateFromScratch()
		{
			this._fIsFromScratch = true;
			// The new info already holds one StringFileInfo with one empty StringTable, which
			// _SetString needs as Children[0].
			this._versionInfo = new VS_VersionInfo();
			// These keys are created empty first so they appear in this order in the written
			// table.
			this._SetString("Comments", "");
			this._SetString("CompanyName", "");
			this._SetString("FileDescription", "");
			this._SetString("FileVersion", "");
			this._SetString("InternalName", "");
			this._SetString("LegalCopyright", "");
			this._SetString("OriginalFilename", "");
			this._SetString("ProductName", "");
			this._SetString("ProductVersion", "");
			// Setting Version while _fIsFromScratch is true also fills FileVersion and both
			// fixed-info version pairs.
			this.Version = "1.0.0.0";

		}

		/// <summary>
		/// Save the version resource
		/// </summary>
		/// <returns>Returns a ResourceEntry if you need the actual bytes</returns>
		public ResourceEntry ToResourceEntry()
		{
			// put in the new string
			this._Data = this._versionInfo.ToBytes();
			// The entry is created on first save when the object was built from scratch, so it is
			// null before this call.
			return this._re;
		}

		/// <summary>
		/// Add the version resource into an executable.
		/// </summary>
		/// <param name="sPath"></param>
		/// <returns></returns>
		public bool AddToExe(string sPath)
		{

			// put in resource
			byte[] abData = this._versionInfo.ToBytes();

			// Passing false keeps the executable's other resources; only the version entry with
			// name id 1 and language 0 is replaced.
			IntPtr hUpdate = Win32Api.BeginUpdateResource(sPath, false);
			System.Runtime.InteropServices.Marshal.GetLastWin32Error();
			if (hUpdate == IntPtr.Zero)
				return false;
			// On failure here the update handle stays open and no changes are written.
			if (!Win32Api.UpdateResource(hUpdate, (int)Win32VersionResourceType, 1, 0, abData))
				return false;


			if (!Win32Api.EndUpdateResource(hUpdate, false))
				return false;

			return true;
		}

		/// <summary>
		/// Initializes the values of this class from the version resource byte structure
		/// </summary>
		/// <param name="re"></param>
		void _Initialize(ResourceEntry re)
		{
			this._fIsFromScratch = false;
			this._re = re;
			this._versionInfo = VS_VersionInfo.Create(this._Data);

		}

		byte[] _Data
		{
			get
			{
				try
				{
					// Data sits two levels down: type entry, then name entry, then language entry;
					// any missing level gives an empty array.
					return ((this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable.IdEntries[0] as ResourceEntry).Data;
				}
				catch (Exception)
				{
					return new byte[0];
				}
			}
			set
			{
				// Each level of the type/name/language tree is created only if absent, so saving
				// onto a read entry overwrites just the data bytes.
				if (this._re == null)
				{
					this._re = new ResourceEntry();
					this._re.Id = Win32VersionResourceType;
				}
				if (this._re.ResourceTable == null)
				{
					this._re.ResourceTable = new ResourceTable();
					this._re.ResourceTable.MajorVersion = 0;
				}
				if (this._re.ResourceTable.IdEntries.Count < 1)
				{
					this._re.ResourceTable.IdEntries.Add(new ResourceEntry());
					(this._re.ResourceTable.IdEntries[0] as ResourceEntry).Id = 1;
				}
				if ((this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable == null)
				{
					(this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable = new ResourceTable();
					(this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable.MajorVersion = 0;
				}
				if ((this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable.IdEntries.Count < 1)
				{
					(this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable.IdEntries.Add(new ResourceEntry());
					((this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable.IdEntries[0] as ResourceEntry).CodePage = 0;
				}
				((this._re.ResourceTable.IdEntries[0] as ResourceEntry).ResourceTable.IdEntries[0] as ResourceEntry).Data = value;
			}
		}

		/// <summary>
		/// Add a custom meta data into the version resource data. This is not a proper assembly meta data, 
		/// this is just simply put in the version info resource.
		/// </summary>
		/// <param name="sName"></param>
		/// <param name="sValue"></param>
		public void AddCustomMetadata(string sName, string sValue)
		{
			this._SetString(sName, sValue);
		}

		string _GetString(string sName)
		{
			// Lookups use only the first StringTable; keys are compared case-sensitively and the
			// first match wins.
			foreach (MyString ms in this._versionInfo.StringFileInfo.Children[0].Children)
			{
				if (string.Compare(ms.Key, sName) == 0)
					return ms.Value.TrimEnd('\0');
			}

			return string.Empty;
		}

		void _SetString(string sName, string sValue)
		{
			foreach (MyString ms in this._versionInfo.StringFileInfo.Children[0].Children)
			{
				if (string.Compare(ms.Key, sName) == 0)
				{
					ms.Value = sValue;
					return;
				}
			}
			// String doesn't exist yet - Add it
			MyString ms2 = new MyString();
			ms2.Key = sName;
			ms2.Value = sValue;

			this._versionInfo.StringFileInfo.Children[0].Children.Add(ms2);

		}

		#region Windows Resource Data Constants

		/// <summary>
		/// Resource type 16 is RT_VERSION.
		/// </summary>
		private const uint Win32VersionResourceType = 16;

		#endregion
	}
}
