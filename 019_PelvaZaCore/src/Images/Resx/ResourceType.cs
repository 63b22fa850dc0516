/*
 * Converts a .NET resource type between its assembly-qualified name and a ResourceTypeCodes value,
 * so either form can be derived from the other. When built from a name, the code is found by
 * prefix-matching against known primitive type names. When built from a code, the name is taken
 * from the runtime's own type. A name that matches no primitive gets StartOfUserTypes, which marks
 * a serialized user type. Equality and hashing use only the qualified name, and SetQualifiedName
 * can replace that name later without changing the code.
 */
using System;

namespace PelvaZa.Core.Images.Resx {

	/// <summary>
	///  Represents a .NET resource type, either a the name of a primitive
	///  type or a serializable type.
	/// </summary>
	public class ResourceType {

		/// <summary>
		/// Set by either constructor and replaceable through SetQualifiedName; Equals, GetHashCode,
		/// ToString and FullName all read it.
		/// </summary>
		string _sQualifiedName;
		/// <summary>
		/// Fixed once constructed; renaming the type does not recompute it.
		/// </summary>
		ResourceTypeCodes _eCode;

		/// <summary>
		/// Derives the code from the name, so a name matching no listed primitive yields
		/// StartOfUserTypes rather than failing.
		/// </summary>
		internal ResourceType(string sName) {
			_sQualifiedName = sName;
			_eCode = _DetermineCode();

		}

		/// <summary>
		/// Derives the name from the code; a code outside the handled set makes _DetermineName
		/// throw InvalidAssemblyException.
		/// </summary>
		internal ResourceType(ResourceTypeCodes code) {
			_eCode = code;
			_sQualifiedName = _DetermineName();
		}

		/// <summary>
		///  Determines if the type and another type are the same.
		/// </summary>
		public override bool Equals(object obj) {
			// Compares only the qualified names, using the invariant culture; the codes are not
			// compared.
			var o = (ResourceType)obj;
			return StringComparer.InvariantCulture.Compare(o.AssemblyQualifiedName,
								AssemblyQualifiedName) == 0;
		}

		/// <summary>
		///  Provides the hash code of the resource type.
		/// </summary>
		public override int GetHashCode() {
			// Follows the qualified name, so calling SetQualifiedName changes the hash of a type
			// already stored in a hashed collection.
			return AssemblyQualifiedName.GetHashCode();
		}

		/// <summary>
		///  Reverts back to the string providing the type.
		/// </summary>
		public override string ToString() {
			return AssemblyQualifiedName;
		}

		///<summary>
		/// Returns the assembly-qualified name containing the type for primitive
		/// types.  For serializable types it returns the name _and the assemblies_
		/// necessary to deserialize the objects.
		/// </summary>
		internal string AssemblyQualifiedName {
			get { return _sQualifiedName; }
		}

		/// <summary>
		///  Returns the fully qualified name containing the type for primitive
		///  types.  For serializable types, this is the fully qualified name of
		///  the type serialized.
		/// </summary>
		public string FullName {
			get {
				// Takes everything before the first comma, e.g. "System.Int32, mscorlib" gives
				// "System.Int32"; a name with no comma, including the empty name of a Null type,
				// gives an empty string.
				int index = _sQualifiedName.IndexOf(',');
				return (index != -1) ? _sQualifiedName.Substring(0, index) : string.Empty;
			}
		}

		/// <summary>
		/// Replaces only the name; Code keeps the value derived at construction.
		/// </summary>
		public void SetQualifiedName(string sName) {
			_sQualifiedName = sName;
		}

		/// <summary>
		///  Returns the primitive resource code representng the type of this
		///  ResourceType.
		/// </summary>
		public ResourceTypeCodes Code {
			get { return _eCode; }
		}

		string _DetermineName() {
			switch (_eCode) {
				// A Null code has no runtime type, so its name is empty.
				case ResourceTypeCodes.Null:
					return "";

				case ResourceTypeCodes.String:
					return typeof(string).AssemblyQualifiedName;

				case ResourceTypeCodes.Boolean:
					return typeof(bool).AssemblyQualifiedName;

				case ResourceTypeCodes.Char:
					return typeof(char).AssemblyQualifiedName;

				case ResourceTypeCodes.Byte:
					return typeof(byte).AssemblyQualifiedName;

				case ResourceTypeCodes.SByte:
					return typeof(SByte).AssemblyQualifiedName;

				case ResourceTypeCodes.Int16:
					return typeof(short).AssemblyQualifiedName;

				case ResourceTypeCodes.Int32:
					return typeof(int).AssemblyQualifiedName;

				case ResourceTypeCodes.Int64:
					return typeof(long).AssemblyQualifiedName;

				case ResourceTypeCodes.UInt16:
					return typeof(UInt16).AssemblyQualifiedName;

				case ResourceTypeCodes.UInt32:
					return typeof(UInt32).AssemblyQualifiedName;

				case ResourceTypeCodes.UInt64:
					return typeof(UInt64).AssemblyQualifiedName;

				case ResourceTypeCodes.Single:
					return typeof(Single).AssemblyQualifiedName;

				case ResourceTypeCodes.Double:
					return typeof(double).AssemblyQualifiedName;

				case ResourceTypeCodes.DateTime:
					return typeof(DateTime).AssemblyQualifiedName;

				case ResourceTypeCodes.TimeSpan:
					return typeof(TimeSpan).AssemblyQualifiedName;

				case ResourceTypeCodes.Decimal:
					return typeof(decimal).AssemblyQualifiedName;

				case ResourceTypeCodes.ByteArray:
					return typeof(byte[]).AssemblyQualifiedName;

				case ResourceTypeCodes.Stream:
					return typeof(System.IO.Stream).AssemblyQualifiedName;

				default:
					throw new InvalidAssemblyException(MessageTable.Messages.ResourcesError);
			}
		}

		/// <summary>
		/// Each test matches the full type name followed by a comma, ignoring case, so
		/// "System.Int16," cannot match "System.UInt16, ..." and "System.Byte," cannot match
		/// "System.Byte[], ...". No name ever yields Null; an empty name falls through to
		/// StartOfUserTypes.
		/// </summary>
		ResourceTypeCodes _DetermineCode() {
			if (_sQualifiedName.StartsWith(typeof(string).FullName + ',',
			   StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.String;
			if (_sQualifiedName.StartsWith(typeof(bool).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Boolean;
			if (_sQualifiedName.StartsWith(typeof(char).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Char;
			if (_sQualifiedName.StartsWith(typeof(byte).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Byte;
			if (_sQualifiedName.StartsWith(typeof(sbyte).FullName + ',',
			   StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.SByte;
			if (_sQualifiedName.StartsWith(typeof(short).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Int16;
			if (_sQualifiedName.StartsWith(typeof(ushort).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.UInt16;
			if (_sQualifiedName.StartsWith(typeof(int).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Int32;
			if (_sQualifiedName.StartsWith(typeof(uint).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.UInt32;
			if (_sQualifiedName.StartsWith(typeof(long).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Int64;
			if (_sQualifiedName.StartsWith(typeof(ulong).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.UInt64;
			if (_sQualifiedName.StartsWith(typeof(float).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Single;
			if (_sQualifiedName.StartsWith(typeof(double).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Double;
			if (_sQualifiedName.StartsWith(typeof(decimal).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Decimal;
			if (_sQualifiedName.StartsWith(typeof(DateTime).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.DateTime;
			if (_sQualifiedName.StartsWith(typeof(TimeSpan).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.TimeSpan;
			// Only System.IO.Stream itself matches; a derived type such as System.IO.MemoryStream
			// fails the prefix and is treated as a user type.
			if (_sQualifiedName.StartsWith(typeof(System.IO.Stream).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.Stream;
			if (_sQualifiedName.StartsWith(typeof(byte[]).FullName + ',',
															StringComparison.InvariantCultureIgnoreCase))
				return ResourceTypeCodes.ByteArray;
			else
				return ResourceTypeCodes.StartOfUserTypes;
		}
	}
}
