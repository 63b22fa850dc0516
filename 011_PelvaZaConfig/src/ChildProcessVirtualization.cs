using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Xml;
using Xenocode.Client.Attributes;

namespace PelvaZa.Config
{
    /// <summary>
    /// Represents a single isolated process exception
    /// </summary>
    public class ChildProcessException : IEquatable<ChildProcessException>
    {
        private readonly string _sName;

        /// <summary>
        /// Constructs an isolated process exception
        /// </summary>
        /// <param name="sName">Name of the process to be an exception</param>
        public ChildProcessException(string sName)
        {
            _sName = sName;
        }

        /// <summary>
        /// Gets the executable name of the process
        /// </summary>
        [RenameSymbol(false)]
        public string Name
        {
            get { return _sName; }
        }

        #region IEquatable, Equals, GetHashCode
        /// <summary>
        /// Determines whether two <see cref="ChildProcessException"/> objects have the same value.
        /// </summary>
        /// <param name="other">An object to compare to this instance.</param>
        /// <returns>true if the specified object is equal to the current <see cref="ChildProcessException"/> object; otherwise, false.</returns>
        public bool Equals(ChildProcessException other)
        {
            if (other == null)
                return false;

            if (object.ReferenceEquals(this, other))
                return true;

            // Names compare case-insensitively, so "App.exe" and "app.exe" are equal; GetHashCode
            // uses the same comparer to stay consistent.
            return string.Equals(this._sName, other._sName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether two <see cref="ChildProcessException"/> object have the same value.
        /// </summary>
        /// <param name="obj">The object to compare to this instance.</param>
        /// <returns>true if <paramref name="obj"/> is a <see cref="ChildProcessException"/> and its value is the same as this instance; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (object.ReferenceEquals(this, obj))
                return true;

            // Exact type match, so an instance of a derived type never equals a base instance.
            if (obj.GetType() != this.GetType())
                return false;

            return Equals((ChildProcessException)obj);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            // Throws if the name is null, since the comparer requires a value.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_sName);
        }
        #endregion IEquatable, Equals, GetHashCode
    }

    /// <summary>
    /// Represents configuration of an isolated process
    /// </summary>
    public class ChildProcessVirtualization
    {
        VirtualizationSettings  _vm;
        List<ChildProcessException> _aChildProcessExceptions;       // A list of exceptions
        List<Guid> _aExternalComServerExceptions;                   // A list of objects to be accessed outside VM context
        bool _fSpawnVm;                                             // should child processes be spawned inside the VM
        bool _fSpawnComServers;                                     // should COM servers that are spawned from this runtime be spawned from our service process

        /// <summary>
        /// Constructs process virtualization settings
        /// </summary>
        /// <param name="vm">Parent VM session setting</param>
        public ChildProcessVirtualization(VirtualizationSettings vm)
        {
            _vm = vm;

            // defaults
            _fSpawnVm = true;
            _fSpawnComServers = false;

            _aChildProcessExceptions = new List<ChildProcessException>();
            _aExternalComServerExceptions = new List<Guid>();
        }


        /// <summary>
        /// Gets a read only copy of the exceptions list
        /// </summary>
        public ReadOnlyCollection<ChildProcessException> Exceptions
        {
            get { return _aChildProcessExceptions.AsReadOnly(); }
        }

        /// <summary>
        /// Gets a read only copy of the COM exceptions list
        /// </summary>
        public ReadOnlyCollection<Guid> ExternalComServerExceptions
        {
            get { return _aExternalComServerExceptions.AsReadOnly(); }
        }

        /// <summary>
        /// Adds an isolated process exception
        /// </summary>
        /// <param name="sName">Executable name of the process to exclude from isolation</param>
        public void AddException(string sName)
        {
            AddException(new ChildProcessException(sName));
        }
        /// <summary>
        /// Adds an isolated process exception
        /// </summary>
        public void AddException(ChildProcessException exception)
        {
            // Duplicates are not rejected; the same name can be added more than once.
            _aChildProcessExceptions.Add(exception);
            _MarkChanged();
        }

        /// <summary>
        /// Adds an External COM exception given a class identifier.
        /// </summary>
        /// <param name="clsid">Class identifier that should be excluded from COM server isolation.</param>
        public void AddExternalComServerException(Guid clsid)
        {
            _aExternalComServerExceptions.Add(clsid);
            _MarkChanged();
        }

        /// <summary>
        /// Clears all exceptions
        /// </summary>
        public void Clear()
        {
            _aChildProcessExceptions.Clear();
            _aExternalComServerExceptions.Clear();
            _MarkChanged();
        }      

        /// <summary>
        /// Gets/Sets a value that determines whether a child process is run inside boxed "guest" OS.
        /// </summary>
        public bool SpawnVm
        {
            get { return _fSpawnVm; }
            set
            {
                if (_fSpawnVm != value)
                {
                    // The parent is marked changed before the field is set; there is no changed
                    // flag of its own.
                    _MarkChanged();
                    _fSpawnVm = value;
                }
            }
        }

        /// <summary>
        /// Gets or a sets a value that determines whether COM servers are spawned also within the VM or reside on the host.
        /// </summary>
        public bool SpawnComServers
        {
            get { return _fSpawnComServers; }
            set
            {
                if (value != _fSpawnComServers)
                {
                    _MarkChanged();
                    _fSpawnComServers = value;
                }
            }
        }

        /// <summary>
        /// Saves configuration settings to an XmlTextWriter.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("spawnVm", XmlConvert.ToString(_fSpawnVm));
            writer.WriteAttributeString("spawnExternalComServers", XmlConvert.ToString(_fSpawnComServers));

            foreach (ChildProcessException exception in _aChildProcessExceptions)
            {
                writer.WriteStartElement("ChildProcessException");
                writer.WriteAttributeString("name", exception.Name);
                writer.WriteEndElement();
            }

            // Write the COM exceptions
            foreach (Guid guid in _aExternalComServerExceptions)
            {
                writer.WriteStartElement("ExternalComServerException");
                writer.WriteAttributeString("clsid", guid.ToString());
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Loads configuration settings from an XmlTextReader.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // clear any preexisting configuration
            _aChildProcessExceptions.Clear();
            // Load clears the lists directly without calling _MarkChanged, so loading does not
            // mark the parent changed.
            _aExternalComServerExceptions.Clear();

            string sSpawnVm = reader.GetAttribute("spawnVm");
            if (!string.IsNullOrEmpty(sSpawnVm))
            {
                // bool.Parse accepts only "True"/"False" in any case, matching what
                // XmlConvert.ToString writes in Save; "1" or "0" would throw.
                _fSpawnVm = bool.Parse(sSpawnVm);
            }

            string sSpawnComServers = reader.GetAttribute("spawnExternalComServers");
            if (!string.IsNullOrEmpty(sSpawnComServers))
            {
                _fSpawnComServers = bool.Parse(sSpawnComServers);
            }

            // A self-closing element has no children or end tag, so reading on would consume the
            // parent's nodes.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // Checks the name on every node, including end tags; a self-closing exception
                    // element has no end tag, so each entry is added once.
                    if (reader.Name == "ChildProcessException")
                    {
                        string sName = reader.GetAttribute("name");
                        _aChildProcessExceptions.Add(new ChildProcessException(sName));
                    }

                    // Add the COM exceptions to the running list.
                    if (reader.Name == "ExternalComServerException")
                    {
                        string sClsid = reader.GetAttribute("clsid");
                        // new Guid throws when the clsid attribute is missing or malformed.
                        _aExternalComServerExceptions.Add(new Guid(sClsid));
                    }

                    // Stops at the first end element it meets, which is taken as the closing tag
                    // of this element, since exception elements are self-closing.
                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        #region Private Methods
        private void _MarkChanged()
        {
            // Without a parent VM, changes are not recorded anywhere.
            if (_vm != null)
                _vm.MarkChanged();
        }
        #endregion
    }
}
