/*
 * Loads an MSI's assembly rows into Assembly objects in two passes over the Database. The
 * MsiAssembly table creates one entry per row with its Component, manifest File and attributes.
 * The MsiAssemblyName table then fills in name, version, culture, public key token and
 * architecture on the entry found by component. The second pass depends on the first, both throw
 * MsiException with MissingKey when a key cannot be resolved, and every lookup is a linear scan of
 * the list built here.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PelvaZa.Core.Images.Win32.Msi
{
    public class Assemblies : IEnumerable<Assembly>
    {
        private Database _db;
        private List<Assembly> _lAssemblies;

        public Assemblies(Database db)
        {
            _db = db;
            _lAssemblies = new List<Assembly>();

            using (View v = new View(_db, "SELECT `Component_`, `File_Manifest`, `Attributes` FROM `MsiAssembly`"))
            {
                v.Execute();
                while (v.Fetch())
                {
                    // Record columns are numbered from 1 in SELECT order, so 1 is Component_, 2 is
                    // File_Manifest and 3 is Attributes.
                    Component c = _db.Components[v.Record.GetString(1)];
                    if (c == null)
                        throw new MsiException(MessageTable.MissingKey);

                    File f = _db.Files[v.Record.GetString(2)];
                    if (f == null)
                        throw new MsiException(MessageTable.MissingKey);

                    // The Attributes integer is cast straight to the enum; the identity strings
                    // start as null and are set in the next pass.
                    AssemblyAttributes iAttribs = (AssemblyAttributes)v.Record.GetInt(3);

                    _lAssemblies.Add(new Assembly(c, f, iAttribs, null, null, null, null, null));
                }
            }

            using (View v = new View(_db, "SELECT `Component_`, `Name`, `Value` FROM `MsiAssemblyName`"))
            {
                v.Execute();
                while (v.Fetch())
                {
                    Component c = _db.Components[v.Record.GetString(1)];
                    if (c == null)
                        throw new MsiException(MessageTable.MissingKey);

                    // When several MsiAssembly rows share a component, only the first entry
                    // receives these values.
                    Assembly a = LookupAssemblyByComponent(c);
                    if (a == null)
                        throw new MsiException(MessageTable.MissingKey);

                    // Property names are lowercased before matching, so Name and NAME both fill
                    // Name; other properties are ignored, and a repeated property overwrites the
                    // earlier value.
                    switch (v.Record.GetString(2).ToLower())
                    {
                        case "name":
                            a.Name = v.Record.GetString(3);
                            break;
                        case "version":
                            a.Version = v.Record.GetString(3);
                            break;
                        case "culture":
                            a.Culture = v.Record.GetString(3);
                            break;
                        case "publickeytoken":
                            a.PublicKeyToken = v.Record.GetString(3);
                            break;
                        case "processorarchitecture":
                            a.ProcessorArchitecture = v.Record.GetString(3);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Compares with ==, which for Component is reference equality, so c must be the very
        /// instance the Database handed out.
        /// </summary>
        public Assembly LookupAssemblyByComponent(Component c)
        {
            foreach (Assembly a in _lAssemblies)
            {
                if (a.Component == c)
                    return a;
            }
            return null;
        }

        /// <summary>
        /// Matches the component's Id key exactly and case-sensitively.
        /// </summary>
        public Assembly LookupAssemblyByComponentId(String sId)
        {
            foreach (Assembly a in _lAssemblies)
            {
                if (a.Component.Id == sId)
                    return a;
            }
            return null;
        }

        /// <summary>
        /// Name and culture compare case-insensitively under the current culture and version
        /// compares exactly; a null sCulture matches an entry whose Culture was never set.
        /// </summary>
        public Assembly LookupAssemblyByName(String sName, String sVersion, String sCulture)
        {
            foreach (Assembly a in _lAssemblies)
            {
                if (String.Equals(a.Name, sName, StringComparison.CurrentCultureIgnoreCase) && a.Version == sVersion && String.Equals(a.Culture, sCulture, StringComparison.CurrentCultureIgnoreCase))
                    return a;
            }
            return null;
        }

        #region IEnumerable Members

        public IEnumerator<Assembly> GetEnumerator()
        {
            return _lAssemblies.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _lAssemblies.GetEnumerator();
        }

        #endregion
    }

    /// <summary>
    /// Holder for one assembly row. Name, Version, Culture, PublicKeyToken and
    /// ProcessorArchitecture stay null unless a matching MsiAssemblyName row supplies them.
    /// </summary>
    public class Assembly
    {
        public Component Component;
        public File File;
        public AssemblyAttributes AssemblyAttributes;
        public String Name;
        public String Version;
        public String Culture;
        public String PublicKeyToken;
        public String ProcessorArchitecture;

        public Assembly(Component component, File file, AssemblyAttributes attribs, String sName, String sVersion, String sCulture, String sPublicKeyToken, String sProcessorArchitecture)
        {
            Component = component;
            File = file;
            AssemblyAttributes = attribs;
            Name = sName;
            Version = sVersion;
            Culture = sCulture;
            PublicKeyToken = sPublicKeyToken;
            ProcessorArchitecture = sProcessorArchitecture;
        }
    }
}
