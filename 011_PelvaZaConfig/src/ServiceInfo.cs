using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace PelvaZa.Config {
	/// <summary>
	/// The ServiceFailureActionCollection class.
	/// </summary>
	public class ServiceFailureActionCollection : IEnumerable<ServiceFailureAction> {
		/// <summary>
		/// Initializes a new instance of the ServiceFailureActionCollection class.
		/// </summary>
		public ServiceFailureActionCollection() {
			_ResetValues();
		}

		#region Public members

		/// <summary>
		/// Gets or set the reset period.
		/// </summary>
		public TimeSpan ResetPeriod {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the reboot computer message.
		/// </summary>
		public String RebootComputerMessage {
			get;
			set;
		}

		/// <summary>
		/// Gets the failure command.
		/// </summary>
		public String FailureCommand {
			get;
			set;
		}

		/// <summary>
		/// Gets the failure actions.
		/// </summary>
		public List<ServiceFailureAction> FailureActions {
			get {
				return _failureActions;
			}

			set {
				_failureActions = value;
			}
		}

		/// <summary>
		/// This method loads the failure actions from the binary form of the registered failure actions.
		/// </summary>
		/// <param name="bytes"> The binary form of the failure actions. </param>
		/// <param name="resetPeriod"> Outputs the reset period. </param>
		/// <param name="serviceFailureActions"> Outputs the list of failure actions. </param>
		public static void LoadFromBinary(Byte[] bytes, out TimeSpan resetPeriod, out List<ServiceFailureAction> serviceFailureActions) {
			// The blob is read little-endian: a 4-byte reset period in seconds, two reserved ints,
			// the action count, one more reserved int, then one (type, delay in ms) pair of ints
			// per action.
			using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes))) {
				UInt32 resetPeriodValue = reader.ReadUInt32();
				// A stored reset period of UInt32.MaxValue becomes TimeSpan.MaxValue instead of
				// about 136 years of seconds.
				if (resetPeriodValue == UInt32.MaxValue) {
					resetPeriod = TimeSpan.MaxValue;
				} else {
					resetPeriod = TimeSpan.FromSeconds((Double)resetPeriodValue);
				}

				Int32 reserved1 = reader.ReadInt32();
				Int32 reserved2 = reader.ReadInt32();

				Int32 numActions = reader.ReadInt32();
				Int32 reserved3 = reader.ReadInt32();

				serviceFailureActions = new List<ServiceFailureAction>();

				// A blob shorter than the count says throws EndOfStreamException; a zero or
				// negative count yields an empty list.
				for (int i = 0; i < numActions; i++) {
					Int32 actionType = reader.ReadInt32();
					Int32 delayMS = reader.ReadInt32();

					// Enum.ToObject keeps type codes that match no SC_ACTION_TYPE member instead
					// of rejecting them.
					ServiceFailureAction failureAction = new ServiceFailureAction {
						ActionType = (SC_ACTION_TYPE)Enum.ToObject(typeof(SC_ACTION_TYPE), actionType),
						Delay = TimeSpan.FromMilliseconds(delayMS)
					};

					serviceFailureActions.Add(failureAction);
				}
			}
		}

		/// <summary>
		/// This method loads a service failure action collection from a container serviceNode.
		/// </summary>
		/// <param name="serviceNode"> The container serviceNode. </param>
		public void LoadFromRegistry(VirtualContainerNode serviceNode) {
			// Values not present in the registry stay at their reset defaults, so a reload never
			// keeps data from an earlier load.
			_ResetValues();

			// Get the failure actions.
			VirtualValueNode failureActionNode = serviceNode.GetNode("FailureActions", null, false, null) as VirtualValueNode;
			// Without a blob the reset period stays zero and the action list stays empty.
			if (failureActionNode != null && failureActionNode.BlobValue != null) {
				TimeSpan resetPeriod;
				List<ServiceFailureAction> serviceFailureActions;

				// Load information from blob.
				LoadFromBinary(failureActionNode.BlobValue, out resetPeriod, out serviceFailureActions);
				ResetPeriod = resetPeriod;
				FailureActions = serviceFailureActions;
			}

			// Get the failure command.
			VirtualValueNode failureCommandNode = serviceNode.GetNode("FailureCommand", null, false, null) as VirtualValueNode;
			if (failureCommandNode != null) {
				FailureCommand = failureCommandNode.AnyStringValue;
			}

			// Get the reboot message.
			VirtualValueNode virtualRebootMessageNode = serviceNode.GetNode("RebootMessage", null, false, null) as VirtualValueNode;
			if (virtualRebootMessageNode != null) {
				RebootComputerMessage = virtualRebootMessageNode.AnyStringValue;
			}
		}

		public int Count {
			get {
				return _failureActions.Count;
			}
		}

		public void Add(ServiceFailureAction failureAction) {
			_failureActions.Add(failureAction);
		}


		public void Clear() {
			_failureActions.Clear();
		}

		/// <summary>
		/// The actions are copied one by one, so changing the copy's list or its actions leaves
		/// this collection untouched.
		/// </summary>
		public ServiceFailureActionCollection CreateCopy() {
			ServiceFailureActionCollection ret = new ServiceFailureActionCollection {
				ResetPeriod = ResetPeriod,
				FailureCommand = FailureCommand,
				RebootComputerMessage = RebootComputerMessage
			};

			foreach (ServiceFailureAction action in _failureActions) {
				ret.Add(action.CreateCopy());
			}

			return ret;
		}

		/// <summary>
		/// Expects the reader on the collection's start element; missing attributes keep their
		/// reset defaults.
		/// </summary>
		public void Load(XmlTextReader reader) {
			_ResetValues();

			// Read optional attributes.
			string attrib = reader.GetAttribute("failureCommand");
			if (attrib != null) {
				FailureCommand = attrib;
			}

			attrib = reader.GetAttribute("rebootComputerMessage");
			if (attrib != null) {
				RebootComputerMessage = attrib;
			}

			attrib = reader.GetAttribute("resetPeriod");
			if (attrib != null) {
				ResetPeriod = ParseTimeSpan(attrib);
			}

			// Read action
			if (!reader.IsEmptyElement) {
				// Reading stops at the first end element, which must be the collection's own,
				// since FailureAction elements are written empty.
				while (reader.Read()) {
					if (reader.Name == "FailureAction") {
						ServiceFailureAction action = ServiceFailureAction.Parse(reader.GetAttribute("type"), reader.GetAttribute("delay"));
						Add(action);
					}
					if (reader.NodeType == XmlNodeType.EndElement) {
						break;
					}
				}

				// Consumes the collection's end element so the caller's reader is past this
				// collection.
				reader.ReadEndElement();
			}
		}

		public void Save(XmlTextWriter writer) {
			// Write attributes:
			writer.WriteAttributeString("resetPeriod", XmlConvert.ToString(ResetPeriod));
			writer.WriteAttributeString("failureCommand", FailureCommand.ToString());
			writer.WriteAttributeString("rebootComputerMessage", RebootComputerMessage.ToString());

			// Write actions
			foreach (ServiceFailureAction action in _failureActions) {
				writer.WriteStartElement("FailureAction");
				writer.WriteAttributeString("type", action.ActionType.ToString());
				writer.WriteAttributeString("delay", XmlConvert.ToString(action.Delay));
				writer.WriteEndElement();
			}
		}

		#endregion

		#region Private members

		#region Class data

		/// <summary>
		/// Matches an optional leading day count followed by a dot, then the rest as the time part;
		/// for example "2.03:00:00" gives day "2" and time "03:00:00".
		/// </summary>
		private static readonly Regex TimeSpanPattern = new Regex(@"^(:?(?<day>\d+)\.)?(?<time>[^s]+)$", RegexOptions.Compiled);

		// Failure actions
		private List<ServiceFailureAction> _failureActions;

		#endregion

		private void _ResetValues() {
			ResetPeriod = TimeSpan.Zero;
			RebootComputerMessage = string.Empty;
			FailureCommand = string.Empty;
			FailureActions = new List<ServiceFailureAction>();
		}

		#endregion

		/// <summary>
		/// Returns TimeSpan.Zero when the pattern fails to match; a time part that neither
		/// TimeSpan.Parse nor XmlConvert accepts throws.
		/// </summary>
		internal static TimeSpan ParseTimeSpan(String value) {
			TimeSpan ret = TimeSpan.Zero;

			Match match = TimeSpanPattern.Match(value);
			if (match.Success) {
				Group dayGroup = match.Groups["day"];
				if (dayGroup.Success) {
					var dayTimeSpan = TimeSpan.FromDays(Int32.Parse(dayGroup.Value));
					ret = ret.Add(dayTimeSpan);
				}

				String timeString = match.Groups["time"].Value;
				TimeSpan timeValue = TimeSpan.Zero;
				// A leading "P" marks an XML duration such as "PT30S"; anything else goes to
				// TimeSpan.Parse, so "00:01:00" gives one minute.
				if (timeString.StartsWith("P")) {
					timeValue = XmlConvert.ToTimeSpan(timeString);
				} else {
					timeValue = TimeSpan.Parse(timeString);
				}

				// Days from the prefix are added to the time part: "1.PT1H" gives 25 hours.
				ret = ret.Add(timeValue);
			}

			return ret;
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return (_failureActions.GetEnumerator());
		}

		public IEnumerator<ServiceFailureAction> GetEnumerator() {
			return (_failureActions.GetEnumerator());
		}
	}

	/// <summary>
	/// This class describes a service failure action.
	/// </summary>
	public class ServiceFailureAction {

		/// <summary>
		/// This constructor creates a default failure action.
		/// </summary>
		public ServiceFailureAction() {
			ActionType = SC_ACTION_TYPE.None;
			Delay = TimeSpan.Zero;
		}

		/// <summary>
		/// Gets or sets the action type.
		/// </summary>
		public SC_ACTION_TYPE ActionType {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the delay.
		/// </summary>
		public TimeSpan Delay {
			get;
			set;
		}

		#region Public members 
		public static ServiceFailureAction Parse(String actionType, String delay) {
			SC_ACTION_TYPE scActionType = SC_ACTION_TYPE.None;
			try {
				// Names are matched without regard to case; an unknown or null name leaves the
				// type at None instead of failing the load.
				scActionType = (SC_ACTION_TYPE)Enum.Parse(typeof(SC_ACTION_TYPE), actionType, true);
			} catch { }

			return new ServiceFailureAction {
				ActionType = scActionType,
				Delay = ServiceFailureActionCollection.ParseTimeSpan(delay)
			};
		}

		public ServiceFailureAction CreateCopy() {
			return new ServiceFailureAction {
				ActionType = ActionType,
				Delay = Delay
			};
		}
		#endregion

		#region Object Overrides

		public override bool Equals(object obj) {
			ServiceFailureAction failureAction = obj as ServiceFailureAction;

			if (failureAction == null) {
				return false;
			}

			// Two actions are equal when their type and delay match; GetHashCode combines the same
			// two fields so hashing stays consistent with this.
			return ActionType == failureAction.ActionType && Delay == failureAction.Delay;
		}

		public override int GetHashCode() {
			return ActionType.GetHashCode() ^ Delay.GetHashCode();
		}

		#endregion
	}

	/// <summary>
	/// The ServicePrivilege class.
	/// </summary>
	public class ServicePrivilege {
		private readonly string _name;

		public ServicePrivilege(String name) {
			_name = name;
		}

		public string Name {  
			get { return _name; }
		}

		// Note: we are following the "guideline" presented in:
		//   http://msdn2.microsoft.com/en-us/library/ms173147(vs.80).aspx
		// for implementing Equals and GetHashCode
		public override bool Equals(object obj) {
			var privilege = obj as ServicePrivilege;
			if (privilege == null) {
				return false;
			}
			// Privileges are compared by name only, with ordinal, case-sensitive string equality.
			return this.Name == privilege.Name;
		}

		public override int GetHashCode() {
			return this.Name.GetHashCode();
		}
	}

	/// <summary>
	/// ServicePrivilegeCollection
	/// </summary>
	public class ServicePrivilegeCollection : IEnumerable<ServicePrivilege> {    
		/// <summary>
		/// Initializes a new instance of the ServicePrivilegeCollection class.
		/// </summary>
		public ServicePrivilegeCollection() {
			_servicePrivileges = new List<ServicePrivilege>();
		}

		private ServicePrivilegeCollection(List<ServicePrivilege> servicePrivileges) {
			_servicePrivileges = servicePrivileges;
		}

		#region Public members
		public void LoadFromRegistry(VirtualContainerNode serviceNode) {
			// A missing RequiredPrivileges value leaves the collection empty.
			Clear();

			// Get the privilege list.
			VirtualValueNode privilegeNode = serviceNode.GetNode("RequiredPrivileges", null, false, null) as VirtualValueNode;
			if (privilegeNode == null) {
				return;
			}

			foreach (String privilege in privilegeNode.StringArrayValue) {
				_servicePrivileges.Add(new ServicePrivilege(privilege));
			}
		}

		public int Count {
			get {
				return _servicePrivileges.Count;
			}
		}

		public void Clear() {
			_servicePrivileges.Clear();
		}

		public void Add(ServicePrivilege servicePrivilege) {
			_servicePrivileges.Add(servicePrivilege);
		}
		#endregion

        /// <summary>
        /// The list is new but the ServicePrivilege objects are shared; they are immutable, so
        /// sharing them is harmless.
        /// </summary>
        public ServicePrivilegeCollection CreateCopy() {
            return new ServicePrivilegeCollection(new List<ServicePrivilege>(_servicePrivileges));
        }

		public void Load(XmlTextReader reader) {
			Clear();
			if (!reader.IsEmptyElement) {
				// Stops at the first end element, which must be the collection's own, since
				// Privilege elements are written empty.
				while (reader.Read()) {
					if (reader.Name == "Privilege") {
						ServicePrivilege privilege = new ServicePrivilege(reader.GetAttribute("name"));
						Add(privilege);
					}

					if (reader.NodeType == XmlNodeType.EndElement) {
						break;
					}
				}

				reader.ReadEndElement();
			}
		}

		public void Save(XmlTextWriter writer) {
			foreach (ServicePrivilege servicePrivilege in _servicePrivileges) {
				writer.WriteStartElement("Privilege");

				// write attribs
				writer.WriteAttributeString("name", servicePrivilege.Name);
				// end element
				writer.WriteEndElement();
			}

		}

		#region Private members
		private List<ServicePrivilege> _servicePrivileges;
		#endregion

		#region IEnumerable<ServicePrivilege> Members

		public IEnumerator<ServicePrivilege> GetEnumerator() {
			return _servicePrivileges.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator() {
			return _servicePrivileges.GetEnumerator();
		}

		#endregion
	}


	/// <summary>
	/// This class describes all the virtual service start types. The names are the same as used in the service 
	/// registration data in the virtual registry.
	/// </summary>
	public sealed class VirtualServiceStartType {
		/// <summary>
		/// Codes 0 to 4 are the registry start-type values; the third argument gives ManagedBySCM.
		/// </summary>
		public static readonly VirtualServiceStartType Boot			= new VirtualServiceStartType(0, "Boot", false);
		public static readonly VirtualServiceStartType System		= new VirtualServiceStartType(1, "System", false);
		public static readonly VirtualServiceStartType AutoLoad		= new VirtualServiceStartType(2, "AutoLoad", true);
		public static readonly VirtualServiceStartType LoadOnDemand	= new VirtualServiceStartType(3, "LoadOnDemand", true);
		public static readonly VirtualServiceStartType Disabled		= new VirtualServiceStartType(4, "Disabled", true);

		/// <summary>
		/// Gets an array with all of the start types.
		/// </summary>
		public static readonly VirtualServiceStartType[] All = {
			Boot,
			System,
			AutoLoad,
			LoadOnDemand,
			Disabled
		};

		/// <summary>
		/// Gets the registry code that is also used as an enum value.
		/// </summary>
		public int Code {
			get { 
				return _code;
			}
		}

		/// <summary>
		/// Gets a user-friendly display name.
		/// </summary>
		public string Name {
			get {
				return _name;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the Virtual Service Manager-should ignore this Typoe
		/// because it si also managed by real SCM.
		/// </summary>
		public bool ManagedBySCM {
			get {
				return _managedBySCM;
			}
		}

		/// <summary>
		/// Returns an enum member given the registry code. If the code is unrecognized, returns false.
		/// </summary>
		public static bool TryParse(int code, out VirtualServiceStartType result) {
			// A linear scan over All is enough, since there are only five members.
			foreach (VirtualServiceStartType type in All) {
				if (type.Code == code) {
					result = type;
					return true;
				}
			}
			result = null;
			return false;
		}

		/// <summary>
		/// Returns an enum member given the registry code. If the code is unrecognized, throws an exception.
		/// </summary>
		public static VirtualServiceStartType Parse(int code) {
			foreach (VirtualServiceStartType type in All) {
				if (type.Code == code) {
					return type;
				}
			}
			throw new ArgumentException(string.Format("Unknown code: {0}", code));
		}

		/// <summary>
		/// Returns an enum member given the display name.
		/// </summary>
		public static VirtualServiceStartType Parse(string name) {
			foreach (VirtualServiceStartType type in All) {
				// Display names are matched without regard to case, so "autoload" parses to
				// AutoLoad.
				if (string.Equals(type.Name, name, StringComparison.OrdinalIgnoreCase)) {
					return type;
				}
			}
			throw new ArgumentException(string.Format("Unknown name: {0}", name));
		}

		#region Object Overrides
		public override bool Equals(object obj) {
			VirtualServiceStartType type = obj as VirtualServiceStartType;
			if (type == null) {
				return false;
			}
			// Members are singletons created only through the private constructor, so equality by
			// code and name acts like reference equality.
			return _code == type.Code && _name == type.Name;
		}

		public override int GetHashCode() {
			return _code;
		}

		public override string ToString() {
			return _name;
		}
		#endregion // Object Overrides

		#region Class Members
		private readonly int _code;
		private readonly string _name;
		private readonly bool _managedBySCM;

		private VirtualServiceStartType(int code, string name, bool managedBySCM) {
			_code = code;
			_name = name;
			_managedBySCM = managedBySCM;
		}
		#endregion // Class Members
	}
}
