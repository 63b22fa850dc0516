/*
 * Wraps the Windows Installer API through MsiDll so that code can read and edit an installer
 * database. View opens a SQL query on a Database handle, Execute runs it (optionally with a Record
 * of values bound to its ? markers), and Fetch steps through the result rows, each exposed as a
 * Record. ProgIds, Properties, RegistryKeys, Shortcuts, Upgrades and Verbs load their whole table
 * into memory in their constructor. Writes go through an INSERT, UPDATE or DELETE view first and
 * then update that cached copy. Streams and MsiStream move binary data in and out of the _Streams
 * table, and SummaryInfo reads and writes summary properties and persists them when disposed.
 * Record, View and SummaryInfo own native handles that are released only in Dispose, so callers
 * wrap them in using blocks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Braretro.Common.Utility;
using System.Diagnostics;
using System.IO;
namespace PelvaZa.Core.Images.Win32.Msi
{
	/// <summary>
	/// Thrown by the wrappers below when an msi.dll call returns an error code they do not handle;
	/// the table constructors catch it and only trace the message.
	/// </summary>
	public class MsiException:Exception
	{
		public MsiException():base(MessageTable.GenericMsiFailure)
		{
		}
		public MsiException(string s):base(s)
		{
		}

	}
	/// <summary>
	/// Read-only, forward-only stream over one stream field of a Record. It reads through the
	/// record's handle rather than holding a copy, so for a fetched row it is usable only until the
	/// View's next Fetch or Dispose.
	/// </summary>
	public class MsiStream:Stream
	{
		/// <summary>
		/// The record is only referenced here; MsiStream never disposes it.
		/// </summary>
		Record _r;
		int _iField;
		/// <summary>
		/// Taken once at construction from MsiRecordDataSize and not changed by reads.
		/// </summary>
		long _lLength;
		/// <summary>
		/// Counts the bytes handed out by Read; nothing else moves it.
		/// </summary>
		long _lPos;
		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override void Flush()
		{
		}

		public override long Length
		{
			get { return _lLength; }
		}

		public override long Position
		{
			get
			{
				return _lPos;
			}
			set
			{
			}
		}

		/// <summary>
		/// Each call continues where the previous one stopped in the record field, and a return of
		/// 0 means the field is exhausted.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int iCount)
		{
			int iBytesRead=iCount;
			byte[] target = offset == 0 ? buffer : new byte[iCount];
			// iBytesRead goes in as the buffer size and comes back as the number of bytes read.
			// offset is not passed on, so with a nonzero offset the data is read into a separate
			// array and then copied to buffer[offset].
			if (MsiDll.MsiRecordReadStream(_r.Handle, _iField, target, ref iBytesRead) != 0)
				throw new MsiException(MessageTable.StreamReadError);
			// Example: Read(buf, 10, 4) reads into a fresh 4-byte array; if 3 bytes arrive they
			// are copied to buf[10] through buf[12] and 3 is returned.
			if (target != buffer)
				Array.Copy(target, 0, buffer, offset, iBytesRead);
			_lPos += iBytesRead;
			return iBytesRead;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return 0;
		}

		public override void SetLength(long value)
		{
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
		}

		/// <summary>
		/// The Record must already hold a stream in field iField; field indexes are 1-based, as in
		/// every MSI record call here.
		/// </summary>
		public MsiStream(Record r, int iField)
		{
			_r = r;
			_iField = iField;
			_lLength = MsiDll.MsiRecordDataSize(_r.Handle, _iField);
		}
	}
	/// <summary>
	/// In-memory copy of one ProgId row; its setters change only this object, never the database.
	/// </summary>
	public class ProgId
	{
		string _sProgId;
		string _sProgId_Parent;
		string _sClass_;
		string _sDescription;
		string _sIcon_;
		short _wIconIndex;
		public string Name
		{
			get { return _sProgId; }
			set { _sProgId = value; }
		}
		public string ProgId_Parent
		{
			get { return _sProgId_Parent; }
			set { _sProgId_Parent = value; }
		}
		public string Class_
		{
			get { return _sClass_; }
			set { _sClass_ = value; }
		}
		public string Description
		{
			get { return _sDescription; }
			set { _sDescription=value; }
		}
		public string Icon_
		{
			get { return _sIcon_; }
			set { _sIcon_ = value; }
		}
		public short IconIndex
		{
			get { return _wIconIndex; }
			set { _wIconIndex = value; }
		}
		public ProgId(string sName, string sProgId_Parent, string sClass_, string sDescription, string sIcon_, short wIconIndex)
		{
			_sProgId=sName;
			_sProgId_Parent=sProgId_Parent;
			_sClass_=sClass_;
			_sDescription=sDescription;
			_sIcon_=sIcon_;
			_wIconIndex=wIconIndex;
		}

	}
	/// <summary>
	/// Filled once from the database in the constructor and never reread, so rows added to the
	/// table other than through Add are not seen.
	/// </summary>
	public class ProgIds : IEnumerable<ProgId>
	{
		Database _db;
		List<ProgId> _lProgIds;
		public ProgIds(Database db)
		{
			_db = db;
			_lProgIds = new List<ProgId>();

			// If the view cannot be opened or a read fails, the MsiException is traced and
			// swallowed, keeping whatever rows were read so far; a database with no ProgId table
			// therefore gives an empty collection.
			try
			{
				using (View v = new View(_db, "SELECT `ProgId`, `ProgId_Parent`, `Class_`, `Description`, `Icon_`, `IconIndex` FROM `ProgId`"))
				{
					v.Execute();
					while (v.Fetch())
					{
						// Columns are numbered from 1 in query order. IconIndex is read as an int
						// and narrowed to short, so a null column, which MsiRecordGetInteger
						// reports as MSI_NULL_INTEGER (0x80000000), becomes 0 after the unchecked
						// cast.
						ProgId progId = new ProgId(v.Record.GetString(1), v.Record.GetString(2), v.Record.GetString(3), v.Record.GetString(4), v.Record.GetString(5), (short)v.Record.GetInt(6));
						_lProgIds.Add(progId);
					}
				}
			}
			catch (MsiException e)
			{
				Trace.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// The row is inserted first and cached only if Execute succeeds; a failing insert, such as
		/// one with a duplicate key, throws and leaves the list unchanged.
		/// </summary>
		public void Add(ProgId progId)
		{
			using (View v = new View(_db, "INSERT INTO `ProgId` (`ProgId`, `ProgId_Parent`, `Class_`, `Description`, `Icon_`, `IconIndex`) VALUES (?,?,?,?,?,?)"))
			{
				using (Record r = new Record(12))
				{
					r.SetString(1,progId.Name);
					r.SetString(2 ,progId.ProgId_Parent);
					r.SetString(3,progId.Class_);
					r.SetString(4,progId.Description);
					r.SetString(5,progId.Icon_);
					r.SetInt(6,progId.IconIndex);
					v.Execute(r);
				}

			}
			_lProgIds.Add(progId);

		}
		#region IEnumerable<ProgId> Members

		public IEnumerator<ProgId> GetEnumerator()
		{
			return _lProgIds.GetEnumerator();
		}

		#endregion
		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _lProgIds.GetEnumerator();
		}

		#endregion
	}
	/// <summary>
	/// Caches the Property table as a dictionary from property name to value.
	/// </summary>
	public class Properties
	{
		Database _db;
		Dictionary<string, string> _dictProperties;
		public Properties(Database db)
		{
			_db = db;
			_dictProperties = new Dictionary<string, string>();
			// As in ProgIds, a missing table or failed read is traced and leaves the dictionary
			// empty or partly filled.
			try
			{
				using (View v = new View(_db, "SELECT `Property`, `Value` FROM `Property`"))
				{
					v.Execute();
					while (v.Fetch())
					{
						// Assigning by index rather than calling Add means a repeated name keeps
						// the last value fetched instead of throwing.
						_dictProperties[v.Record.GetString(1)] = v.Record.GetString(2);
					}
				}
			}
			catch (MsiException e)
			{
				Trace.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// The getter answers from the cache only and returns null for an unknown key. The setter
		/// writes to the database before touching the cache, so a failed write leaves the cache as
		/// it was.
		/// </summary>
		public string this[string sKey]
		{
			get
			{
				if (_dictProperties.ContainsKey(sKey))
					return _dictProperties[sKey];
				else
					return null;
			}
			set
			{
				// An existing row is updated. For an unknown key a new row is inserted, and the
				// cache below gains the key.
				using (View v = new View(_db, _dictProperties.ContainsKey(sKey) ? "UPDATE `Property` SET `Property`.`Value` = ? WHERE `Property`.`Property` = ?" : "INSERT INTO `Property` (`Value`, `Property`) VALUES (?, ?)"))
				{
					using (Record r = new Record(2))
					{
						// Both SQL texts bind the value to parameter 1 and the name to parameter
						// 2, which is why the INSERT lists `Value` before `Property`.
						r.SetString(1, value);
						r.SetString(2, sKey);
						v.Execute(r);
					}
				}
				_dictProperties[sKey] = value;
			}
		}

		/// <summary>
		/// Returns the dictionary's live key collection, so it reflects later sets; adding a new
		/// property while enumerating it throws.
		/// </summary>
		public IEnumerable<string> PropertyList
		{
			get
			{
				return _dictProperties.Keys;
			}
		}
		/// <summary>
		/// Each of these standard-property shortcuts returns null when its row is absent.
		/// </summary>
		public string ProductName
		{
			get { return this["ProductName"]; }
		}
		public string ProductCode
		{
			get { return this["ProductCode"]; }
		}
		public string ProductVersion
		{
			get { return this["ProductVersion"]; }
		}
		public string Manufacturer
		{
			get { return this["Manufacturer"]; }
		}

		public string ProductLanguage
		{
			get { return this["ProductLanguage"]; }
		}


	}
	/// <summary>
	/// Owns one MSI record handle, either from MsiCreateRecord or handed over by View.Fetch.
	/// Dispose closes it and zeroes the field, so a second Dispose does nothing.
	/// </summary>
	public class Record : IDisposable
	{
		IntPtr _iHandle;


		public IntPtr Handle
		{
			get { return _iHandle; }
		}

		public Record(int iCols)
		{
			_iHandle = MsiDll.MsiCreateRecord(iCols);
		}

		public Record(IntPtr iHandle)
		{
			_iHandle = iHandle;
		}

		/// <summary>
		/// Starts with a 1024-character buffer. A longer value fails with ERROR_MORE_DATA, and iLen
		/// comes back as its length without the terminating null, so one slot is added and the read
		/// is repeated. Example: a 1500-character value gives iLen 1500, capacity 1501, and the
		/// second call fills it.
		/// </summary>
		public string GetString(int i)
		{
			StringBuilder s = new StringBuilder(1024);
			int iLen = s.Capacity;

			int iError;
			if ((iError = MsiDll.MsiRecordGetString(_iHandle, i, s, ref iLen)) == MsiDll.ERROR_MORE_DATA)
			{
				iLen++;
				s.Capacity = iLen;
				iError = MsiDll.MsiRecordGetString(_iHandle, i, s, ref iLen);
				if (iError != 0) throw new MsiException(MessageTable.RecordReadFailure);
			}
			else if (iError != 0) throw new MsiException(MessageTable.RecordReadFailure);
			return s.ToString();
		}

		/// <summary>
		/// Returns the raw integer with no error check; a null or non-integer field comes back as
		/// MSI_NULL_INTEGER.
		/// </summary>
		public int GetInt(int i)
		{
			return MsiDll.MsiRecordGetInteger(_iHandle, i);
		}

		/// <summary>
		/// The returned stream reads through this record's handle, so it must be consumed before
		/// this Record is disposed.
		/// </summary>
		public MsiStream GetStream(int i)
		{
			return new MsiStream(this, i);
		}

		/// <summary>
		/// sFilePath names a file whose contents become the stream data of field i.
		/// </summary>
		public void SetStream(int i, string sFilePath)
		{
			MsiDll.MsiRecordSetStream(_iHandle, i, sFilePath);
		}

		public void SetInt(int i, int value)
		{
			MsiDll.MsiRecordSetInteger(_iHandle, i, value);
		}

		public void SetString(int i, string s)
		{
			MsiDll.MsiRecordSetString(_iHandle, i, s);
		}

		#region IDisposable Members

		public void Dispose()
		{
			if (_iHandle != IntPtr.Zero)
			{
				MsiDll.MsiCloseHandle(_iHandle);
				_iHandle = IntPtr.Zero;
			}
		}

		#endregion
	}
	/// <summary>
	/// Plain copy of one Registry row; Root holds the table's integer root code.
	/// </summary>
	public class Registry
	{
		public string RegistryId;
		public int Root;
		public string Key;
		public string Name;
		public string Value;
		public string Component;
		public Registry(string sRegistry, int nRoot, string sKey, string sName, string sValue, string sComponent)
		{
			RegistryId = sRegistry;
			Root = nRoot;
			Key = sKey;
			Name = sName;
			Value = sValue;
			Component = sComponent;
		}
	}
	public class RegistryKeys : IEnumerable<Registry>
	{
		Database _db;
		List<Registry> _lRegistryKeys;
		public RegistryKeys(Database db)
		{
			_db = db;
			_lRegistryKeys = new List<Registry>();

			// A missing table or failed read is traced and swallowed, leaving the rows read so
			// far.
			try
			{
				using (View v = new View(_db, "SELECT `Registry`, `Root`, `Key`, `Name`, `Value`, `Component_` FROM `Registry`"))
				{
					v.Execute();
					while (v.Fetch())
					{
						Registry reg = new Registry(v.Record.GetString(1), v.Record.GetInt(2), v.Record.GetString(3), v.Record.GetString(4), v.Record.GetString(5), v.Record.GetString(6));
						_lRegistryKeys.Add(reg);
					}
				}
			}
			catch (MsiException e)
			{
				Trace.WriteLine(e.Message);
			}
		}

		public void Add(Registry reg)
		{
			using (View v = new View(_db, "INSERT INTO `Registry` (`Registry`, `Root`, `Key`, `Name`, `Value`, `Component_`) VALUES (?,?,?,?,?,?)"))
			{
				using (Record r = new Record(6))
				{
					r.SetString(1,reg.RegistryId);
					r.SetInt(2,reg.Root);
					r.SetString(3, reg.Key);
					r.SetString(4, reg.Name);
					r.SetString(5, reg.Value);
					r.SetString(6, reg.Component);
					v.Execute(r);
				}

			}
			_lRegistryKeys.Add(reg);

		}

		/// <summary>
		/// Linear search that returns the first cached row whose RegistryId equals s by ordinal
		/// comparison, or null if none does.
		/// </summary>
		public Registry this[string s]
		{
			get
			{
				foreach (Registry reg in _lRegistryKeys)
				{
					if (reg.RegistryId == s)
						return reg;
				}
				return null;
			}
		}
		#region IEnumerable<Registry> Members

		public IEnumerator<Registry> GetEnumerator()
		{
			return _lRegistryKeys.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _lRegistryKeys.GetEnumerator();
		}

		#endregion

		public int Count
		{
			get { return _lRegistryKeys.Count; }
		}
	}
	/// <summary>
	/// Plain holder of an action name, its condition and its sequence number.
	/// </summary>
	public class SequenceRow
	{
		public string Action;
		public string Condition;
		public int Sequence;

		public SequenceRow(string sAction, string sCondition, int iSequence)
		{
			Action = sAction;
			Condition = sCondition;
			Sequence = iSequence;
		}
	}
	public class Shortcut
	{
		string _sShortcutId;
		string _sDirectory_;
		string _sFilename;
		string _sComponent_;
		string _sTarget;
		string _sArguments;
		string _sDescription;
		short _wHotkey;
		string _sIcon_;
		short _wIconIndex;
		short _wShowCmd;
		string _sWkDir;

		public string ShortcutId
		{
			get { return _sShortcutId; }
			set { _sShortcutId = value; }
		}
		public string Directory_
		{
			get { return _sDirectory_; }
			set { _sDirectory_ = value; }
		}
		public string Filename
		{
			get { return _sFilename; }
			set { _sFilename = value; }
		}
		public string Component_
		{
			get { return _sComponent_; }
			set { _sComponent_ = value; }
		}
		public string Target
		{
			get { return _sTarget; }
			set { _sTarget = value; }
		}
		public string Arguments
		{
			get { return _sArguments; }
			set { _sArguments = value; }
		}
		public string Description
		{
			get { return _sDescription; }
			set { _sDescription = value; }
		}
		public short Hotkey
		{
			get { return _wHotkey; }
			set { _wHotkey = value; }
		}
		public string Icon_
		{
			get { return _sIcon_; }
			set { _sIcon_ = value; }
		}
		public short IconIndex
		{
			get { return _wIconIndex; }
			set { _wIconIndex = value; }
		}
		public short ShowCmd
		{
			get { return _wShowCmd; }
			set { _wShowCmd = value; }
		}
		public string WkDir
		{
			get { return _sWkDir; }
			set { _sWkDir = value; }
		}

		public Shortcut(string sShortcutId, string sDirectory_, string sFilename, string sComponent_, string sTarget, string sArguments, string sDescription, short wHotkey, string sIcon_, short wIconIndex, short wShowCmd, string sWkDir)
		{
			_sShortcutId = sShortcutId;
			_sDirectory_ = sDirectory_;
			// Name is kept in short|long form. A name that already contains '|' is stored as is;
			// otherwise a short name from MsiDll.CreateDosFilename is put in front. sFilename must
			// not be null, since Contains is called on it.
			_sFilename = sFilename.Contains("|") ? sFilename : MsiDll.CreateDosFilename(sFilename) + "|" + sFilename;
			_sComponent_ = sComponent_;
			_sTarget = sTarget;
			_sArguments = sArguments;
			_sDescription = sDescription;
			_wHotkey = wHotkey;
			_sIcon_ = sIcon_;
			_wIconIndex = wIconIndex;
			_wShowCmd = wShowCmd;
			_sWkDir = sWkDir;
		}
		/// <summary>
		/// Splits at the first '|'. Example: for "APP~1.LNK|App Launcher.lnk", DosFilename is
		/// "APP~1.LNK" and DisplayFilename is "App Launcher.lnk"; a name with no '|' is returned
		/// whole by both. Setting Filename directly skips the short-name step in the constructor.
		/// </summary>
		public string DosFilename
		{
			get
			{
				return Filename.Contains("|") ? Filename.Substring(0, Filename.IndexOf("|")) : Filename;
			}
		}
		public string DisplayFilename
		{
			get
			{
				return Filename.Contains("|") ? Filename.Substring(Filename.IndexOf("|") + 1) : Filename;
			}
		}
	}
	public class Shortcuts : IEnumerable<Shortcut>
	{
		Database _db;
		List<Shortcut> _lShortcuts;
		public Shortcuts(Database db)
		{
			_db = db;
			_lShortcuts = new List<Shortcut>();
			// A missing table or failed read is traced and leaves the rows read so far.
			try
			{
				using (View v = new View(_db, "SELECT `Shortcut`, `Directory_`, `Name`, `Component_`, `Target`, `Arguments`, `Description`, `Hotkey`, `Icon_`, `IconIndex`, `ShowCmd`, `WkDir` FROM `Shortcut`"))
				{
					v.Execute();
					while (v.Fetch())
					{
						// Hotkey, IconIndex and ShowCmd are narrowed from int to short, so a null
						// column becomes 0, as in ProgIds. The Name column goes through the
						// constructor's short|long handling.
						Shortcut shortcut = new Shortcut(v.Record.GetString(1), v.Record.GetString(2), v.Record.GetString(3), v.Record.GetString(4), v.Record.GetString(5), v.Record.GetString(6), v.Record.GetString(7), (short)v.Record.GetInt(8), v.Record.GetString(9), (short)v.Record.GetInt(10), (short)v.Record.GetInt(11), v.Record.GetString(12));
						_lShortcuts.Add(shortcut);
					}
				}
			}
			catch (MsiException e)
			{
				Trace.WriteLine(e.Message);
			}
		}

		public void Add(Shortcut shortcut)
		{
			using (View v = new View(_db, "INSERT INTO `Shortcut` (`Shortcut`, `Directory_`, `Name`, `Component_`, `Target`, `Arguments`, `Description`, `Hotkey`, `Icon_`, `IconIndex`, `ShowCmd`, `WkDir`) VALUES (?,?,?,?,?,?,?,?,?,?,?,?)"))
			{
				using (Record r = new Record(12))
				{
					r.SetString(1,shortcut.ShortcutId);
					r.SetString(2,shortcut.Directory_);
					// Filename is written in its stored short|long form.
					r.SetString(3,shortcut.Filename);
					r.SetString(4,shortcut.Component_);
					r.SetString(5,shortcut.Target);
					r.SetString(6,shortcut.Arguments);
					r.SetString(7,shortcut.Description);
					r.SetInt(8,shortcut.Hotkey);
					r.SetString(9,shortcut.Icon_);
					r.SetInt(10,shortcut.IconIndex);
					r.SetInt(11,shortcut.ShowCmd);
					r.SetString(12,shortcut.WkDir);
					v.Execute(r);
				}

			}
			_lShortcuts.Add(shortcut);

		}
		#region IEnumerable<Shortcut> Members

		public IEnumerator<Shortcut> GetEnumerator()
		{
			return _lShortcuts.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _lShortcuts.GetEnumerator();
		}

		#endregion
	}
	/// <summary>
	/// Works directly on the _Streams system table and keeps no cache, so every call queries the
	/// database.
	/// </summary>
	public class Streams
	{
		Database _db;
		public Streams(Database db)
		{
			_db = db;
		}

		public IList<string> StreamNames
		{
			get
			{
				IList<string> lNames = new List<string>();
				using (View v = new View(_db, "SELECT `Name` FROM `_Streams`"))
				{
					v.Execute();
					while (v.Fetch())
					{
						lNames.Add(v.Record.GetString(1));
					}
				}
				return lNames;
			}
		}

		/// <summary>
		/// The data is copied into a TempFileStream inside the using block because the fetched
		/// Record, and the MsiStream reading through it, are closed when the View is disposed. The
		/// copy is rewound so the caller reads from the start. Throws MsiException when no stream
		/// has that name.
		/// </summary>
		public Stream GetStream(string sStream)
		{
			using (View v = new View(_db, "SELECT `Data` FROM `_Streams` WHERE `Name` = ?"))
			{
				using (Record p = new Record(1))
				{
					p.SetString(1, sStream);
					v.Execute(p);
				}
				if (!v.Fetch())
				{
					throw new MsiException(MessageTable.MissingStream);
				}
				MsiStream ms = v.Record.GetStream(1);
				TempFileStream result = new TempFileStream();
				Util.CopyStream(ms, result);
				result.Seek(0, SeekOrigin.Begin);
				return result;
			}
		}

		public void SetStream(string sStream, string sFilename)
		{
			// Removing any stream of that name first keeps the INSERT below from colliding with an
			// existing row.
			using (View v = new View(_db, "DELETE FROM `_Streams` WHERE `Name` = ?"))
			{
				using (Record p = new Record(1))
				{
					p.SetString(1, sStream);
					v.Execute(p);
				}
			}
			using (View v = new View(_db, "INSERT INTO `_Streams` (`Name`,`Data`) VALUES (?, ?)"))
			{
				using (Record r = new Record(2))
				{
					r.SetString(1, sStream);
					r.SetStream(2, sFilename);
					v.Execute(r);
				}
			}
		}
	}
	/// <summary>
	/// Holds a summary-information handle; property changes are made under this handle and written
	/// by MsiSummaryInfoPersist in Dispose.
	/// </summary>
	public class SummaryInfo : IDisposable
	{
		/// <summary>
		/// VARIANT type codes that the summary API uses to tag each property value.
		/// </summary>
		enum DataType : int
		{
			VT_I2 = 2,
			VT_I4 = 3,
			VT_LPSTR = 30,
			VT_LPWSTR = 31
		};
		/// <summary>
		/// Summary-information property IDs, passed straight to the API as integers.
		/// </summary>
		public enum PropertySet : int
		{
			Codepage = 1,
			Title = 2,
			Subject = 3,
			Author = 4,
			Keywords = 5,
			Comments = 6,
			Template = 7,
			LastSavedBy = 8,
			RevisionNumber = 9,
			LastPrinted = 11,
			CreateTime = 12,
			LastSaveTime = 13,
			PageCount = 14,
			WordCount = 15,
			CharacterCount = 16,
			CreatingApplication = 18,
			Security = 19
		};
		IntPtr _iHandle;

		public IntPtr Handle
		{
			get { return _iHandle; }
		}

		public SummaryInfo(string sDatabasePath)
		{
			// 100 is passed as the maximum number of properties that may be updated through this
			// handle. The property count is fetched only to check that the handle works, and its
			// value is discarded.
			if (MsiDll.MsiGetSummaryInformation(IntPtr.Zero, sDatabasePath, 100, ref _iHandle)!=0) throw new MsiException(MessageTable.DatabaseOpenFailure);
			int count=0;
			if((MsiDll.MsiSummaryInfoGetPropertyCount(_iHandle, ref count))!=0) throw new MsiException(MessageTable.DatabaseOpenFailure);
		}

		public SummaryInfo(Database db)
		{
			// Opens the summary information of an already open database through its handle, so the
			// path argument is left empty.
			if (MsiDll.MsiGetSummaryInformation(db.Handle, "", 100, ref _iHandle) != 0) throw new MsiException(MessageTable.DatabaseOpenFailure);
			int count = 0;
			if ((MsiDll.MsiSummaryInfoGetPropertyCount(_iHandle, ref count)) != 0) throw new MsiException(MessageTable.DatabaseOpenFailure);
		}

		/// <summary>
		/// The 100-character buffer only fills the call's string argument; the value itself arrives
		/// in pValue. A property not tagged VT_I2 throws a wrong-type MsiException even though the
		/// call succeeded.
		/// </summary>
		public short GetShortProperty(PropertySet property)
		{
			uint puType = 0;
			int pValue = 0;
			System.Runtime.InteropServices.ComTypes.FILETIME pftValue;
			string szValue = new string(' ', 100);
			int cchValue = 100;
			int error;
			if ((error = MsiDll.MsiSummaryInfoGetProperty(_iHandle, (int)property, ref puType, ref pValue, out pftValue, szValue, ref cchValue)) != 0)
				throw new MsiException(string.Format(MessageTable.GenericMSIFailureFormat, "SummaryInfoGetProperty"));

			if (puType != (uint)DataType.VT_I2)
				throw new MsiException(string.Format(MessageTable.GenericMsiWrongTypeFormat, "SummaryInfoGetProperty"));
			return (short)pValue;
		}
		/// <summary>
		/// Same steps as GetShortProperty, but it requires VT_I4 and returns the full int.
		/// </summary>
		public int GetIntProperty(PropertySet property)
		{
			uint puType = 0;
			int pValue = 0;
			System.Runtime.InteropServices.ComTypes.FILETIME pftValue;
			string szValue = new string(' ', 100);
			int cchValue = 100;
			int error;
			if ((error = MsiDll.MsiSummaryInfoGetProperty(_iHandle, (int)property, ref puType, ref pValue, out pftValue, szValue, ref cchValue)) != 0)
				throw new MsiException(string.Format(MessageTable.GenericMSIFailureFormat, "SummaryInfoGetProperty"));

			if (puType != (uint)DataType.VT_I4)
				throw new MsiException(string.Format(MessageTable.GenericMsiWrongTypeFormat, "SummaryInfoGetProperty"));
			return pValue;
		}
		public string GetStringProperty(PropertySet property)
		{
			uint puType = 0;
			int pValue = 0;
			System.Runtime.InteropServices.ComTypes.FILETIME pftValue;
			string szValue = new string('\0', 100);
			int cchValue = 100;
			int error;
			error = MsiDll.MsiSummaryInfoGetProperty(_iHandle, (int)property, ref puType, ref pValue, out pftValue, szValue, ref cchValue);
			// When the string is longer than 100 characters, cchValue comes back as its length
			// without the terminator, so a buffer one character longer is made and the call
			// repeated.
			if (error == MsiDll.ERROR_MORE_DATA)
			{
				cchValue++;
				szValue = new string('\0', cchValue);
				error = MsiDll.MsiSummaryInfoGetProperty(_iHandle, (int)property, ref puType, ref pValue, out pftValue, szValue, ref cchValue);
			}
			if (error != 0)
				throw new MsiException(string.Format(MessageTable.GenericMSIFailureFormat, "SummaryInfoGetProperty"));

			// Only VT_LPSTR is accepted. The result is cut at the first null character of the
			// buffer.
			if (puType != (uint)DataType.VT_LPSTR)
				throw new MsiException(string.Format(MessageTable.GenericMsiWrongTypeFormat, "SummaryInfoGetProperty"));
			return szValue.Remove(szValue.IndexOf('\0'));
		}

		/// <summary>
		/// Writes a VT_LPSTR value; the integer and FILETIME arguments are zero because only the
		/// string is used for that type. The change reaches the database only when Dispose persists
		/// the handle.
		/// </summary>
		public void SetStringProperty(PropertySet property, string sValue)
		{
			System.Runtime.InteropServices.ComTypes.FILETIME f= new System.Runtime.InteropServices.ComTypes.FILETIME();
			f.dwHighDateTime = f.dwLowDateTime = 0;
			int iError=MsiDll.MsiSummaryInfoSetProperty(_iHandle, (uint)property,(uint)DataType.VT_LPSTR,0,ref f,sValue);
			if (iError != 0)
			{
				throw new MsiException(string.Format(MessageTable.GenericMSIFailureFormat, "SummaryInfoSetProperty"));
			}
		}

		public void SetIntProperty(PropertySet property, int iValue)
		{
			System.Runtime.InteropServices.ComTypes.FILETIME f = new System.Runtime.InteropServices.ComTypes.FILETIME();
			f.dwHighDateTime = f.dwLowDateTime = 0;
			// For VT_I4 only iValue is used; the zero FILETIME and empty string fill the unused
			// arguments.
			int iError = MsiDll.MsiSummaryInfoSetProperty(_iHandle, (uint)property, (uint)DataType.VT_I4, iValue, ref f, "");
			if (iError != 0)
			{
				throw new MsiException(string.Format(MessageTable.GenericMSIFailureFormat, "SummaryInfoSetProperty"));
			}
		}


		#region IDisposable Members

		/// <summary>
		/// Persists before closing, so every disposed SummaryInfo writes back its changes; a handle
		/// that was never opened is skipped.
		/// </summary>
		public void Dispose()
		{
			if(_iHandle!=IntPtr.Zero)
			{
				MsiDll.MsiSummaryInfoPersist(_iHandle);
				MsiDll.MsiCloseHandle(_iHandle);
			}
		}

		#endregion
	}
	/// <summary>
	/// UpgradeCode is held as a Guid, while the table stores it as text.
	/// </summary>
	public class Upgrade
	{
		public Guid UpgradeCode;
		public string VersionMin;
		public string VersionMax;
		public string Language;
		public int Attributes;
		public string Remove;
		public string ActionProperty;
		public Upgrade(Guid guidUpgradeCode, string sVersionMin, string sVersionMax, string sLanguage, int iAttributes, string sRemove, string sActionProperty)
		{
			UpgradeCode = guidUpgradeCode;
			VersionMin = sVersionMin;
			VersionMax = sVersionMax;
			Language = sLanguage;
			Attributes = iAttributes;
			Remove = sRemove;
			ActionProperty = sActionProperty;
		}
	}
	public class Upgrades : IEnumerable<Upgrade>
	{
		Database _db;
		List<Upgrade> _lUpgrades;
		public Upgrades(Database db)
		{
			_db = db;
			_lUpgrades = new List<Upgrade>();

			try
			{
				using (View v = new View(_db, "SELECT `UpgradeCode`, `VersionMin`, `VersionMax`, `Language`, `Attributes`, `Remove`, `ActionProperty` FROM `Upgrade`"))
				{
					v.Execute();
					while (v.Fetch())
					{
						// new Guid throws FormatException, not MsiException, on a malformed code,
						// so such a row escapes the catch below and aborts the constructor.
						Upgrade upgrade = new Upgrade(new Guid(v.Record.GetString(1)), v.Record.GetString(2), v.Record.GetString(3), v.Record.GetString(4), v.Record.GetInt(5), v.Record.GetString(6), v.Record.GetString(7));
						_lUpgrades.Add(upgrade);
					}
				}
			}
			catch (MsiException e)
			{
				Trace.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// The old row is found by its code, written as an uppercase braced GUID, together with
		/// Attributes; for example, a code whose "B" form is {ab12cd34-0000-0000-0000-000000000001}
		/// is matched as {AB12CD34-0000-0000-0000-000000000001}. The new row copies every other
		/// field from upgrade, and upgrade.UpgradeCode changes only after both statements succeed.
		/// </summary>
		public void ChangeUpgradeCode(Upgrade upgrade, Guid guidUpgradeCode)
		{
			using (View v = new View(_db, "DELETE FROM `Upgrade` WHERE `UpgradeCode` = '" + upgrade.UpgradeCode.ToString("B").ToUpper() + "' AND Attributes = " + upgrade.Attributes.ToString()))
			{
				v.Execute();
			}

			using (View v = new View(_db, "INSERT INTO `Upgrade` (`UpgradeCode`, `VersionMin`, `VersionMax`, `Language`, `Attributes`, `Remove`, `ActionProperty`) VALUES (?,?,?,?,?,?,?)"))
			{
				using (Record r = new Record(7))
				{
					r.SetString(1, guidUpgradeCode.ToString("B").ToUpper());
					r.SetString(2, upgrade.VersionMin);
					r.SetString(3, upgrade.VersionMax);
					r.SetString(4, upgrade.Language);
					r.SetInt(5, upgrade.Attributes);
					r.SetString(6, upgrade.Remove);
					r.SetString(7, upgrade.ActionProperty);
					v.Execute(r);
				}
			}

			upgrade.UpgradeCode = guidUpgradeCode;
		}
		/// <summary>
		/// Linear search that returns the first cached row with an equal Guid, or null.
		/// </summary>
		public Upgrade this[Guid g]
		{
			get
			{
				foreach (Upgrade upgrade in _lUpgrades)
				{
					if (upgrade.UpgradeCode == g)
						return upgrade;
				}
				return null;
			}
		}
		#region IEnumerable<Upgrade> Members

		public IEnumerator<Upgrade> GetEnumerator()
		{
			return _lUpgrades.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _lUpgrades.GetEnumerator();
		}

		#endregion
	}
	/// <summary>
	/// Each string setter turns null into an empty string, so every string property of a Verb is
	/// non-null once it is constructed.
	/// </summary>
	public class Verb
	{
		string _sExtension_;
		string _sVerb;
		short _wSequence;
		string _sCommand;
		string _sArgument;

		public string Extension_
		{
			get { return _sExtension_; }
			set
			{
				_sExtension_ = value;
				if (_sExtension_ == null)
					_sExtension_ = String.Empty;
			}
		}
		public string Name
		{
			get { return _sVerb; }
			set
			{
				_sVerb = value;
				if (_sVerb == null)
					_sVerb = String.Empty;
			}
		}
		public short Sequence
		{
			get { return _wSequence; }
			set { _wSequence = value; }
		}
		public string Command
		{
			get { return _sCommand; }
			set
			{
				_sCommand = value;
				if (_sCommand == null)
					_sCommand = String.Empty;
			}
		}
		public string Argument
		{
			get { return _sArgument; }
			set
			{
				_sArgument = value;
				if (_sArgument == null)
					_sArgument = String.Empty;
			}
		}

		public Verb(string sExtension_, string sName, short wSequence, string sCommand, string sArgument)
		{
			Extension_ = sExtension_;
			Name = sName;
			Sequence = wSequence;
			Command = sCommand;
			Argument = sArgument;
		}

		/// <summary>
		/// Overload used with Record.GetInt results; the value is narrowed to short, keeping only
		/// its low 16 bits.
		/// </summary>
		public Verb(string sExtension_, string sName, int iSequence, string sCommand, string sArgument)
		{
			Extension_ = sExtension_;
			Name = sName;
			Sequence = (short)iSequence;
			Command = sCommand;
			Argument = sArgument;
		}
	}
	public class Verbs : IEnumerable<Verb>
	{
		Database _db;
		List<Verb> _lVerbs;
		public Verbs(Database db)
		{
			_db = db;
			_lVerbs = new List<Verb>();
			try
			{
				using (View v = new View(_db, "SELECT `Extension_`, `Verb`, `Sequence`, `Command`, `Argument` FROM `Verb`"))
				{
					v.Execute();
					while (v.Fetch())
					{
						Verb verb = new Verb(v.Record.GetString(1), v.Record.GetString(2), v.Record.GetInt(3), v.Record.GetString(4), v.Record.GetString(5));
						_lVerbs.Add(verb);
					}
				}
			}
			catch (MsiException e)
			{
				Trace.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// A verb with a null or empty Name is dropped silently: it is neither inserted nor added
		/// to the list.
		/// </summary>
		public void Add(Verb verb)
		{
			if (String.IsNullOrEmpty(verb.Name))
				return;
			using (View v = new View(_db, "INSERT INTO `Verb` (`Extension_`, `Verb`, `Sequence`, `Command`, `Argument`) VALUES (?,?,?,?,?)"))
			{
				using (Record r = new Record(5))
				{
					r.SetString(1,verb.Extension_);
					r.SetString(2 ,verb.Name);
					r.SetInt(3, verb.Sequence);
					r.SetString(4, verb.Command);
					r.SetString(5,verb.Argument);
					v.Execute(r);
				}

			}
			_lVerbs.Add(verb);

		}
		#region IEnumerable<Verb> Members

		public IEnumerator<Verb> GetEnumerator()
		{
			return _lVerbs.GetEnumerator();
		}

		#endregion
		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _lVerbs.GetEnumerator();
		}

		#endregion
	}
	/// <summary>
	/// Owns its query handle and the Record of the current row. Use it in this order: construct,
	/// Execute once (with a parameter Record if the SQL has ? markers), then call Fetch until it
	/// returns false. Record is null before the first successful Fetch and after the last.
	/// </summary>
	public class View : IDisposable
	{
		IntPtr _iHandle;
		Record _record;

		public Record Record
		{
			get { return _record; }
		}
		/// <summary>
		/// A query that fails to parse or names a missing table fails here, and the exception
		/// message includes the query text.
		/// </summary>
		public View(Database db, string sQuery)
		{
			_record = null;
			int iError = MsiDll.MsiDatabaseOpenView(db.Handle, sQuery, out _iHandle);
			if (iError != 0)
				throw new MsiException(string.Format(MessageTable.ViewOpenFailure, sQuery));
		}

		public void Execute()
		{
			int iError = MsiDll.MsiViewExecute(_iHandle, IntPtr.Zero);
			if (iError != 0)
				throw new MsiException(MessageTable.ViewExecuteFailure);
		}
		/// <summary>
		/// Callers dispose the parameter Record right after this call, before any Fetch.
		/// </summary>
		public void Execute(Record r)
		{
			int iError = MsiDll.MsiViewExecute(_iHandle, r.Handle);
			if (iError != 0)
				throw new MsiException(MessageTable.ViewExecuteFailure);
		}
		/// <summary>
		/// Disposes the previous row's Record before fetching, so no Record or MsiStream taken from
		/// an earlier row may be used afterwards. Returns false at ERROR_NO_MORE_ITEMS and throws
		/// on any other error.
		/// </summary>
		public bool Fetch()
		{
			if (_record != null)
			{
				_record.Dispose();
				_record = null;
			}
			IntPtr iRecord = IntPtr.Zero;
			int iError = MsiDll.MsiViewFetch(_iHandle, out iRecord);
			if (iError == 0)
			{
				_record = new Record(iRecord);
				return true;
			}
			else if (iError == MsiDll.ERROR_NO_MORE_ITEMS)
				return false;

			throw new MsiException(MessageTable.ViewFetchFailure);
		}

		/// <summary>
		/// Closes the current row and the view's result set before releasing the query handle
		/// itself.
		/// </summary>
		public void Dispose()
		{
			if (_record != null)
				_record.Dispose();
			if (_iHandle != IntPtr.Zero)
			{
				MsiDll.MsiViewClose(_iHandle);
				MsiDll.MsiCloseHandle(_iHandle);
			}
		}
	}
	/// <summary>
	/// Holds a launch condition, its description text and a URL as plain fields, with no database
	/// code of its own.
	/// </summary>
	public class VsdLaunchCondition
	{
		public string Condition;
		public string Description;
		public string URL;

		public VsdLaunchCondition(string sCondition, string sDescription, string sURL)
		{
			Condition = sCondition;
			Description = sDescription;
			URL = sURL;
		}
	}
}
