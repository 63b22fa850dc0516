/*
 * Holds predefined sets of compiled, case-insensitive regular expressions that pick trace-log
 * lines by category: file, registry, errors, COM, windowing, DLL loading, or a single thread. The
 * sets have the type that Filter.Process and MatchLine take. Most patterns look for a
 * "field:value," token anywhere in a line.
 */
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelvoVex.Common.Debugger.Logs
{
    public static class FilterRules
    {
        public static IEnumerable<Regex> FileRules = new Regex[]{
                _CreateFieldRegex("func", "ntopenfile"),
                _CreateFieldRegex("func", "ntcreatefile"),
                _CreateFieldRegex("func", "ldrloaddll"),
            };
        public static IEnumerable<Regex> RegistryRules = new Regex[]{
                _CreateFieldRegex("func", "ntqueryvaluekey"),
                _CreateFieldRegex("func", "ntopenkeyex"),
            };
        /// <summary>
        /// The first two patterns match by field. The third takes "lvl:log" lines only when no ",
        /// log:" field follows later on the same line, because of the negative lookahead.
        /// </summary>
        public static IEnumerable<Regex> ErrorRules = new Regex[]{
                _CreateFieldRegex("lvl", "err"),
                _CreateFieldRegex("lvl", "wrn"),
                _CreateRegex("lvl:log(?!.+, log:.+)")
            };
        /// <summary>
        /// Besides function names, the last two patterns match a quoted path that holds "activex
        /// compatibility" or "com compatibility", then a backslash and a brace-enclosed run of hex
        /// digits and dashes.
        /// </summary>
        public static IEnumerable<Regex> ComRules = new Regex[]{
                _CreateFieldRegex("func", "LookupComServerClass"),
                _CreateFieldRegex("func", "CoCreateInstance(ex)?"),
                _CreateFieldRegex("func", "TryCoGetInstanceFromFile"),
                _CreateFieldRegex("func", "CoGetClassObject"),
                _CreateFieldRegex("func", "CoGetInstanceFromFile"),
                _CreateFieldRegex("func", "CoRegisterClassObject"),
                _CreateFieldRegex("func", "CoRevokeClassObject"),
                _CreateFieldRegex("func", "CoResumeClassObjects"),
                _CreateFieldRegex("func", "RemoveRegisteredComClass"),
                _CreateFieldRegex("func", "AddRegisteredComClass"),
                _CreateFieldRegex("func", "_CreateClassServerIf"),
                _CreateRegex("path:\".*activex compatibility\\\\\\{[-a-f0-9]+\\}.*\""),
                _CreateRegex("path:\".*com compatibility\\\\\\{[a-f0-9-]+\\}.*\"")
            };
        /// <summary>
        /// (W|A) requires the ANSI or wide suffix and (Ex)? makes Ex optional, so
        /// "func:FindWindowExW," matches but "func:FindWindow," does not.
        /// </summary>
        public static IEnumerable<Regex> WindowRules = new Regex[]{
                _CreateFieldRegex("func", "FindWindow(Ex)?(W|A)"),
                _CreateFieldRegex("func", "RegisterClass(Ex)?(W|A)"),
                _CreateFieldRegex("func", "UnregisterClass(W|A)"),
                _CreateFieldRegex("func", "GetClassInfo(Ex)?(W|A)"),
                _CreateFieldRegex("func", "GetClassName(W|A)"),
                _CreateFieldRegex("func", "SetWindowText(W|A)"),
                _CreateFieldRegex("func", "GetWindowText(W|A)"),
                _CreateFieldRegex("func", "SetWindowsHookEx(W|A)"),
                _CreateFieldRegex("func", "CreateWindowEx(W|A)"),
                _CreateFieldRegex("func", "SendMessage(W|A)")
            };
        /// <summary>
        /// "winsxs" and "xsxs" match anywhere in the line, not only inside a field.
        /// </summary>
        public static IEnumerable<Regex> DllRules = new Regex[]{
                _CreateFieldRegex("func", "LdrLoadDll"),
                _CreateFieldRegex("func", "LdrUnloadDll"),
                _CreateFieldRegex("func", "QueryActCtxW"),
                _CreateFieldRegex("func", "FindActCtxSectionStringW"),
                _CreateFieldRegex("func", "CreateActCtxW"),
                _CreateRegex("winsxs"),
                _CreateRegex("xsxs"),
                _CreateRegex("func:Nt(Create|Open)File, .*, path:\".*\\.(exe|dll)\"") // note that some calls to CreateFile(W|A) don't write events...
            };

        /// <summary>
        /// The id goes into the pattern unescaped, so "42" yields "tid:42,". Because nothing is
        /// anchored, that also matches inside "ptid:42,".
        /// </summary>
        public static IEnumerable<Regex> CreateThreadRules(string threadId)
        {
            return new Regex[]{
                _CreateFieldRegex("tid", threadId),
            };
        }

        private static Regex _CreateRegex(string pattern)
        {
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        /// <summary>
        /// The trailing comma ends the value, so "func:ldrloaddll," does not match
        /// "func:ldrloaddllex,". The value part may itself contain regex syntax.
        /// </summary>
        private static Regex _CreateFieldRegex(string field, string valuePattern)
        {
            return _CreateRegex(string.Format("{0}:{1},", field, valuePattern));
        }
    }
}
