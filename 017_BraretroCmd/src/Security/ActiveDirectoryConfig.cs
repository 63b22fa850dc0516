/*
 * Holds the domain and group allow/deny rules that SecurityUtil checks, in a data-contract shape
 * whose serialized names are domainPermissions and groupPermissions. It flattens either rule list
 * into a pipe-separated string for the VM and can put extra allowed and denied group names in
 * front of an existing list. Equality compares both lists element by element, in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Security
{
	[DataContract]
	public class ActiveDirectoryConfig
	{
        [DataMember(Name = "domainPermissions")]
        private ActiveDirectoryNamedPermission[] _DomainPermissions = new ActiveDirectoryNamedPermission[0];
        [DataMember(Name = "groupPermissions")]
        private ActiveDirectoryNamedPermission[] _GroupPermissions = new ActiveDirectoryNamedPermission[0];

        /// <summary>
        /// A null stored by deserialization or by the setter is replaced with an empty array on
        /// read, so the getter never returns null.
        /// </summary>
        public ActiveDirectoryNamedPermission[] DomainPermissions
        {
            get
            {
                if (_DomainPermissions == null)
                {
                    _DomainPermissions = new ActiveDirectoryNamedPermission[0];
                }
                return _DomainPermissions;
            }
            set
            {
                _DomainPermissions = value;
            }
        }
        public ActiveDirectoryNamedPermission[] GroupPermissions
        {
            get
            {
                if (_GroupPermissions == null)
                {
                    _GroupPermissions = new ActiveDirectoryNamedPermission[0];
                }
                return _GroupPermissions;
            }
            set
            {
                _GroupPermissions = value;
            }
        }
        public string GetGroupPermissionsStringForVm()
        {
            return _GetPermissionsStringForVm(GroupPermissions);
        }
        public string GetDomainPermissionsStringForVm()
        {
            return _GetPermissionsStringForVm(DomainPermissions);
        }
        /// <summary>
        /// Writes each rule's name and lower-cased permission, all joined by "|": {A, Allow} and
        /// {B, Deny} give "A|allow|B|deny", and an empty list gives an empty string.
        /// </summary>
        private static string _GetPermissionsStringForVm(ActiveDirectoryNamedPermission[] perms)
        {
            var ret = new StringBuilder();
            foreach (var p in perms)
            {
                if (ret.Length > 0)
                {
                    ret.Append("|");
                }
                ret.AppendFormat("{0}|{1}", p.Name, p.Permission.ToString().ToLower());
            }
            return ret.ToString();
        }

        /// <summary>
        /// The result lists the allowed names, then the denied names, then the existing rules,
        /// without removing duplicates; in the group check any matching Deny wins, so order does
        /// not change the outcome. None of the three arguments may be null.
        /// </summary>
        static public ActiveDirectoryNamedPermission[] MergeGroupPermissions(ActiveDirectoryNamedPermission[] perms, List<string> allowed, List<string> denied)
        {
            var merged = new List<ActiveDirectoryNamedPermission>();
            if (allowed.Count > 0)
            {
                allowed.ForEach(a => merged.Add(new ActiveDirectoryNamedPermission { Name = a, Permission = Permission.Allow }));
            }

            if (denied.Count > 0)
            {
                denied.ForEach(g => merged.Add(new ActiveDirectoryNamedPermission { Name = g, Permission = Permission.Deny }));
            }

            merged.AddRange(perms);
            return merged.ToArray();
        }

        public override bool Equals(object obj)
		{
			var other = obj as ActiveDirectoryConfig;
			if (other == null) {
				return false;
			}
			return (DomainPermissions.SequenceEqual(other.DomainPermissions) &&
				GroupPermissions.SequenceEqual(other.GroupPermissions));
		}

		/// <summary>
		/// XOR of all rule hashes ignores order and lets two identical rules cancel out, but
		/// configs that are Equal still get equal hashes.
		/// </summary>
		public override int GetHashCode() {
            int hash = 0;
            foreach (ActiveDirectoryNamedPermission perm in DomainPermissions) {
                hash ^= perm.GetHashCode();
            }
            foreach (ActiveDirectoryNamedPermission perm in GroupPermissions) {
                hash ^= perm.GetHashCode();
            }
            return hash;
		}

        /// <summary>
        /// Json.NET honours the data contract, so only the two DataMember fields appear, under
        /// their contract names.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

	[DataContract]
	public class ActiveDirectoryNamedPermission
	{
		[DataMember(Name="name")]
		public string Name;
		[DataMember(Name="permission")]
		public Permission Permission;

		public override int GetHashCode() {
			return Name.GetHashCode() ^ this.Permission.GetHashCode();
		}

		public override bool Equals(object obj) {
			var other = obj as ActiveDirectoryNamedPermission;
			if (other == null) {
				return false;
			}
			// Names compare case-sensitively here, while the domain check matches names ignoring
			// case.
			return (this.Name == other.Name && this.Permission == other.Permission);
		}

        public override string ToString()
        {
            return (this.Name + ", " + this.Permission.ToString());
        }
	}
}
