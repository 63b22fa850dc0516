using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelvaZa.Core.Images.Win32.Msi
{
    /// <summary>
    /// An open installer database. Each table wrapper is read on first use and kept.
    /// </summary>
    public class Database : IDisposable
    {
        IntPtr _iHandle;
        Files _files;
        Components _components;
        Directories _directories;
        Media _media;
        Streams _streams;
        RegistryKeys _registryKeys;
        Properties _properties;
        EnvironmentEntries _environment;
        SummaryInfo _summaryInfo;
        Upgrades _upgrades;
        CustomActions _customActions;
        Icons _icons;
        Shortcuts _shortcuts;

        public IntPtr Handle { get { return _iHandle; } }

        public Database(string sPath, MsiDll.MsidbOPEN mode)
        {
            if (MsiDll.MsiOpenDatabase(sPath, (IntPtr)mode, out _iHandle) != 0)
                throw new MsiException(MessageTable.DatabaseOpenFailure);
        }

        public Files Files { get { return _files ?? (_files = new Files(this)); } }
        public Components Components { get { return _components ?? (_components = new Components(this)); } }
        public Directories Directories { get { return _directories ?? (_directories = new Directories(this)); } }
        public Media Media { get { return _media ?? (_media = new Media(this)); } }
        public Streams Streams { get { return _streams ?? (_streams = new Streams(this)); } }
        public RegistryKeys RegistryKeys { get { return _registryKeys ?? (_registryKeys = new RegistryKeys(this)); } }
        public Properties Properties { get { return _properties ?? (_properties = new Properties(this)); } }
        public EnvironmentEntries Environment { get { return _environment ?? (_environment = new EnvironmentEntries(this)); } }
        public SummaryInfo SummaryInfo { get { return _summaryInfo ?? (_summaryInfo = new SummaryInfo(this)); } }
        public Upgrades Upgrades { get { return _upgrades ?? (_upgrades = new Upgrades(this)); } }
        public CustomActions CustomActions { get { return _customActions ?? (_customActions = new CustomActions(this)); } }
        public Icons Icons { get { return _icons ?? (_icons = new Icons(this)); } }
        public Shortcuts Shortcuts { get { return _shortcuts ?? (_shortcuts = new Shortcuts(this)); } }

        /// <summary>
        /// Writes the summary information, then commits every change to the package file. A
        /// database opened in transact mode keeps nothing that is not committed.
        /// </summary>
        public void Commit()
        {
            _CloseSummaryInfo();
            if (MsiDll.MsiDatabaseCommit(_iHandle) != 0)
                throw new MsiException(string.Format(MessageTable.GenericMSIFailureFormat, "DatabaseCommit"));
        }

        void _CloseSummaryInfo()
        {
            if (_summaryInfo != null)
            {
                _summaryInfo.Dispose();
                _summaryInfo = null;
            }
        }

        public void Dispose()
        {
            _CloseSummaryInfo();
            if (_iHandle != IntPtr.Zero)
            {
                MsiDll.MsiCloseHandle(_iHandle);
                _iHandle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// The MsiAssembly table's Attributes column.
    /// </summary>
    public enum AssemblyAttributes
    {
        DotNet = 0,
        Win32 = 1
    }

    /// <summary>
    /// Rows of one table, keyed by their first column; a key read twice keeps the later row. A
    /// failing query is only traced and leaves the rows read so far.
    /// </summary>
    public abstract class MsiTable<T> : IEnumerable<T> where T : class
    {
        List<T> _lRows = new List<T>();
        Dictionary<string, T> _dictRows = new Dictionary<string, T>();

        protected MsiTable(Database db, string sQuery)
        {
            try
            {
                using (View v = new View(db, sQuery))
                {
                    v.Execute();
                    while (v.Fetch())
                    {
                        T row = CreateRow(v.Record);
                        _lRows.Add(row);
                        _dictRows[v.Record.GetString(1)] = row;
                    }
                }
            }
            catch (MsiException e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        protected abstract T CreateRow(Record r);

        /// <summary>
        /// Inserts a row with the given column values and keeps it under its key.
        /// </summary>
        protected void InsertRow(Database db, string sInsert, string sKey, T row, params object[] values)
        {
            using (View v = new View(db, sInsert))
            using (Record r = new Record(values.Length))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] is int)
                        r.SetInt(i + 1, (int)values[i]);
                    else
                        r.SetString(i + 1, (string)values[i]);
                }
                v.Execute(r);
            }
            _lRows.Add(row);
            _dictRows[sKey] = row;
        }

        public int Count { get { return _lRows.Count; } }

        /// <summary>
        /// Null when no row has the key.
        /// </summary>
        public T this[string sKey]
        {
            get
            {
                T row;
                return sKey != null && _dictRows.TryGetValue(sKey, out row) ? row : null;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _lRows.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _lRows.GetEnumerator();
        }
    }

    public class File
    {
        public string Id;
        public string Component;
        /// <summary>
        /// "short|long" or a single name.
        /// </summary>
        public string Filename;

        public File(string sId, string sComponent, string sFilename)
        {
            Id = sId;
            Component = sComponent;
            Filename = sFilename;
        }
    }

    public class Files : MsiTable<File>
    {
        public Files(Database db) : base(db, "SELECT `File`, `Component_`, `FileName` FROM `File`") { }

        protected override File CreateRow(Record r)
        {
            return new File(r.GetString(1), r.GetString(2), r.GetString(3));
        }
    }

    public class Components : MsiTable<Component>
    {
        Database _db;

        public Components(Database db) : base(db, "SELECT `Component`, `ComponentId`, `Directory_`, `Attributes` FROM `Component`") { _db = db; }

        /// <summary>
        /// The component with that ComponentId, or null.
        /// </summary>
        public Component this[Guid guidComponentId]
        {
            get
            {
                foreach (Component c in this)
                    if (c.ComponentId == guidComponentId)
                        return c;
                return null;
            }
        }

        /// <summary>
        /// Gives the component a new ComponentId (written braced and upper-case).
        /// </summary>
        public void ChangeComponentId(Component component, Guid guidComponentId)
        {
            using (View v = new View(_db, "UPDATE `Component` SET `Component`.`ComponentId` = ? WHERE `Component`.`Component` = ?"))
            using (Record r = new Record(2))
            {
                r.SetString(1, guidComponentId.ToString("B").ToUpper());
                r.SetString(2, component.Id);
                v.Execute(r);
            }
            component.ComponentId = guidComponentId;
        }

        /// <summary>
        /// A component without a ComponentId gets Guid.Empty.
        /// </summary>
        protected override Component CreateRow(Record r)
        {
            string sGuid = r.GetString(2);
            return new Component(r.GetString(1), sGuid.Length == 0 ? Guid.Empty : new Guid(sGuid), r.GetString(3), r.GetInt(4));
        }
    }

    public class Directory
    {
        public string DirectoryId;
        public string Directory_Parent;
        /// <summary>
        /// "[target[:source]]" names, each possibly "short|long".
        /// </summary>
        public string DefaultDir;

        public Directory(string sDirectoryId, string sDirectory_Parent, string sDefaultDir)
        {
            DirectoryId = sDirectoryId;
            Directory_Parent = sDirectory_Parent;
            DefaultDir = sDefaultDir;
        }
    }

    public class Directories : MsiTable<Directory>
    {
        Database _db;

        public Directories(Database db) : base(db, "SELECT `Directory`, `Directory_Parent`, `DefaultDir` FROM `Directory`") { _db = db; }

        /// <summary>
        /// A DefaultDir without a '|' gets its short name put in front, as Shortcut does with its
        /// file name.
        /// </summary>
        public void Add(Directory dir)
        {
            if (!dir.DefaultDir.Contains("|"))
                dir.DefaultDir = MsiDll.CreateDosFilename(dir.DefaultDir) + "|" + dir.DefaultDir;
            InsertRow(_db, "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES (?,?,?)",
                dir.DirectoryId, dir, dir.DirectoryId, dir.Directory_Parent, dir.DefaultDir);
        }

        protected override Directory CreateRow(Record r)
        {
            return new Directory(r.GetString(1), r.GetString(2), r.GetString(3));
        }
    }

    public class EnvironmentEntry
    {
        public string Id;
        /// <summary>
        /// The variable name with its action prefix ("=", "+", "-", "!", "*").
        /// </summary>
        public string Name;
        public string Value;
        public string Component;

        public EnvironmentEntry(string sId, string sName, string sValue, string sComponent)
        {
            Id = sId;
            Name = sName;
            Value = sValue;
            Component = sComponent;
        }
    }

    public class EnvironmentEntries : MsiTable<EnvironmentEntry>
    {
        public EnvironmentEntries(Database db) : base(db, "SELECT `Environment`, `Name`, `Value`, `Component_` FROM `Environment`") { }

        protected override EnvironmentEntry CreateRow(Record r)
        {
            return new EnvironmentEntry(r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4));
        }
    }

    public class CustomAction
    {
        public string Action;
        public int Type;
        public string Source;
        public string Target;

        public CustomAction(string sAction, int iType, string sSource, string sTarget)
        {
            Action = sAction;
            Type = iType;
            Source = sSource;
            Target = sTarget;
        }
    }

    public class CustomActions : MsiTable<CustomAction>
    {
        Database _db;

        public CustomActions(Database db) : base(db, "SELECT `Action`, `Type`, `Source`, `Target` FROM `CustomAction`") { _db = db; }

        protected override CustomAction CreateRow(Record r)
        {
            return new CustomAction(r.GetString(1), r.GetInt(2), r.GetString(3), r.GetString(4));
        }

        public void ChangeTarget(CustomAction action, string sTarget)
        {
            using (View v = new View(_db, "UPDATE `CustomAction` SET `CustomAction`.`Target` = ? WHERE `CustomAction`.`Action` = ?"))
            using (Record r = new Record(2))
            {
                r.SetString(1, sTarget);
                r.SetString(2, action.Action);
                v.Execute(r);
            }
            action.Target = sTarget;
        }
    }

    /// <summary>
    /// The Icon table: icons that shortcuts and the product entry name by key.
    /// </summary>
    public class Icons
    {
        Database _db;

        public Icons(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Adds an icon row whose data is read from the file at sFilePath while the row is inserted.
        /// A row of that name (a template's default icon) is replaced, as Streams.SetStream does.
        /// </summary>
        public void Add(string sName, string sFilePath)
        {
            using (View v = new View(_db, "DELETE FROM `Icon` WHERE `Name` = ?"))
            using (Record p = new Record(1))
            {
                p.SetString(1, sName);
                v.Execute(p);
            }
            using (View v = new View(_db, "INSERT INTO `Icon` (`Name`, `Data`) VALUES (?, ?)"))
            using (Record r = new Record(2))
            {
                r.SetString(1, sName);
                r.SetStream(2, sFilePath);
                v.Execute(r);
            }
        }
    }
}
