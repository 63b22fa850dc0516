/*
 * Value type that names a dependent side-by-side assembly by name, version, language and
 * architecture, with the same case-insensitive key and arch_name@version naming as
 * AssemblyManifest, which also calls EscapeAssemblyName from here.
 */
using System;
using System.Linq;
using System.Text;

namespace PelvaZa.Core.Images.SxS
{
    public struct AssemblyReference
    {
        public string Name;
        public string Version;
        public string Language;
        public string ProcessorArchitecture;

        public AssemblyReference(string sName, string sVersion, string sLang, string sArch)
        {
            Name = sName;
            Version = sVersion;
            Language = sLang;
            ProcessorArchitecture = sArch;
        }

        /// <summary>
        /// default(AssemblyReference) leaves all four strings null, so this getter and the name
        /// escaping need the fields set first; the constructor copies whatever it is given.
        /// </summary>
        public int UniqueKey
        {
            get
            {
                return Tuple.Create(
                        Name.ToLowerInvariant(),
                        Version.ToLowerInvariant(),
                        Language.ToLowerInvariant(),
                        ProcessorArchitecture.ToLowerInvariant()).GetHashCode();
            }
        }

        public string NameWithArchitectureAndVersion
        {
            get
            {
                return String.Format("{0}_{1}@{2}", ProcessorArchitecture, EscapeAssemblyName(Name), Version);
            }
        }

        /// <summary>
        /// Writes each listed character as % plus two uppercase hex digits, and does the same for a
        /// dot that ends the name or sits next to another dot; a lone inner dot is kept. For
        /// example, a:b..c. becomes a%3Ab%2E%2Ec%2E.
        /// </summary>
        public static string EscapeAssemblyName(string name)
        {
            // Do the Windows equivalent of %-escaping any invalid characters in the assembly name.
            // Invalid characters = ':', '*', '?', '\', '%', '/', '"', '<', '>', '|' and '.' if it's the last character or next to another '.'.
            StringBuilder escapedAssemblyName = new StringBuilder(name.Length * 2);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                switch (c)
                {
                    case ':':
                    case '*':
                    case '?':
                    case '\\':
                    case '/':
                    case '%':
                    case '"':
                    case '<':
                    case '>':
                    case '|':
                        escapedAssemblyName.AppendFormat("%{0:X2}", (int)c);
                        break;

                    case '.':
                        // && binds tighter than ||, and the end-of-name test runs before name[i +
                        // 1], so the look-ahead never reads past the last character.
                        if (i > 0 && name[i - 1] == '.' || i == name.Length - 1 || name[i + 1] == '.')
                            escapedAssemblyName.AppendFormat("%{0:X2}", (int)c);
                        else
                            escapedAssemblyName.Append(c);
                        break;

                    default:
                        escapedAssemblyName.Append(c);
                        break;
                }
            }

            return escapedAssemblyName.ToString();
        }
    }
}
