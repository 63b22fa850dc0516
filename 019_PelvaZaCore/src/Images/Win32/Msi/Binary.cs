using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

using Braretro.Common.Utility;

namespace PelvaZa.Core.Images.Win32.Msi
{
    public class Binaries : IEnumerable<Binary>
    {
        private Database _db;
        private List<Binary> _lBinaries;

        /// <summary>
        /// Reads in all of the entries in the MSI's Binary table.
        /// </summary>
        /// <param name="db">MSI Database object</param>
        /// <remarks>The MSI class, subclasses and methods (e.g. View) all perform cleanup in
        /// DISPOSE operations, so we don't need to worry about handle cleaning.</remarks>
        public Binaries(Database db)
        {
            _db = db;
            _lBinaries = new List<Binary>();
            try
            {
                using (View v = new View(_db, "SELECT `Name`, `Data` FROM `Binary`"))
                {
                    String sName;

                    v.Execute();

                    while (v.Fetch())
                    {
                        MsiStream s = v.Record.GetStream(2);
                        // Each row's data is copied into its own temporary stream so it outlives
                        // the view and its record, then rewound so readers start at the beginning.
                        TempFileStream ms = new TempFileStream();
                        Util.CopyStream(s, ms);
                        ms.Seek(0, SeekOrigin.Begin);
                        sName = v.Record.GetString(1);
                        _lBinaries.Add(new Binary(sName, ms));
                    }
                }
            }
            catch(MsiException e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Linear case-sensitive lookup; returns null when no row has that name.
        /// </summary>
        public Binary this[string sName]
        {
            get
            {
                foreach (Binary b in _lBinaries)
                {
                    if (b.Name == sName)
                        return b;
                }
                return null;
            }
        }

        #region IEnumerable Members

        public IEnumerator<Binary> GetEnumerator()
        {
            return _lBinaries.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _lBinaries.GetEnumerator();
        }

        #endregion
    }


    public class Binary
    {
        public String Name;
        public Stream Data;

        /// <summary>
        /// A binary object stored in an MSI Binary table
        /// </summary>
        /// <param name="sName">Identifier for the row in the Binary table</param>
        /// <param name="data">The binary data</param>
        /// <remarks>The data stream should be opened in read mode (GENERIC_READ)</remarks>
        public Binary(String sName, Stream data)
        {
            Name = sName;
            Data = data;
        }
    }
}
