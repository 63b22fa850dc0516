/*
 * Models a virtual registry as a node tree under four fixed roots keyed "@HKCR@", "@HKCU@",
 * "@HKLM@" and "@HKU@". Path lookup and enumeration (GetNode, All) come from VirtualSubsystem. The
 * root collection is made read-only once the four roots are added, so later work can change a
 * root's attributes and children but cannot add or remove roots. Load applies per-root XML
 * elements, and CreateCopy rebuilds every key and value by full path in a fresh registry. Service
 * is a separate data holder for service settings, with value equality over its scalar fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Braretro.Common.Config
{
	public class VirtualRegistry : VirtualSubsystem
	{
		#region Base class implementation

		/// <summary>
		/// Each root is upcast so the base class can walk the roots as plain containers.
		/// </summary>
		public override IEnumerable<VirtualContainerNode> GetRoots(){return _roots.Select(r=>(VirtualContainerNode)r);}
		/// <summary>
		/// Returns null for an unknown name instead of throwing. The lookup ignores case because
		/// the collection's dictionary uses a case-insensitive comparer.
		/// </summary>
		protected override VirtualContainerNode _GetRoot(string name) { return Roots.Contains(name) ? Roots[name] : null; }

		#endregion

		#region Public properties
		protected VirtualNodeCollection<VirtualRootKeyNode> _roots;
		public VirtualNodeCollection<VirtualRootKeyNode> Roots { get { return _roots; } }

		/// <summary>
		/// These indexers rely on the constructor having added all four roots, and they throw
		/// KeyNotFoundException for any other key.
		/// </summary>
		public VirtualRootKeyNode LocalMachine { get { return _roots["@HKLM@"]; } }
		public VirtualRootKeyNode CurrentUser { get { return _roots["@HKCU@"]; } }
		public VirtualRootKeyNode Classes { get { return _roots["@HKCR@"]; } }
		public VirtualRootKeyNode Users { get { return _roots["@HKU@"]; } }
		#endregion Public properties

		#region Construction
		public VirtualRegistry(Configuration config)
		{
			_config = config;

			_roots = new VirtualNodeCollection<VirtualRootKeyNode>(config);
			_roots.AddInternal(new VirtualRootKeyNode(this, "@HKCR@", VirtualNodeIsolation.Merge));
			_roots.AddInternal(new VirtualRootKeyNode(this, "@HKCU@", VirtualNodeIsolation.Merge));
			_roots.AddInternal(new VirtualRootKeyNode(this, "@HKLM@", VirtualNodeIsolation.Merge));
			_roots.AddInternal(new VirtualRootKeyNode(this, "@HKU@", VirtualNodeIsolation.Merge));
			// From here on, AddInternal, RemoveInternal and Clear on the root collection throw
			// InvalidOperationException.
			_roots.MarkReadOnly();
		}

		public VirtualRegistry CreateCopy(Configuration config)
		{
			var rv = new VirtualRegistry(config);
			// A node that is neither a key nor a value is skipped. Each key or value is created in
			// the copy by its full path, which starts with the root node's name (for example
			// "@HKLM@\Software\X"). Its members are then copied onto the new node.
			foreach(var node in All())
			{
				if(node is VirtualKeyNode)
				{
					var key = node as VirtualKeyNode;
					var newKey = rv.GetKey(key.GetFullPath(), true);
					// CopyNodeMembers is virtual. The base version copies isolation, read-only,
					// hide, timestamps and pattern, but not the name or the parent.
					key.CopyNodeMembers(newKey);
				}
				else if(node is VirtualValueNode)
				{
					var value = node as VirtualValueNode;
					var newValue = rv.GetVal(value.GetFullPath(), true);
					value.CopyNodeMembers(newValue);
				}
			}
			return rv;
		}
		#endregion Construction

		//Convenience accessors to avoid casting in a lot of places that will break on type change
		public VirtualValueNode GetVal(string path, bool create = false) { return (VirtualValueNode)GetNode(path, true, create); }
		/// <summary>
		/// The bool passed to GetNode selects an item (value) or a container (key). If the node
		/// found has the other type, the cast throws InvalidCastException.
		/// </summary>
		public VirtualKeyNode GetKey(string path, bool create = false, VirtualNodeIsolation? defaultIsolation = null) { return (VirtualKeyNode)GetNode(path, false, create, defaultIsolation); }

		#region Load
		public void Load(XmlTextReader reader)
		{
			if(!reader.IsEmptyElement)
			{
				// Each child element names a root. A name that is not one of the four keys throws
				// KeyNotFoundException from the indexer. Setting Isolation marks the configuration
				// changed.
				while(reader.Read())
				{
					if(reader.NodeType == XmlNodeType.Element)
					{
						var attribs = VirtualKeyNode.ReadAttribs(reader);
						var rootName = (string)attribs["name"];
						var root = _roots[rootName];
						root.Isolation = (VirtualNodeIsolation)attribs["isolation"];
						root.NoSync = (bool)attribs["noSync"];

						// Each nested element is handed to the root's ReadChild, and the loop ends
						// at the root's end tag. This relies on ReadChild consuming everything
						// inside the element it reads.
						if(!reader.IsEmptyElement)
						{
							while(reader.Read())
							{
								if(reader.NodeType == XmlNodeType.Element)
									root.ReadChild(reader);
								else if(reader.NodeType == XmlNodeType.EndElement)
									break;
							}
						}
					}
					else if(reader.NodeType == XmlNodeType.EndElement)
						break;
				}
			}
		}
		#endregion Load

		#region Enumeration
		/// <summary>
		/// Filters All() by runtime type, so nodes of other kinds are dropped.
		/// </summary>
		public IEnumerable<VirtualKeyNode> Keys() { return All().Select(n => n as VirtualKeyNode).Where(n => n != null); }
		public IEnumerable<VirtualValueNode> Values() { return All().Select(n => n as VirtualValueNode).Where(n => n != null); }
		#endregion Enumeration
	}

	/// <summary>
	/// Holds one service's settings. The parameterless constructor fills every string with an empty
	/// string and creates empty collections, so the equality members below can call methods on
	/// those fields.
	/// </summary>
	public class Service
	{
		#region Data members
		string _sName;
		string _sCommandLine;
		string _sFriendlyName;
		string _sDescription;
		string _sObjectName;
		bool _fKeepAlive;
		VirtualServiceStartType _oStart;
		int _iType;
		int _iErrorControl;
		bool _fWow64;
		int _iServiceSidType;
		string _sGroup;
		ServiceFailureActionCollection _cFailureActions;
		ServiceDependencyCollection _cDependencies;
		ServicePrivilegeCollection _cPrivileges;
		#endregion

		#region Other Properties
		public string Name { get { return _sName; } set { _sName = value; } }
		/// <summary>
		/// Read-only and derived: true only when Start is AutoLoad.
		/// </summary>
		public bool AutoStart { get { return _oStart == VirtualServiceStartType.AutoLoad; } }
		public string CommandLine { get { return _sCommandLine; } set { _sCommandLine = value; } }
		public string FriendlyName { get { return _sFriendlyName; } set { _sFriendlyName = value; } }
		public string Description { get { return _sDescription; } set { _sDescription = value; } }
		public string ObjectName { get { return _sObjectName; } set { _sObjectName = value; } }
		public bool KeepAlive { get { return _fKeepAlive; } set { _fKeepAlive = value; } }
		public VirtualServiceStartType Start { get { return _oStart; } set { _oStart = value; } }
		public int Type { get { return _iType; } set { _iType = value; } }
		public int ErrorControl { get { return _iErrorControl; } set { _iErrorControl = value; } }
		public bool Wow64 { get { return _fWow64; } set { _fWow64 = value; } }
		public int ServiceSidType { get { return _iServiceSidType; } set { _iServiceSidType = value; } }
		public string Group { get { return _sGroup; } set { _sGroup = value; } }
		public ServiceFailureActionCollection FailureActions { get { return _cFailureActions; } set { _cFailureActions = value; } }
		public ServiceDependencyCollection Dependencies { get { return _cDependencies; } set { _cDependencies = value; } }
		public ServicePrivilegeCollection Privileges { get { return _cPrivileges; } set { _cPrivileges = value; } }
		#endregion

		#region Construction
		public Service()
		{
			this._sName = "";
			this._sCommandLine = "";
			this._sFriendlyName = "";
			this._sDescription = "";
			this._sObjectName = "";
			this._fKeepAlive = true;
			this._oStart = VirtualServiceStartType.LoadOnDemand;
			this._iType = 0x10;
			this._iErrorControl = 0;
			this._fWow64 = false;
			this._iServiceSidType = 0;
			this._sGroup = "";

			this._cFailureActions = new ServiceFailureActionCollection();
			this._cDependencies = new ServiceDependencyCollection();
			this._cPrivileges = new ServicePrivilegeCollection();
		}
		/// <summary>
		/// Stores every argument as given, including the collection references and any null
		/// strings.
		/// </summary>
		public Service(string sName, string sCommandLine, string sFriendlyName, string sDescription, string sObjectName,
			bool fKeepAlive, VirtualServiceStartType oStart, int iType, int iErrorControl, bool fWow64, int iServiceSidType,
			string sGroup, ServiceFailureActionCollection cFailureActions, ServiceDependencyCollection cDependencies,
			ServicePrivilegeCollection cPrivileges)
		{
			this._sName = sName;
			this._sCommandLine = sCommandLine;
			this._sFriendlyName = sFriendlyName;
			this._sDescription = sDescription;
			this._sObjectName = sObjectName;
			this._fKeepAlive = fKeepAlive;
			this._oStart = oStart;
			this._iType = iType;
			this._iErrorControl = iErrorControl;
			this._fWow64 = fWow64;
			this._iServiceSidType = iServiceSidType;
			this._sGroup = sGroup;

			this._cFailureActions = cFailureActions;
			this._cDependencies = cDependencies;
			this._cPrivileges = cPrivileges;
		}
		#endregion Construction

		#region Other Methods
		/// <summary>
		/// Compares twelve scalar fields and ignores the failure-action, dependency and privilege
		/// collections. The first five strings use instance Equals, so a null in this instance
		/// throws NullReferenceException. Group uses ==, which handles null.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(!(obj is Service))
				return false;

			Service oItem = obj as Service;

			if(!Name.Equals(oItem.Name)) return false;
			if(!CommandLine.Equals(oItem.CommandLine)) return false;
			if(!FriendlyName.Equals(oItem.FriendlyName)) return false;
			if(!Description.Equals(oItem.Description)) return false;
			if(!ObjectName.Equals(oItem.ObjectName)) return false;
			if(KeepAlive != oItem.KeepAlive) return false;
			if(Start != oItem.Start) return false;
			if(Type != oItem.Type) return false;
			if(ErrorControl != oItem.ErrorControl) return false;
			if(Wow64 != oItem.Wow64) return false;
			if(ServiceSidType != oItem.ServiceSidType) return false;
			if(Group != oItem.Group) return false;

			return true;
		}
		/// <summary>
		/// Combines the same twelve fields that Equals compares, so equal services get equal
		/// hashes. A null string field throws.
		/// </summary>
		public override int GetHashCode()
		{
			return Name.GetHashCode() ^ CommandLine.GetHashCode() ^ FriendlyName.GetHashCode() ^ Description.GetHashCode() ^
				ObjectName.GetHashCode() ^ KeepAlive.GetHashCode() ^ Start.GetHashCode() ^ Type.GetHashCode() ^ ErrorControl.GetHashCode() ^
				Wow64.GetHashCode() ^ ServiceSidType.GetHashCode() ^ Group.GetHashCode();
		}
		#endregion Other Methods
	}
}
