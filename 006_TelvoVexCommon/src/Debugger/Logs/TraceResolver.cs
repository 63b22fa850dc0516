/*
 * Rebuilds a logged call trace so that hex-string arguments become typed numbers and, where the
 * call and argument are recognised, decoded enum names with descriptions. Resolve walks the fields
 * in order and records the lowercased value of the "func" field. It then sends each later string
 * field starting with "0x" to _ResolveNumericField, which picks a decoder by field name and then
 * by function name. Enum decoding goes through _ResolveFieldEnumValue, which either assembles flag
 * names bit by bit or looks for a matching constant, and _ResolveFsIoControlCode splits FSCTL
 * codes into their bit fields. Unmatched arguments fall back to a plain unsigned parse, and values
 * that fail to parse keep their original string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TelvoVex.Common.Debugger.Logs.Win32;
using TelvoVex.Common.Logging;
using MemoryProtection = PelvaZa.Platform.MemoryProtection;
using ObjectInformationClass = PelvaZa.Platform.KenelObjectInfo.ObjectInformationClass;

namespace TelvoVex.Common.Debugger.Logs
{
    /// <summary>
    /// Resolves arguments in a logged trace to provide more info about them
    /// eg. Interpreting flags, numbers, pointers, etc.
    /// </summary>
    public static class TraceResolver
    {
        /// <summary>
        /// Builds a new LogTrace with one field per input field, in the same order and with the
        /// same names; only the values of resolvable hex arguments are replaced.
        /// </summary>
        public static LogTrace Resolve(LogTrace trace)
        {
            var newTrace = new LogTrace();
            // Stays null until a field named "func" is seen, so fields before it pass through
            // unchanged; argument resolution therefore depends on "func" preceding the arguments.
            // The cast assumes the func value is a string.
            string func = null;

            foreach (var field in trace.Fields)
            {
                var fieldValue = field.Value;

                // After func is set, any later field named "func" is treated as an ordinary
                // argument rather than replacing the function name.
                if (func == null)
                {
                    if (field.Name == "func")
                        func = ((string)fieldValue.Value).ToLower();
                }
                else if (fieldValue.Value is string)
                {
                    var strValue = (string)fieldValue.Value;
                    // The check ignores case, so "0X1F" qualifies as well; decimal strings and
                    // other text are copied as they are. The prefix is kept because Convert with
                    // base 16 accepts a leading 0x.
                    if (strValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        fieldValue = _ResolveNumericField(func, field, strValue);
                }

                newTrace.Fields.Add(new TraceField(field.Name, fieldValue));
            }


            return newTrace;
        }

        /// <summary>
        /// A switch on the argument name narrows the choice, then comparisons on the lowercased
        /// function name pick the enum. A null result means no specific decoder applies, and the
        /// value is then parsed as a plain unsigned 64-bit number. Some branches set null on
        /// purpose so that those calls get that plain form.
        /// </summary>
        private static TraceFieldValue _ResolveNumericField(string func, TraceField f, string strValue)
        {
            try
            {
                TraceFieldValue result = null;

                switch (f.Name)
                {
                    // Exact names are tested first, then substring tests in order, and the first
                    // match wins; for example "ntopenprocesstoken" fails the event, file, key and
                    // mutant tests and resolves with ProcessAccessMask. The two-type arrays decode
                    // object-specific bits together with the standard bits.
                    case "access":

                        if (func == "ntduplicateobject")
                            result = _ResolveFieldEnumValue<StandardAccessMask>(strValue);
                        else if (func == "ntcreateworkerfactory")
                            result = _ResolveFieldEnumValue<StandardAccessMask>(strValue);
                        else if (func.Contains("event"))
                            result = _ResolveFieldEnumValue(new[] { typeof(EventAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func.Contains("file"))
                            result = _ResolveFieldEnumValue(new[] { typeof(FileAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func.Contains("key"))
                            result = _ResolveFieldEnumValue(new[] { typeof(KeyAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func.Contains("mutant"))
                            result = _ResolveFieldEnumValue(new[] { typeof(MutantAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func.Contains("process"))
                            result = _ResolveFieldEnumValue(new[] { typeof(ProcessAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func.Contains("section"))
                            result = _ResolveFieldEnumValue(new[] { typeof(SectionAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func.Contains("thread"))
                            result = _ResolveFieldEnumValue(new[] { typeof(ThreadAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func.Contains("semaphore"))
                            result = _ResolveFieldEnumValue(new[] { typeof(SemaphoreAccessMask), typeof(StandardAccessMask) }, strValue);

                        break;

                    case "attribs":

                        // The exact name comes first because "ntqueryfullattributesfile" also
                        // contains "file" and would otherwise be decoded with FileAttributes.
                        if (func == "ntqueryfullattributesfile")
                            result = _ResolveFieldEnumValue<ObjectAttributes>(strValue);
                        else if (func.Contains("file"))
                            result = _ResolveFieldEnumValue<FileAttributes>(strValue);

                        break;

                    case "attributes":

                        // The explicit null for ntqueryinformationtoken makes it fall back to a
                        // plain unsigned number.
                        if (func == "ntduplicateobject")
                            result = _ResolveFieldEnumValue<ObjectAttributes>(strValue);
                        else if (func == "ntqueryinformationtoken")
                            result = null;
                        
                        break;

                    case "class":

                        // Exact function names are checked before the generic "file" and "key"
                        // substrings, so "ntqueryvolumeinformationfile" gets FsInformationClass.
                        // The "valuekey" exclusion keeps calls such as "ntqueryvaluekey" out of
                        // the KeyInformationClass branch so that they reach
                        // KeyValueInformationClass.
                        if (func == "ntsetinformationworkerfactory")
                            result = _ResolveFieldEnumValue<WorkerFactoryInfoClass>(strValue);
                        else if (func == "ntsetinformationobject" ||
                            func == "ntqueryobject")
                            result = _ResolveFieldEnumValue<ObjectInformationClass>(strValue);
                        else if (func == "ntqueryinformationprocess")
                            result = _ResolveFieldEnumValue<ProcessInformationClass>(strValue);
                        else if (func == "ntqueryinformationtoken")
                            result = _ResolveFieldEnumValue<TokenInformationClass>(strValue);
                        else if (func == "ntquerysection")
                            result = _ResolveFieldEnumValue<SectionInformationClass>(strValue);
                        else if (func == "ntquerysecurityobject" ||
                                func == "ntsetsecurityobject")
                            result = _ResolveFieldEnumValue<SecurityInformation>(strValue);
                        else if (func == "ntquerysysteminformation")
                            result = _ResolveFieldEnumValue<SystemInformationClass>(strValue);
                        else if (func == "ntqueryvirtualmemory")
                            result = _ResolveFieldEnumValue<MemoryInformationClass>(strValue);
                        else if (func == "ntqueryvolumeinformationfile")
                            result = _ResolveFieldEnumValue<FsInformationClass>(strValue);
                        else if (func == "queryactctxw")
                            result = _ResolveFieldEnumValue<ActivationContextInfoClass>(strValue);
                        else if (func.Contains("file"))
                            result = _ResolveFieldEnumValue<FileInformationClass>(strValue);
                        else if (func.Contains("key") && !func.Contains("valuekey"))
                            result = _ResolveFieldEnumValue<KeyInformationClass>(strValue);
                        else if (func.Contains("valuekey"))
                            result = _ResolveFieldEnumValue<KeyValueInformationClass>(strValue);

                        break;

                    case "code":

                        // FSCTL codes are split into their bit fields, while device control codes
                        // are left as plain numbers through the null result.
                        if (func == "ntfscontrolfile")
                            result = _ResolveFsIoControlCode(strValue);
                        else if (func == "ntdeviceiocontrolfile")
                            result = null;

                        break;

                    case "context":

                        // StartsWith also covers longer names that begin with "cocreateinstance",
                        // such as "cocreateinstanceex".
                        if (func.StartsWith("cocreateinstance") ||
                            func == "coregisterclassobject" ||
                            func == "cogetclassobject")
                            result = _ResolveFieldEnumValue<CLSCTX>(strValue);

                        break;

                    case "control":

                        if (func == "controlservice")
                            result = _ResolveFieldEnumValue<ServiceControl>(strValue);

                        break;

                    case "currentstate":

                        if (func == "queryservicestatus" ||
                            func == "setservicestatus" ||
                            func == "controlservice")
                            result = _ResolveFieldEnumValue<ServiceState>(strValue);

                        break;

                    case "controlsaccepted":

                        if (func == "queryservicestatus" ||
                            func == "setservicestatus" ||
                            func == "controlservice")
                            result = _ResolveFieldEnumValue<ServiceControlAccepted>(strValue);

                        break;

                    case "desiredaccess":

                        if (func == "openscmanagerw")
                            result = _ResolveFieldEnumValue(new[] { typeof(ServiceControlManagerAccessMask), typeof(StandardAccessMask) }, strValue);
                        else if (func == "openservicew")
                            result = _ResolveFieldEnumValue(new[] { typeof(ServiceAccessMask), typeof(StandardAccessMask) }, strValue);

                        break;

                    case "disposition":

                        // Only the first substring that appears in the function name applies; a
                        // name containing none of them falls back to a plain number.
                        if (func.Contains("file"))
                            result = _ResolveFieldEnumValue<FileCreateDisposition>(strValue);
                        else if (func.Contains("key"))
                            result = _ResolveFieldEnumValue<KeyCreatedDisposition>(strValue);
                        else if (func.Contains("section"))
                            result = _ResolveFieldEnumValue<SectionDisposition>(strValue);

                        break;

                    case "family":

                        if (func == "getadaptersaddresses")
                            result = _ResolveFieldEnumValue<AdapterFamily>(strValue);

                        break;

                    case "filter":

                        if (func == "ntnotifychangekey")
                            result = _ResolveFieldEnumValue<RegistryNotifyFilter>(strValue);
                        else if (func == "ntnotifychangedirectoryfile")
                            result = _ResolveFieldEnumValue<FileNotifyFilter>(strValue);


                        break;

                    case "flags":

                        // The null branches for ldrgetprocedureaddressforcaller,
                        // ntquerydirectoryfileex and ntunmapviewofsectionex make those flags print
                        // as plain unsigned numbers.
                        if (func == "coregisterclassobject")
                            result = _ResolveFieldEnumValue<REGCLS>(strValue);
                        else if (func == "createactctxw")
                            result = _ResolveFieldEnumValue<ActivationContextFlag>(strValue);
                        else if (func == "createprocessinternalw")
                            result = _ResolveFieldEnumValue<ProcessCreationFlags>(strValue);
                        else if (func == "cryptunprotectdata")
                            result = _ResolveFieldEnumValue<CryptProtectFlags>(strValue);
                        else if (func == "gdiaddfontresourcew")
                            result = _ResolveFieldEnumValue<FontCharacteristics>(strValue);
                        else if (func == "getadaptersaddresses")
                            result = _ResolveFieldEnumValue<GetAdapterAddressesFlags>(strValue);
                        else if (func == "ldrgetprocedureaddressforcaller")
                            result = null;
                        else if (func == "ldrloaddll")
                            result = _ResolveFieldEnumValue<LoadLibraryFlags>(strValue);
                        else if (func == "ntcreatethreadex")
                            result = _ResolveFieldEnumValue<ThreadCreateFlags>(strValue);
                        else if (func == "ntquerydirectoryfileex")
                            result = null;
                        else if (func == "ntunmapviewofsectionex")
                            result = null;
                        else if (func == "queryactctxw")
                            result = _ResolveFieldEnumValue<ActivationContextQueryFlag>(strValue);
                        else if (func == "removefontresourceexw")
                            result = _ResolveFieldEnumValue<FontCharacteristics>(strValue);

                        break;

                    case "information":

                        if (func == "ntcreatefile")
                            result = _ResolveFieldEnumValue<FileIoStatusInformation>(strValue);

                        break;

                    case "options":

                        // Exact matches come first, so ntduplicateobject and dnsquery_w are never
                        // sent to the "file" or "key" substring branches.
                        if (func == "ntduplicateobject")
                            result = _ResolveFieldEnumValue<DuplicateObjectOptions>(strValue);
                        else if (func == "dnsquery_w")
                            result = _ResolveFieldEnumValue<DnsQueryOptions>(strValue);
                        else if (func.Contains("file"))
                            result = _ResolveFieldEnumValue<FileCreateOptions>(strValue);
                        else if (func.Contains("key"))
                            result = _ResolveFieldEnumValue<KeyCreateOptions>(strValue);

                        break;

                    case "pageattribs":

                        if (func == "ntcreatesection")
                            result = _ResolveFieldEnumValue<MemoryProtection>(strValue);

                        break;

                    case "processaccess":

                        if (func == "ntcreateuserprocess")
                            result = _ResolveFieldEnumValue<StandardAccessMask>(strValue);

                        break;

                    case "sectionattribs":

                        if (func == "ntcreatesection")
                            result = _ResolveFieldEnumValue<SectionAttributes>(strValue);

                        break;

                    case "servicetype":

                        if (func == "queryservicestatus" ||
                            func == "setservicestatus" ||
                            func == "controlservice")
                            result = _ResolveFieldEnumValue<ServiceType>(strValue);

                        break;

                    case "share":

                        if (func.Contains("file"))
                            result = _ResolveFieldEnumValue<FileShare>(strValue);

                        break;

                    case "type":

                        if (func == "dnsquery_w")
                            result = _ResolveFieldEnumValue<DnsType>(strValue);
                        else if (func == "ntmapviewofsection")
                            result = _ResolveFieldEnumValue<AllocationType>(strValue);
                        else if (func == "ntsetvaluekey")
                            result = _ResolveFieldEnumValue<RegistryValueType>(strValue);
                        else if (func == "ntwaitformultipleobjects")
                            result = _ResolveFieldEnumValue<ObjectWaitType>(strValue);

                        break;

                    // -------- NUMERIC TYPE CHECKING --------

                    case "actctx":
                    // These arguments get no symbolic name and are stored as unsigned 64-bit
                    // numbers, the same form the fallback below produces.
                    case "handle":
                    case "parent":
                    case "single":
                    case "window":
                    case "fnaddy":
                    case "module":
                    case "offset":
                    case "status":
                    case "address":
                    case "bufsize":
                    case "hthread":
                    case "lpnsize":
                    case "newword":
                    case "pdatain":
                    case "pending":
                    case "routine":
                    case "service":
                    case "timeout":
                    case "version":
                    case "checkpoint":
                    case "maxsockets":
                    case "pdatainlen":
                    case "resourceid":
                    case "event":
                    case "index":
                    case "owner":
                    case "title":
                    case "token":
                    case "file":
                    case "hwnd":
                    case "iocompletion":
                    case "stackreserve":
                    case "targethandle":
                    case "threadhandle":
                    case "adapteraddresses":
                    case "completionpacket":
                    case "poptionalentropy":
                    case "versionrequested":
                    case "serviceconfig":
                    case "stackzerobits":
                    case "win32exitcode":
                    case "sizepointer":
                    case "bytesneeded":
                    case "pdataoutlen":
                    case "stackcommit":
                    case "alertable":
                    case "allocsize":
                    case "exclusive":
                    case "immediate":
                    case "processid":
                    case "scmanager":
                    case "completion port":
                    case "gle":
                    case "key":
                    case "pid":
                    case "ret":
                    case "hr":
                    case "id":
                    case "instance":
                    case "iostatus":
                    case "ismember":
                    case "maxudpdg":
                    case "pdataout":
                    case "reserved":
                    case "scobject":
                    case "threadid":
                    case "waithint":
                    case "servicespecificexitcode":
                        result = new TraceFieldValue(Convert.ToUInt64(strValue, 16));

                        break;
                    // Sizes and counts are parsed as signed 64-bit values, which reads the hex as
                    // two's complement: "0x10" gives 16 and "0xFFFFFFFFFFFFFFFF" gives -1.
                    case "length":
                    case "outlen":
                    case "count":
                    case "inlen":
                    case "size":
                    case "initialcount":
                    case "resultlength":
                    case "maxcount":
                        result = new TraceFieldValue(Convert.ToInt64(strValue, 16));

                        break;
                }

                // Covers unknown field names and known names whose function matched no branch.
                if (result == null)
                    result = new TraceFieldValue(Convert.ToUInt64(strValue, 16));

                return result;
            }
            catch (FormatException)
            {
                // Unable to parse hex value
            }
            catch
            {
                // Other failures are logged at medium level, such as an OverflowException when a
                // value over 32 bits reaches the enum decoder (for example "0x100000000") or the
                // ArgumentException raised for invalid enum type lists. Like the silent
                // FormatException path, they fall through to return the raw string.
                LogManager.Current.Trace(LogManager.TraceLevel.Medium,
                    "Exception parsing field {0} {1}: {2}", func, f.Name, strValue);
            }

            // Keeps the trace readable by storing the original text whenever parsing or decoding
            // fails.
            return new TraceFieldValue(strValue);
        }

        /// <summary>
        /// The struct and IConvertible constraint does not limit T to enums; the array overload
        /// enforces that at run time.
        /// </summary>
        private static TraceFieldValue _ResolveFieldEnumValue<T>(string flagValue)
            where T : struct, IConvertible
        {
            return _ResolveFieldEnumValue(new[] { typeof(T) }, flagValue);
        }

        /// <summary>
        /// Resolves a string value representation into one of the enum
        /// constants of the specified enum types.
        /// 
        /// All types must either all be flags, or no flags.
        /// </summary>
        /// <param name="enumTypes">List of enum types the value should be evaluated from.</param>
        /// <param name="flagValue">Value to resolve.</param>
        /// <returns>Resolved enum name(s) of the value and a string descibing a list of possible enum values it could be referring to.</returns>
        private static TraceFieldValue _ResolveFieldEnumValue(Type[] enumTypes, string flagValue)
        {
            // A non-enum or a mix of flag and non-flag enums throws ArgumentException. Inside
            // _ResolveNumericField this is caught, logged and turned back into the raw string.
            if (enumTypes.Where(t => !t.IsEnum).Any())
                throw new ArgumentException("Specified types must be enums");

            Func<Type, bool> isFlagSpecifier = type => 
                type.GetCustomAttributes(typeof(FlagsAttribute), true).Any();

            // Counts the types marked with FlagsAttribute; any count other than zero or all of
            // them is rejected.
            var flags = enumTypes.Where(isFlagSpecifier).Count();
            if (flags != 0 && flags != enumTypes.Length)
                throw new ArgumentException("All enums must flags or not flags");

            var isFlags = flags == enumTypes.Length;
            // The value is limited to 32 bits, so wider values throw OverflowException.
            var numValue = Convert.ToUInt32(flagValue, 16);

            // Provide the description as a trace field
            var description = new StringBuilder();
            var name = new StringBuilder();

            if (isFlags)
            {
                // For flags, need to piece the value together using
                // power of 2 sized flags.
                uint totalFlags = 0;

                // Every nonzero constant whose bits are all present in the value is named, in each
                // type's name order. Composite constants and constants that share bits across
                // types can therefore appear alongside their parts. For example, with constants A
                // = 0x1 and B = 0x2, the value 0x3 gives the name "A, B" and the description "0x1
                // = A\n0x2 = B".
                foreach (var type in enumTypes)
                {
                    var flagNames = Enum.GetNames(type);

                    foreach (var flagName in flagNames)
                    {
                        var flag = Convert.ToUInt32(Enum.Parse(type, flagName));
                        // Zero-valued constants are skipped because a mask of zero would match
                        // every value.
                        if (flag != 0)
                        {
                            if ((numValue & flag) == flag)
                            {
                                totalFlags |= flag;

                                if (name.Length > 0) name.Append(", ");
                                name.Append(flagName);

                                description.AppendFormat("0x{0:X} = {1}\n", flag, flagName);
                            }
                        }
                    }
                }

                // Bits not covered by any constant are reported in hex. With the A and B constants
                // above, 0x13 gives "A, B, 0x10" and ends the description with "Unresolved flags:
                // 0x10". A value of 0 matches nothing, leaves totalFlags equal to it, and yields
                // an empty name and a null description.
                if (totalFlags != numValue)
                {
                    var extraFlags = numValue & ~totalFlags;

                    if (name.Length > 0) name.Append(", ");
                    name.AppendFormat("0x{0:X}", extraFlags);
                    description.AppendFormat("Unresolved flags: 0x{0:X}", extraFlags);
                }
            }
            else
            {
                // Non flags are resolved by searching for the first enum
                // constant in the list with a matching value.
                var foundMatch = false;

                // The types are scanned in array order. Within a type, the break stops at the
                // first constant equal to the value, so aliases sharing that value are not listed.
                foreach (var type in enumTypes)
                {
                    foreach (var value in Enum.GetValues(type))
                    {
                        var intValue = Convert.ToUInt32(value);
                        if (numValue == intValue)
                        {
                            foundMatch = true;
                            name.Append(value);
                            break;
                        }
                    }
                }

                // Non-flag values with no matching constant are named "Unknown" and carry no
                // description.
                if (!foundMatch)
                    name.AppendFormat("Unknown");
            }

            // Trim drops the trailing newline left by the last flag line, and an empty description
            // becomes null.
            return new TraceFieldValue(numValue, name.ToString(), description.Length > 0 ? description.ToString().Trim() : null);
        }

        /// <summary>
        /// Splits a 32-bit control code using the standard layout: device type in bits 16–31,
        /// required access in bits 14–15, function number in bits 2–13 and transfer method in bits
        /// 0–1. For example, 0x00090028 yields device 0x9, access 0, function 0xA and method 0.
        /// </summary>
        private static TraceFieldValue _ResolveFsIoControlCode(string flagValue)
        {
            var code = Convert.ToUInt32(flagValue, 16);

            // The device, access and method values are cast straight to their enums; a value with
            // no named constant prints as its number in the description.
            var device = (IoControlCodeDevice)((code & 0xFFFF0000) >> 16);
            var access = (IoControlCodeAccess)((code & 0xC000) >> 14);
            var function = (code & 0x3FFC) >> 2;
            var method = (IoControlCodeMethod)(code & 0x3);

            var description = new StringBuilder();
            description.AppendFormat("Device Type: {0}\n", device);
            description.AppendFormat("Function: 0x{0:X}\n", function);
            description.AppendFormat("Method: {0}\n", method);
            description.AppendFormat("Access: {0}\n", access);

            // The name is a fixed label, and the raw code stays as the numeric value with the
            // decoded fields in the description.
            return new TraceFieldValue(code, "IO Control Code", description.ToString());
        }
    }
}
