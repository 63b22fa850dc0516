/*
 * Holds the virtual services of a layer as Service records and fills them from one of two sources.
 * One source is the Services key of the default layer's virtual registry, where each subkey must
 * pass a filter and a chain of value checks. The other is a saved XML element in the shape that
 * Save writes. Service carries the service settings together with its failure-action, dependency
 * and privilege collections, and equality between services compares only the scalar settings. Add,
 * Remove and Clear mark the layer's configuration changed, while Load from XML fills the list
 * directly without doing so.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace PelvaZa.Config
{
    public class Service
    {
        private string _sName;
        private string _sCommandLine;
        private string _sFriendlyName;
        private string _sDescription;
        private string _sObjectName;
        private bool _fKeepAlive;
        private VirtualServiceStartType _oStart;
        private int _iType;
        private int _iErrorControl;
        private bool _fWow64;
        private int _iServiceSidType;
        private string _sGroup;

        private ServiceFailureActionCollection _cFailureActions;
        private ServiceDependencyCollection _cDependencies;
        private ServicePrivilegeCollection _cPrivileges;

        public string Name
        {
            get { return _sName; }
            set {
                _sName = value;
            }
        }
        /// <summary>
        /// True only for the AutoLoad start type; with no setter, it always follows Start.
        /// </summary>
        public bool AutoStart
        {
            get { return _oStart == VirtualServiceStartType.AutoLoad; }
        }
        public string CommandLine
        {
            get { return _sCommandLine; }
            set {
                _sCommandLine = value;
            }
        }
        public string FriendlyName
        {
            get { return _sFriendlyName; }
            set {
                _sFriendlyName = value;
            }
        }
        public string Description
        {
            get { return _sDescription; }
            set {
                _sDescription = value;
            }
        }
        public string ObjectName
        {
            get { return _sObjectName; }
            set {
                _sObjectName = value;
            }
        }
        public bool KeepAlive
        {
            get { return _fKeepAlive; }
            set {
                _fKeepAlive = value;
            }
        }
        public VirtualServiceStartType Start
        {
            get { return _oStart; }
            set {
                _oStart = value;
            }
        }
        public int Type
        {
            get { return _iType; }
            set {
                _iType = value;
            }
        }
        public int ErrorControl
        {
            get { return _iErrorControl; }
            set {
                _iErrorControl = value;
            }
        }
        public bool Wow64
        {
            get { return _fWow64; }
            set {
                _fWow64 = value;
            }
        }
        public int ServiceSidType
        {
            get { return _iServiceSidType; }
            set {
                _iServiceSidType = value;
            }
        }
        public string Group
        {
            get { return _sGroup; }
            set {
                _sGroup = value;
            }
        }

        public ServiceFailureActionCollection FailureActions
        {
            get { return _cFailureActions; }
            set {
                _cFailureActions = value;
            }
        }

        public ServiceDependencyCollection Dependencies
        {
            get { return _cDependencies; }
            set {
                _cDependencies = value;
            }
        }

        public ServicePrivilegeCollection Privileges
        {
            get { return _cPrivileges; }
            set {
                _cPrivileges = value;
            }
        }

        /// <summary>
        /// A new service starts with KeepAlive on, demand start and type 16, the bit
        /// LoadFromRegistry requires. Its strings are empty rather than null and its collections
        /// are new and empty, so the string compares in Equals and the Count checks in Save work on
        /// it.
        /// </summary>
        public Service() {
            _sName = String.Empty;
            _sCommandLine = String.Empty;
            _sFriendlyName = String.Empty;
            _sDescription = String.Empty;
            _sObjectName = String.Empty;
            _fKeepAlive = true;
            _oStart = VirtualServiceStartType.LoadOnDemand;
            _iType = 16;
            _iErrorControl = 0;
            _fWow64 = false;
            _iServiceSidType = 0;
            _sGroup = String.Empty;

            _cFailureActions = new ServiceFailureActionCollection();
            _cDependencies = new ServiceDependencyCollection();
            _cPrivileges = new ServicePrivilegeCollection();
        }
        /// <summary>
        /// Stores the three collections as given, without copying; CreateCopy passes copies so the
        /// two services do not share them.
        /// </summary>
        public Service(string sName, string sCommandLine, string sFriendlyName,
                        string sDescription, string sObjectName, bool fKeepAlive,
                        VirtualServiceStartType oStart, int iType, int iErrorControl,
                        bool fWow64, int iServiceSidType, string sGroup,
                        ServiceFailureActionCollection cFailureActions,
                        ServiceDependencyCollection cDependencies,
                        ServicePrivilegeCollection cPrivileges)
        {
            _sName = sName;
            _sCommandLine = sCommandLine;
            _sFriendlyName = sFriendlyName;
            _sDescription = sDescription;
            _sObjectName = sObjectName;
            _fKeepAlive = fKeepAlive;
            _oStart = oStart;
            _iType = iType;
            _iErrorControl = iErrorControl;
            _fWow64 = fWow64;
            _iServiceSidType = iServiceSidType;
            _sGroup = sGroup;

            _cFailureActions = cFailureActions;
            _cDependencies = cDependencies;
            _cPrivileges = cPrivileges;
        }
        /// <summary>
        /// Compares the twelve scalar settings, strings case-sensitively. Failure actions,
        /// dependencies and privileges are not compared, so two services that differ only in those
        /// are equal, and the collection's Contains and Remove match on this rule.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(!(obj is Service)) return false;

            Service s = obj as Service;

            if(!Name.Equals(s.Name)) return false;
            if(!CommandLine.Equals(s.CommandLine)) return false;
            if(!FriendlyName.Equals(s.FriendlyName)) return false;
            if(!Description.Equals(s.Description)) return false;
            if(!ObjectName.Equals(s.ObjectName)) return false;
            if(KeepAlive != s.KeepAlive) return false;
            if(Start != s.Start) return false;
            if(Type != s.Type) return false;
            if(ErrorControl != s.ErrorControl) return false;
            if(Wow64 != s.Wow64) return false;
            if(ServiceSidType != s.ServiceSidType) return false;
            if(Group != s.Group) return false;

            return true;
        }
        /// <summary>
        /// XORs the hashes of the same fields Equals compares, so equal services hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode() ^ CommandLine.GetHashCode() ^ FriendlyName.GetHashCode() ^
                Description.GetHashCode() ^ ObjectName.GetHashCode() ^ KeepAlive.GetHashCode() ^
                Start.GetHashCode() ^ Type.GetHashCode() ^ ErrorControl.GetHashCode() ^
                Wow64.GetHashCode() ^ ServiceSidType.GetHashCode() ^ Group.GetHashCode();
        }
    }

    public class ServiceCollection : IEnumerable<Service> {
        public const string ServicesKeyPath = @"@HKLM@\SYSTEM\CurrentControlSet\Services";

        private List<Service> _lVirtualServices;

        /// <summary>
        /// Its Config receives MarkChanged on every Add, Remove and Clear.
        /// </summary>
        private Layer _layer;

        public int Count
        {
            get { return _lVirtualServices.Count; }
        }

        #region ***CONSTRUCTOR***

        public ServiceCollection(Layer layer)
        {
            _layer = layer;
            _lVirtualServices = new List<Service>();
        }

        #endregion

        #region ***PUBLIC METHODS***

        /// <summary>
        /// Builds an equal collection for another layer, with a copy of each service's three
        /// collections. Because it goes through Add, the target layer's configuration is marked
        /// changed once per service.
        /// </summary>
        public ServiceCollection CreateCopy(Layer layer)
        {
            ServiceCollection copy = new ServiceCollection(layer);

            // Enumerates through this collection's own enumerator, so the source must not change
            // during the copy.
            foreach (Service svc in this)
            {
                Service newSvc = new Service(svc.Name, svc.CommandLine, svc.FriendlyName, svc.Description, svc.ObjectName,
                    svc.KeepAlive, svc.Start, svc.Type, svc.ErrorControl, svc.Wow64, svc.ServiceSidType, svc.Group,
                    svc.FailureActions.CreateCopy(), svc.Dependencies.CreateCopy(), svc.Privileges.CreateCopy());
                copy.Add(newSvc);
            }

            return copy;
        }

        public void Clear()
        {
            _lVirtualServices.Clear();
            _layer.Config.MarkChanged();
        }

        public void Add(Service service)
        {
            _lVirtualServices.Add(service);
            _layer.Config.MarkChanged();
        }

        public bool Contains(Service item)
        {
            return _lVirtualServices.Contains(item);
        }

        /// <summary>
        /// MarkChanged runs before the removal, so it happens even when the item was not in the
        /// list; matching uses Service.Equals.
        /// </summary>
        public bool Remove(Service item)
        {
            _layer.Config.MarkChanged();
            return _lVirtualServices.Remove(item);
        }

        /// <summary>
        /// The default filter keeps only service keys whose isolation is Full.
        /// </summary>
        public void LoadFromRegistry()
        {
            LoadFromRegistry(sn => sn.Isolation == VirtualNodeIsolation.Full);
        }

        /// <summary>
        /// Reads from the default layer's registry rather than this collection's layer, and adds
        /// each qualifying subkey as a service with KeepAlive off. A subkey is skipped with a trace
        /// line at the first failed check, in this order: the filter, then DisplayName missing or
        /// empty, then Start missing or not an SCM-managed start type, then Type missing or without
        /// bit 16, then ErrorControl missing, then ImagePath missing.
        /// </summary>
        public void LoadFromRegistry(Func<VirtualKeyNode, bool> serviceFilter)
        {
            VirtualKeyNode servicesKey = _layer.Config.Layers.DefaultLayer.Registry.GetKey(ServicesKeyPath);

            // No services key means there is nothing to load, and the list is left unchanged.
            if (servicesKey == null)
                return;

            // Iterate through all virtual services. Only include ones that represent service.

            foreach (VirtualKeyNode serviceNode in servicesKey.Containers)
            {
                string sServiceName = serviceNode.Name;

                // The filter sees each key before any of its values are read.
                if (!serviceFilter(serviceNode))
                {
                    Trace.WriteLine(
                        String.Format("INFO: Skipping service {0}.", sServiceName));
                    continue;
                }

                VirtualValueNode displayNameValue = serviceNode.GetValue("DisplayName");

                if (displayNameValue == null)
                {
                    Trace.WriteLine(
                       String.Format("WARNING: Skipping service {0} with no displayname node.", sServiceName));
                    continue;
                }

                // A DisplayName that exists but reads as null or empty is treated the same as a
                // missing one.
                string sServiceDisplayName = displayNameValue.AnyStringValue;

                if (String.IsNullOrEmpty(sServiceDisplayName))
                {
                    Trace.WriteLine(
                       String.Format("WARNING: Skipping service {0} with no displayname.", sServiceName));
                    continue;
                }

                VirtualValueNode containingFolderValue = serviceNode.GetValue("Start");

                if (containingFolderValue == null)
                {
                    Trace.WriteLine(
                       String.Format("WARNING: Skipping service {0} with no start node.", sServiceName));
                    continue;
                }

                // UInt32Value is nullable, so a Start value holding no 32-bit number makes this
                // cast throw, which ends the whole load instead of skipping the key.
                int iVirtualServiceStart = (int)(uint)containingFolderValue.UInt32Value;

                VirtualServiceStartType oVirtualServiceStartType;
                // Both a failed TryParse and a parsed type that the service control manager does
                // not manage skip the key; a parsed value that passes becomes the service's Start.
                if (!VirtualServiceStartType.TryParse(iVirtualServiceStart, out oVirtualServiceStartType) ||
                    !oVirtualServiceStartType.ManagedBySCM)
                {
                    Trace.WriteLine(
                       String.Format("WARNING: Skipping service {0} with unsupported start type, {1}.",
                                        sServiceName, iVirtualServiceStart));
                    continue;
                }

                VirtualValueNode typeValue = serviceNode.GetValue("Type");
                if (typeValue == null)
                {
                    Trace.WriteLine(
                    String.Format("WARNING: Skipping service {0} with no type node.", sServiceName));
                    continue;
                }

                // Only bit 16 is tested, so other bits may be set too: a Type of 272 gives 272 &
                // 16 = 16 and passes, while 1 gives 0 and the key is skipped.
                int iServiceType = (int)typeValue.UInt32Value;
                if ((iServiceType & 16) == 0)
                {
                    Trace.WriteLine(
                       String.Format("WARNING: Skipping service {0} with unsupported type, {1}.",
                                        sServiceName, iServiceType));
                    continue;
                }

                VirtualValueNode errorControlValue = serviceNode.GetValue("ErrorControl");
                if (errorControlValue == null)
                {
                    Trace.WriteLine(
                    String.Format("WARNING: Skipping service {0} with no error control.", sServiceName));
                    continue;
                }

                int iServiceErrorControl = (int)errorControlValue.UInt32Value;

                VirtualValueNode imagePathValue = serviceNode.GetValue("ImagePath");
                if (imagePathValue == null)
                {
                    Trace.WriteLine(
                        String.Format("WARNING: Skipping service {0} with no image path.", sServiceName));
                    continue;
                }

                // The image path becomes the service's command line, and unlike DisplayName an
                // empty string here is accepted.
                string imagePath = imagePathValue.AnyStringValue;

                // The remaining values are optional: missing strings become empty, and missing
                // numbers become false or 0.
                VirtualValueNode serviceDescriptionValue = serviceNode.GetValue("Description");
                string sServiceDescription = serviceDescriptionValue != null ? serviceDescriptionValue.AnyStringValue : String.Empty;

                VirtualValueNode objectNameValue = serviceNode.GetValue("ObjectName");
                string sObjectName = objectNameValue != null ? objectNameValue.AnyStringValue : String.Empty;

                VirtualValueNode wow64Value = serviceNode.GetValue("WOW64");
                // Only a stored 1 counts as true; a missing value, or one without a 32-bit number,
                // gives false.
                bool fWow64 = (wow64Value != null) ? (wow64Value.UInt32Value == 1) : false;

                VirtualValueNode serviceSidValue = serviceNode.GetValue("ServiceSidType");
                int iServiceSidType = serviceSidValue != null ? (int)(serviceSidValue.UInt32Value ?? 0) : 0;

                VirtualValueNode groupValue = serviceNode.GetValue("Group");
                string sGroup = groupValue != null ? groupValue.AnyStringValue : String.Empty;

                VirtualValueNode failureCommandValue = serviceNode.GetValue("FailureCommand");
                string sFailureCommand = failureCommandValue != null ? failureCommandValue.AnyStringValue : String.Empty;

                // The three sub-collections read their own values from the service key before the
                // duplicate check, so a duplicate's data is read and then dropped.
                var failureActions = new ServiceFailureActionCollection();
                failureActions.LoadFromRegistry(serviceNode);

                var dependencies = new ServiceDependencyCollection();
                dependencies.LoadFromRegistry(serviceNode);

                var privileges = new ServicePrivilegeCollection();
                privileges.LoadFromRegistry(serviceNode);

                // An entry already in the list with the same name wins, so a registry key never
                // replaces or duplicates a service that was added earlier.
                if (_lVirtualServices.Find(s => String.Equals(s.Name, sServiceName, StringComparison.OrdinalIgnoreCase)) == null) //Perform a case insensitive comparison.
                {
                    Service newService = new Service(sServiceName, imagePath, sServiceDisplayName, sServiceDescription,
                        sObjectName, false, oVirtualServiceStartType, iServiceType,
                        iServiceErrorControl, fWow64, iServiceSidType, sGroup,
                        failureActions, dependencies, privileges);

                    // Going through Add marks the configuration changed for each service found.
                    Add(newService);
                } // if
            } // foreach
        }

        /// <summary>
        /// Replaces the list with the Service children of the current element. The keepAlive, type
        /// and errorControl attributes are required, since XmlConvert throws when one is missing,
        /// whereas wow64, serviceSidType and group fall back to false, 0 and empty.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // Because the list is cleared first, a parse that throws partway leaves only the
            // services read so far.
            _lVirtualServices.Clear();

            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // If we are at a service, figure out the data:
                    if (reader.Name == "Service")
                    {
                        // List up dependencies and required privileges:
                        ServiceDependencyCollection sdc = new ServiceDependencyCollection();
                        ServiceFailureActionCollection sfac = new ServiceFailureActionCollection();
                        ServicePrivilegeCollection spc = new ServicePrivilegeCollection();

                        string sName = reader.GetAttribute("name");
                        string sCommandLine = reader.GetAttribute("commandLine");
                        string sFriendlyName = reader.GetAttribute("friendlyName");
                        string sDescription = reader.GetAttribute("description");
                        string sObjectName = reader.GetAttribute("objectName");
                        bool fKeepAlive = XmlConvert.ToBoolean(reader.GetAttribute("keepAlive"));
                        VirtualServiceStartType oStart = VirtualServiceStartType.Parse(reader.GetAttribute("start"));
                        int iType = XmlConvert.ToInt32(reader.GetAttribute("type"));
                        int iErrorControl = XmlConvert.ToInt32(reader.GetAttribute("errorControl"));

                        bool fWow64 = XmlConvert.ToBoolean(reader.GetAttribute("wow64") ?? "false");
                        int serviceSidType = XmlConvert.ToInt32(reader.GetAttribute("serviceSidType") ?? "0");
                        string group = reader.GetAttribute("group") ?? String.Empty;

                        // An empty Service element has no children and no end tag, so the service
                        // is built straight from its attributes.
                        if (!reader.IsEmptyElement)
                        {
                            bool fOnNextNode = false;
                            while (fOnNextNode || reader.Read())
                            {
                                // A sub-loader given a non-empty element consumes its end tag and
                                // leaves the reader on the next node, which is checked without
                                // another Read; the break below only stops at the service's end tag.
                                fOnNextNode = reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement &&
                                    (reader.Name == "FailureActions" || reader.Name == "Dependencies" || reader.Name == "RequiredPrivileges");
                                if (reader.Name == "FailureActions")
                                {
                                    sfac.Load(reader);
                                }
                                else if (reader.Name == "Dependencies")
                                {
                                    sdc.Load(reader);
                                }
                                else if (reader.Name == "RequiredPrivileges")
                                {
                                    spc.Load(reader);
                                }

                                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Service")
                                    break;
                            }

                            // The reader stays on the service's end tag, which the outer check does
                            // not take for the end of the collection.
                        }

                        // Create the service and add it:
                        Service newService = new Service(sName, sCommandLine, sFriendlyName, sDescription, sObjectName,
                            fKeepAlive, oStart, iType, iErrorControl, fWow64, serviceSidType, group,
                            sfac, sdc, spc);
                        // Added straight to the list rather than through Add, so loading does not
                        // mark the configuration changed.
                        _lVirtualServices.Add(newService);
                    }

                    // An end tag other than a service's belongs to the collection element, so reading stops.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name != "Service")
                        break;
                }
            }
        }

        /// <summary>
        /// Writes one Service element per entry into the element the caller has open. A child
        /// element is written only for a non-empty collection, and Load leaves the matching
        /// collection empty when the child is absent, so the round trip holds.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // Write out all the services:
            foreach (Service svc in _lVirtualServices)
            {
                writer.WriteStartElement("Service");
                writer.WriteAttributeString("name", svc.Name);
                writer.WriteAttributeString("commandLine", svc.CommandLine);
                writer.WriteAttributeString("friendlyName", svc.FriendlyName);
                writer.WriteAttributeString("description", svc.Description);
                writer.WriteAttributeString("objectName", svc.ObjectName);
                writer.WriteAttributeString("keepAlive", XmlConvert.ToString(svc.KeepAlive));
                // Start is stored by its Name and read back through VirtualServiceStartType.Parse.
                writer.WriteAttributeString("start", svc.Start.Name);
                writer.WriteAttributeString("type", XmlConvert.ToString(svc.Type));
                writer.WriteAttributeString("errorControl", XmlConvert.ToString(svc.ErrorControl));
                writer.WriteAttributeString("wow64", XmlConvert.ToString(svc.Wow64));
                writer.WriteAttributeString("serviceSidType", XmlConvert.ToString(svc.ServiceSidType));
                writer.WriteAttributeString("group", svc.Group);

                if (svc.FailureActions.Count > 0)
                {
                    writer.WriteStartElement("FailureActions");
                    svc.FailureActions.Save(writer);
                    writer.WriteEndElement();
                }
                if (svc.Dependencies.Count > 0)
                {
                    writer.WriteStartElement("Dependencies");
                    svc.Dependencies.Save(writer);
                    writer.WriteEndElement();
                }
                if (svc.Privileges.Count > 0)
                {
                    writer.WriteStartElement("RequiredPrivileges");
                    svc.Privileges.Save(writer);
                    writer.WriteEndElement();
                }

                // Closes the Service element after its optional children; all of its attributes
                // were written before any child, as XmlTextWriter requires.
                writer.WriteEndElement();
            }
        }

        #endregion

        #region ***PRIVATE METHODS***

        /// <summary>
        /// Orders services by name with the same case-insensitive ordinal rule the registry load
        /// uses for duplicates, so the names b, A and C sort as A, b, C.
        /// </summary>
        internal void Sort()
        {
            _lVirtualServices.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<Service>
        {
            #region IComparer<Service> Members

            public int Compare(Service x, Service y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }

            #endregion
        } // SortComparer

        private enum ServiceStartType
        {
            Boot = 0,
            System = 1,
            AutoLoad = 2,
            LoadOnDemand = 3,
            Disabled = 4,
        }

        #endregion

        #region IEnumerable<Service> Members

        /// <summary>
        /// Hands out the list's own enumerator, so adding or removing services while enumerating
        /// makes the next step throw InvalidOperationException.
        /// </summary>
        public IEnumerator<Service> GetEnumerator()
        {
            return _lVirtualServices.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _lVirtualServices.GetEnumerator();
        }

        #endregion
    }//class ServiceCollection
} // Namespace
