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

        public void Dispose()
        {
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
        public Components(Database db) : base(db, "SELECT `Component`, `ComponentId`, `Directory_`, `Attributes` FROM `Component`") { }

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
        public Directories(Database db) : base(db, "SELECT `Directory`, `Directory_Parent`, `DefaultDir` FROM `Directory`") { }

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
}
