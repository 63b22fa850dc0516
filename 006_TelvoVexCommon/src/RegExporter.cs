/*
 * Writes a virtual registry tree to a .reg text file. Export writes the header line, then
 * ExportKey walks the tree depth-first: each key emits a blank line and a bracketed path, then one
 * line per value, then its subkeys. Value names and plain string data pass through PathReplacer
 * before escaping, and each value is encoded from the first non-null typed field of its RegValue.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PelvaZa.Config;

namespace TelvoVex.Common
{
    public static class RegExporter
    {
        /// <summary>
        /// Exports a virtual registry tree to Windows Registry Editor (.reg) format.
        /// </summary>
        public static void Export(VirtualKeyNode key, string filePath)
        {
            // Encoding.Unicode writes UTF-16 little-endian with a byte order mark, and passing
            // false overwrites any existing file.
            using (var writer = new StreamWriter(filePath, false, Encoding.Unicode))
            {
                writer.WriteLine("Windows Registry Editor Version 5.00");
                ExportKey(key, writer);
            }
        }

        private static void ExportKey(VirtualKeyNode key, StreamWriter writer)
        {
            // Export values in this key
            writer.WriteLine();
            writer.WriteLine("[" + GetFullKeyPath(key) + "]");

            foreach (var item in key.Items)
            {
                // Items that are not VirtualValueNode become null here, and ExportValue skips
                // them.
                ExportValue(item as VirtualValueNode, writer);
            }

            // Export subkeys recursively
            if (key.Containers.Any())
            {
                foreach (var subkey in key.Containers)
                {
                    ExportKey(subkey as VirtualKeyNode, writer);
                }
            }
        }

        private static void ExportValue(VirtualValueNode value, StreamWriter writer)
        {
            if (value == null)
                return;

            // An empty name becomes @, the default value, and other names are quoted after
            // escaping, so a"b is written as "a\"b".
            var valueName = value.Name == "" ? "@" : "\"" + EscapeValueName(PathReplacer.RevertPath(value.Name, honorFolderMapping: false)) + "\"";
            var valueData = FormatValueData(value);

            writer.WriteLine($"{valueName}={valueData}");
        }

        private static string GetFullKeyPath(VirtualKeyNode key)
        {
            var path = new StringBuilder();
            var current = key;

            while (current != null)
            {
                // The separator goes in only between names, and each name is prepended, so the
                // path comes out root-first: root A with child B gives A\B.
                if (path.Length > 0)
                {
                    path.Insert(0, "\\");
                }
                path.Insert(0, current.Name);
                current = current.Parent;
            }

            return PathReplacer.GetNativeRegPathFromVirtual(PathReplacer.RevertKeyPath(path.ToString()));
        }

        private static string EscapeValueName(string name)
        {
            return name.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string FormatValueData(VirtualValueNode value)
        {
            var regVal = value.RegValue;

            // The order of these checks sets priority, so the first non-null field decides the
            // value's type.
            if (regVal.StringValue != null)
            {
                return "\"" + EscapeStringValue(PathReplacer.RevertPath(regVal.StringValue, honorFolderMapping: false)) + "\"";
            }

            if (regVal.ExpandStringValue != null)
            {
                return "hex(2):" + EncodeExpandString(regVal.ExpandStringValue);
            }

            if (regVal.UInt32Value != null)
            {
                // X8 pads to eight uppercase hex digits, so 255 is written as dword:000000FF.
                return string.Format("dword:{0:X8}", regVal.UInt32Value.Value);
            }

            if (regVal.UInt64Value != null)
            {
                // BitConverter returns bytes in the machine's byte order, so on a little-endian
                // host 1 becomes hex(b):01,00,00,00,00,00,00,00.
                return "hex(b):" + string.Join(",", BitConverter.GetBytes(regVal.UInt64Value.Value)
                                                        .Select(b => b.ToString("X2")));
            }

            if (regVal.StringArrayValue != null)
            {
                return FormatMultiStringValue(regVal.StringArrayValue);
            }

            if (regVal.BlobValue != null)
            {
                return FormatBinaryValue(regVal.BlobValue);
            }

            // Empty or unknown → empty string
            return "\"\"";
        }

        private static string EscapeStringValue(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string EncodeExpandString(string value)
        {
            // The appended NUL adds a trailing 00,00, and the dashes from BitConverter.ToString
            // become commas, so "A" gives 41,00,00,00.
            var bytes = Encoding.Unicode.GetBytes(value + "\0");
            return BitConverter.ToString(bytes).Replace("-", ",");
        }

        private static string FormatMultiStringValue(string[] values)
        {
            var sb = new StringBuilder("hex(7):");
            bool first = true;
            // Each string gets its own NUL. The first flag tracks whether any byte has been
            // written, so the closing terminator needs no leading comma: an empty array gives
            // hex(7):00,00, and ["A"] gives hex(7):41,00,00,00,00,00.
            foreach (var val in values)
            {
                var bytes = Encoding.Unicode.GetBytes(val + "\0");
                foreach (var b in bytes)
                {
                    if (!first)
                        sb.Append(",");
                    first = false;
                    sb.Append(b.ToString("X2"));
                }
            }
            // Double null terminator
            sb.Append(first ? "00,00" : ",00,00");
            return sb.ToString();
        }

        private static string FormatBinaryValue(byte[] data)
        {
            var sb = new StringBuilder("hex:");
            bool first = true;
            // An empty array yields just "hex:".
            foreach (var b in data)
            {
                if (!first)
                    sb.Append(",");
                first = false;
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
