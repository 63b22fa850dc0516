using System;
using Xenocode.Client.Attributes;

using SC = System.Collections;
using System.Collections.Generic;

namespace PelvaZa.Config
{
    /// <summary>
    /// Equality is ordinal and case-sensitive on Name, while sorting ignores case. Equals and
    /// GetHashCode throw if Name is null.
    /// </summary>
    public class ServiceDependency
    {
        //Properties

        private string _sName;

        /// <summary>
        /// Gets or sets the dependency name.
        /// </summary>
        [RenameSymbol(false)]
        public string Name
        {
            get { return _sName; }
            set { _sName = value; }
        }

        /// <summary>
        /// Creates a new ServiceDependency.
        /// </summary>
        public ServiceDependency()
        {
            _sName = "";
        }

        /// <summary>
        /// Creates a new ServiceDependency.
        /// </summary>
        public ServiceDependency(string sName)
        {
            _sName = sName;
        }

        public override bool Equals(Object obj)
        {
            if (!(obj is ServiceDependency other))
            {
                return false;
            }

            if (!Name.Equals(other.Name))
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    /// <summary>
    /// Represents a collection of service dependencies
    /// </summary>
    public class ServiceDependencyCollection : SC.Generic.IEnumerable<ServiceDependency>
    {
        private List<ServiceDependency> _lServiceDependencies;

        public int Count
        {
            get { return _lServiceDependencies.Count; }
        }

        /// <summary>
        /// Creates a new ServiceDependencyCollection.
        /// </summary>
        public ServiceDependencyCollection()
        {
            _lServiceDependencies = new List<ServiceDependency>();
        }

        /// <summary>
        /// Creates a copy of this ServiceDependencyCollection.
        /// </summary>
        public ServiceDependencyCollection CreateCopy()
        {
            ServiceDependencyCollection dependenciesCopy = new ServiceDependencyCollection();
            foreach (ServiceDependency dependency in this)
            {
                ServiceDependency dependencyCopy = new ServiceDependency(dependency.Name);
                dependenciesCopy.Add(dependencyCopy);
            }
            return dependenciesCopy;
        }

        public void Clear()
        {
            _lServiceDependencies.Clear();
        }

        /// <summary>
        /// Adds a new service dependency to the collection.
        /// </summary>
        /// <param name="service"></param>
        public void Add(ServiceDependency service)
        {
            _lServiceDependencies.Add(service);
        }

        public bool Contains(ServiceDependency item) { return _lServiceDependencies.Contains(item); }
        public bool Remove(ServiceDependency item) { return _lServiceDependencies.Remove(item); }

        /// <summary>
        /// Populates this collection with service dependencies from virtual node registry.
        /// </summary>
        public void LoadFromRegistry(VirtualContainerNode serviceNode)
        {
            VirtualValueNode vDepend = serviceNode.GetNode("DependOnService") as VirtualValueNode;
            if (vDepend != null)
            {
                // Empty entries in DependOnService are skipped. Entries are appended without
                // clearing the collection, and duplicates are kept.
                foreach (string sDepend in vDepend.StringArrayValue)
                {
                    if (!String.IsNullOrEmpty(sDepend))
                    {
                        ServiceDependency serviceDepend = new ServiceDependency(sDepend);
                        this.Add(serviceDepend);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the service dependencies from the specified xml text reader.
        /// </summary>
        /// <param name="reader"></param>
        public void Load(System.Xml.XmlTextReader reader)
        {
            Clear();

            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // Matches start tags named Dependency only; their end tags are skipped.
                    if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "Dependency")
                    {
                        ServiceDependency dependency = new ServiceDependency(reader.GetAttribute("name"));
                        _lServiceDependencies.Add(dependency);
                    }
                    // Stops at the first end tag not named Dependency. ReadEndElement then consumes the enclosing
                    // element's own end tag.
                    if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.Name != "Dependency")
                    {
                        break;
                    }
                }
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Saves this service dependency collection using specified xml writer.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            // Write out service dependencies.
            foreach (ServiceDependency dependency in _lServiceDependencies)
            {
                writer.WriteStartElement("Dependency");
                writer.WriteAttributeString("name", dependency.Name);
                writer.WriteEndElement();
            }
        }

        internal void Sort()
        {
            _lServiceDependencies.Sort(new SortComparer());
        }
        #region Implementation of IEnumerable

        public SC.Generic.IEnumerator<ServiceDependency> GetEnumerator()
        {
            return _lServiceDependencies.GetEnumerator();
        }

        SC.IEnumerator SC.IEnumerable.GetEnumerator()
        {
            return _lServiceDependencies.GetEnumerator();
        }

        #endregion
        private class SortComparer : SC.Generic.IComparer<ServiceDependency>
        {
            public int Compare(ServiceDependency x, ServiceDependency y)
            {
                // Ordinal, case-insensitive comparison, so "A" and "a" sort as equal even though
                // Equals treats them as different.
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
    }
}
