/*
 * Parses a text registry export and writes its keys and values into the virtual registry of a
 * Layer. Import reads logical lines through the nested reader, which skips blank lines and joins
 * backslash continuations and quoted strings that span lines. A line starting with '[' selects the
 * current key, and a line starting with '"' or '@' adds a value under it. The selected key is held
 * in _currentKey, so each value lands under the most recent key header, and values that come
 * before any header or under HKEY_CURRENT_CONFIG are dropped. Names, key segments and string data
 * pass through PathReplacer before they are stored, and the path offsets it returns are kept on
 * the value node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TelvoVex.Common.Logging;
using PelvaZa.Config;

namespace TelvoVex.Common
{
    public class RegImporter
    {
        /// <summary>
        /// Layer whose Registry supplies the hive roots that key headers resolve to.
        /// </summary>
        Layer _layer;
        /// <summary>
        /// Key that value lines are written to; set by _ReadKey, and null before the first header
        /// or after a HKEY_CURRENT_CONFIG header.
        /// </summary>
        VirtualKeyNode _currentKey;

        public RegImporter(Layer layer)
        {
            _layer = layer;
        }

        /// <summary>
        /// The first logical line must be one of the two accepted headers. Every later line must
        /// start with '[', '"' or '@', or a RegFormatException reports the reader's line count.
        /// </summary>
        public void Import(string sRegPath)
        {
            using (RegReader rr = new RegReader(sRegPath))
            {
                string sLine = rr.ReadLine();
                if (sLine != "Windows Registry Editor Version 5.00" && sLine != "REGEDIT4")
                    throw new RegFormatException("Invalid Header");
                
                while (true)
                {
                    sLine = rr.ReadLine();
                    // The reader returns null, not an empty string, once only blank lines remain,
                    // so this is the end-of-file test.
                    if (string.IsNullOrEmpty(sLine))
                        break;
                    
                    // A line starting with ';' matches none of these branches and ends up in the
                    // exception.
                    if (sLine[0] == '[')
                        _ReadKey(sLine);
                    else if (sLine[0] == '"' || sLine[0] == '@')
                        _ReadValue(sLine);
                    else
                        throw new RegFormatException("Unexpected line (" + rr.LineNumber + "): " + sLine);
                }
            }
        }

        /// <summary>
        /// Parses one value line: a quoted name, or '@' for the default value, then '=', then data
        /// whose prefix chooses the type. The name and '=' are checked before the current-key test,
        /// so malformed lines still throw under a skipped hive.
        /// </summary>
        private void _ReadValue(string sLine)
        {
            int iUnformattedLength;
            // iUnformattedLength is the index of the closing quote in the raw line, or 1 for '@';
            // escapes make it differ from the length of the decoded name.
            string sName = PathReplacer.ReplacePath(_ReadQuotedString(sLine, out iUnformattedLength));

            // Requires at least the closing quote plus one more character after it.
            if (sLine.Length < iUnformattedLength + 2)
                throw new RegFormatException("Value definition too short: " + sLine);

            // Searching from the closing-quote index skips any '=' inside the quoted name: for
            // "a=b"=dword:1 the closing quote is at 4, so the '=' found is the one at 5.
            int iEqual = sLine.IndexOf('=', iUnformattedLength);
            if (iEqual < 0)
                throw new RegFormatException("Value definition missing '=':" + sLine);

            if (_currentKey == null)
                return;

            // A repeated name reuses the existing node, so the last definition wins.
            // Nothing is trimmed, so no space is allowed after '='.
            string sValue = sLine.Substring(iEqual + 1);
            // Only stored types create a node. For skipped types the node stays null unless the
            // name already exists, which is why each log call checks it before using GetFullPath.
            VirtualValueNode valueNode = _currentKey.Items.Get(sName) as VirtualValueNode;
            if (valueNode == null && _IsStoredType(sValue))
                valueNode = _currentKey.GetValue(sName, true, null);
            // A quoted value is REG_SZ text; its escapes are undone and anything after the closing
            // quote is ignored.
            if (sValue.StartsWith("\""))
            {
                int iValueUnformattedLength;
                int[] Offsets;
                string val = PathReplacer.ReplacePath(_ReadQuotedString(sValue, out iValueUnformattedLength), out Offsets);
                valueNode.StringValue = val;
                valueNode.PathInformationTuples = Offsets;
            }
            else if (sValue.StartsWith("hex:"))
            {
                // Raw binary: the comma-separated hex pairs become the blob as they are.
                string value = sValue.Substring(4);
                valueNode.BlobValue = _ConvertToBytes(value);
            }
            else if (sValue.StartsWith("hex(0):"))
            {
                // hex(0) is stored as an empty blob, whatever bytes follow.
                valueNode.BlobValue = new byte[] { };
            }
            else if (sValue.StartsWith("dword:"))
            {
                string value = sValue.Substring(6);
                // The data is a bare hex number, so dword:0000001f gives 31; more than eight
                // significant digits overflow and Parse throws.
                valueNode.UInt32Value = UInt32.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
            else if (sValue.StartsWith("hex(4):"))
            {
                string value = sValue.Substring(7);
                byte[] bytes = _ConvertToBytes(value);
                // The bytes are little-endian, with each byte weighted by 256 to the power of its
                // index, so 01,02,00,00 gives 1 + 2*256 = 513.
                uint sum = 0;
                for (int i = 0; i < bytes.Length; i++)
                    sum += (uint)(bytes[i] * Math.Pow(256, i));

                valueNode.UInt32Value = sum;
            }
            else if (sValue.StartsWith("hex(a):"))
            {
                // The registry provider will not accept this as a key type, so there is no
                // sense in letting it read it in from the file.
                LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                                         "Skipping the REG_RESOURCE_REQUIREMENTS_LIST value on import: {0}",
                                         valueNode != null ? valueNode.GetFullPath() : sName);
            }
            else if (sValue.StartsWith("hex(b):"))
            {
                string value = sValue.Substring(7);
                byte[] bytes = _ConvertToBytes(value);
                // Same little-endian sum for a 64-bit value: 00,00,00,00,01,00,00,00 gives
                // 4294967296.
                ulong sum = 0;
                for (int i = 0; i < bytes.Length; i++)
                    sum += (ulong)(bytes[i] * Math.Pow(256, i));

                valueNode.UInt64Value = sum;
            }
            else if (sValue.StartsWith("hex(7):"))
            {
                string value = sValue.Substring(7);
                // The bytes are UTF-16 strings separated by two-byte nulls; an odd count is padded
                // first so the splitter reads whole characters. Each string's offsets are kept at
                // the same index as the string.
                List<string> values = SplitMultiStrings(EnsureStringIsEvenBytes(_ConvertToBytes(value)));
                List<int[]> offsetsList = new List<int[]>();
                List<string> strippedValues = new List<string>();
                foreach(string val in values)
                {
                    int[] Offsets;
                    strippedValues.Add(PathReplacer.ReplacePath(val, out Offsets));
                    offsetsList.Add(Offsets);
                }
                valueNode.StringArrayValue = strippedValues.ToArray();
                valueNode.PathInformationTuplesArray = offsetsList.ToArray();
            }
            else if (sValue.StartsWith("hex(1):") || sValue.StartsWith("hex(2):"))
            {
                string value = sValue.Substring(7);
                // UTF-16 text ending in a null character, which is removed after decoding:
                // 41,00,00,00 decodes to "A" plus a null and is stored as "A".
                byte[] bytes = EnsureStringIsEvenBytes(_ConvertToBytes(value));
                string decodedValue = Encoding.Unicode.GetString(bytes);
                if (decodedValue.Length > 0 && decodedValue[decodedValue.Length - 1] == 0)
                    decodedValue = decodedValue.Substring(0, decodedValue.Length - 1);

                int[] Offsets;
                string fixedValue = PathReplacer.ReplacePath(decodedValue, out Offsets);

                // hex(1) is stored as a plain string and hex(2) as an expandable string.
                if(sValue.StartsWith("hex(1):"))
                    valueNode.StringValue = fixedValue;
                else
                    valueNode.ExpandStringValue = fixedValue;

                valueNode.PathInformationTuples = Offsets;
            }
            else if (sValue.StartsWith("hex(8):"))
            {
                // Like hex(a), resource lists and resource descriptors are only logged.
                LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                                         "Skipping the REG_RESOURCE_LIST value on import: {0}",
                                         valueNode != null ? valueNode.GetFullPath() : sName);
            }
            else if (sValue.StartsWith("hex(9):"))
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                                         "Skipping the REG_FULL_RESOURCE_DESCRIPTOR value on import: {0}",
                                         valueNode != null ? valueNode.GetFullPath() : sName);
            }
            else if (sValue[0] == '-')
            {
                // A '-' value asks for deletion; it is logged and not applied.
                LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                                         "Skipping the DELETE value on import: {0}",
                                         valueNode != null ? valueNode.GetFullPath() : sName);
            }
            else if (sValue.StartsWith("hex"))
            {
                // Any other hex(n) type is logged, using the text before the first ':' as its type
                // label.
                LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                                         "Skipping the unknown type {0} on import: {1}",
                                         sValue.Substring(0, sValue.IndexOf(":")),
                                         valueNode != null ? valueNode.GetFullPath() : sName);
            }
            else
            {
                // Data that starts with none of a quote, "hex" or '-' is rejected.
                throw new RegFormatException("Unknown value format: " + sLine);
            }
        }

        /// <summary>
        /// These prefixes must match the branches of _ReadValue that write to valueNode, since only
        /// these create a node. "hex:" does not match "hex(8):" and similar, because the fourth
        /// character differs.
        /// </summary>
        private static bool _IsStoredType(string sValue)
        {
            foreach (string sPrefix in new string[] { "\"", "hex:", "hex(0):", "dword:", "hex(4):", "hex(b):", "hex(7):", "hex(1):", "hex(2):" })
                if (sValue.StartsWith(sPrefix))
                    return true;
            return false;
        }

        /// <summary>Splits a series of null-delimited UTF-16 bytes into a list of strings.</summary>
        public static List<string> SplitMultiStrings(byte[] bytes)
        {
            // bytes must have an even length, which callers ensure with EnsureStringIsEvenBytes,
            // because bytes[i + 1] is read. The walk cuts at each 0x0000 code unit and drops empty
            // pieces, and a last piece without a terminator is still added. For
            // 41,00,00,00,42,00,00,00,00,00 the result is ["A","B"].
            int bytesLength = bytes.Length;
            List<string> str = new List<string>();
            int prev = 0;

            for (var i = 0; i < bytesLength; i += 2)
            {
                if (bytes[i] == 0 && bytes[i + 1] == 0)
                {
                    if (i - prev > 0)
                    {
                        string insert = Encoding.Unicode.GetString(bytes, prev, i - prev);
                        str.Add(insert);
                    }

                    prev = i + 2;
                }
            }
            
            if (prev < bytesLength)
            {
                int count = bytesLength - prev;
                string insert = Encoding.Unicode.GetString(bytes, prev, count);
                str.Add(insert);
            }

            return str;
        }
        
        /// <summary>
        /// Pads an odd-length array with one zero byte so it decodes as whole UTF-16 units; an
        /// even-length array is returned as the same instance.
        /// </summary>
        public static byte[] EnsureStringIsEvenBytes(byte[] bytes)
        {
            if (bytes.Length % 2 != 0)
            {
                byte[] padded = new byte[bytes.Length + 1];
                bytes.CopyTo(padded, 0);
                padded[padded.Length - 1] = 0;
                bytes = padded;
            }
            return bytes;
        }

        /// <summary>
        /// Empty entries, such as one left by a trailing comma, are skipped, and the HexNumber
        /// style lets the leading spaces of continued lines through, so " 0a,ff," gives {10, 255}.
        /// A token that is not hex or is above ff makes byte.Parse throw.
        /// </summary>
        private byte[] _ConvertToBytes(string sBytes)
        {
            string[] sNewBytes = sBytes.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);

            byte[] bValue = new byte[sNewBytes.Length];
            for (int i = 0; i < bValue.Length; i++)
                bValue[i] = byte.Parse(sNewBytes[i], System.Globalization.NumberStyles.HexNumber);

            return bValue;
        }

        /// <summary>
        /// Returns the raw text between the opening quote and the first quote not preceded by a
        /// backslash, with no unescaping.
        /// </summary>
        private string _ReadName(string sLine)
        {
            int iIndex = sLine.IndexOf('"', 1);
            while (iIndex > 0 && sLine[iIndex - 1] == '\\' && iIndex < sLine.Length - 1)
                iIndex = sLine.IndexOf('"', iIndex + 1);

            if (iIndex < 0 || sLine[iIndex - 1] == '\\')
                throw new RegFormatException("Missing end quote on value name: " + sLine);

            return sLine.Substring(1, iIndex - 1);
        }

        /// <summary>
        /// This is so complicated because it needs to convert escaped strings
        /// back into normal strings.
        /// </summary>
        /// <param name="sLine"></param>
        /// <param name="iUnformattedLength"></param>
        /// <returns></returns>
        private string _ReadQuotedString(string sLine, out int iUnformattedLength)
        {
            // Null or empty input returns as it is, with length 0. '@' names the default value and
            // yields an empty name with length 1.
            if (string.IsNullOrEmpty(sLine))
            {
                iUnformattedLength = 0;
                return sLine;
            }
            else if (sLine[0] == '@')
            {
                iUnformattedLength = 1;
                return string.Empty;
            }
            else if (sLine[0] != '"')
            {
                throw new RegFormatException("Missing starting quote: " + sLine);
            }

            // Only the escapes \\ and \" are accepted. The loop stops at the first unescaped quote
            // and reports its index, so the raw text "a\"b" decodes to a"b with iUnformattedLength
            // 5.
            iUnformattedLength = 0;
            StringBuilder sOutput = new StringBuilder();
            for (int i = 1; i < sLine.Length; i++)
            {
                if (sLine[i] == '\\')
                {
                    i++;
                    if (sLine.Length <= i)
                        throw new RegFormatException("Missing escapte character: " + sLine);

                    if (sLine[i] == '\\')
                        sOutput.Append("\\");
                    else if (sLine[i] == '"')
                        sOutput.Append("\"");
                    else
                        throw new RegFormatException("Unknown escape character: " + sLine);
                }
                else if (sLine[i] == '"')
                {
                    iUnformattedLength = i;
                    return sOutput.ToString();
                }
                else
                {
                    sOutput.Append(sLine[i]);
                }
            }

            // Running out of characters before a closing quote is an error.
            throw new RegFormatException("End of line unexpected: " + sLine);
        }

        /// <summary>
        /// Resolves a header such as [HKEY_LOCAL_MACHINE\Software\X]. The part before the first
        /// backslash selects a root of the layer's registry, and each later segment, after
        /// PathReplacer.ReplaceKeyPath, is created if it is missing. A deletion header such as
        /// [-HKEY_...] fails the hive match and throws.
        /// </summary>
        private void _ReadKey(string sLine)
        {
            if (sLine[sLine.Length - 1] != ']')
                throw new RegFormatException("Invalid Key Format: " + sLine);

            string sFullPath = sLine.Substring(1, sLine.Length - 2);
            int iPath = sFullPath.IndexOf('\\');
            string sHive = sFullPath.Substring(0, iPath < 0 ? sFullPath.Length : iPath);

            switch(sHive)
            {
                case "HKEY_CLASSES_ROOT": _currentKey = _layer.Registry.Classes; break;
                case "HKEY_CURRENT_USER": _currentKey = _layer.Registry.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": _currentKey = _layer.Registry.LocalMachine; break;
                case "HKEY_USERS": _currentKey = _layer.Registry.Users; break;
                // Keys under this hive are not imported; the null current key makes the following
                // value lines return early.
                case "HKEY_CURRENT_CONFIG": _currentKey = null; return;
                default: throw new RegFormatException(string.Format("Registry key '{0}' has invalid hive '{1}'", sFullPath, sHive));
            }

            // A bare hive header leaves the hive root as the current key.
            if (iPath < 0)
                return;

            string[] sPath = sFullPath.Substring(iPath + 1).Split('\\');
            for (int i = 0; i < sPath.Length; i++)
            {
                string sNewKey = PathReplacer.ReplaceKeyPath(sPath[i]);
                _currentKey = _currentKey.GetKey(sNewKey, true, null);
            }
        }

        /// <summary>
        /// Produces logical lines from physical ones and counts the physical lines read, for use in
        /// error messages.
        /// </summary>
        private class RegReader : StreamReader
        {
            private int _iLineNumber = 0;
            public int LineNumber { get { return _iLineNumber; } }

            public RegReader(string sPath)
                : base(sPath)
            {
            }

            /// <summary>
            /// Skips blank lines, then joins any line that ends in a backslash to the next one
            /// without the backslash. While a quote is still open it keeps appending lines with a
            /// line break between them, so quoted values can span lines.
            /// </summary>
            public override string ReadLine()
            {
                StringBuilder sb = new StringBuilder();
                string sLine;
                do
                {
                    sLine = base.ReadLine();
                    _iLineNumber++;
                }
                while (string.IsNullOrEmpty(sLine) && !EndOfStream);
                // Only blank lines remained before the end of the stream.
                if (string.IsNullOrEmpty(sLine))
                    return null;

                while (true)
                {
                    sb.Append(sLine);
                    while (sb[sb.Length - 1] == '\\')
                    {
                        sb.Remove(sb.Length - 1, 1);
                        sb.Append(base.ReadLine());
                        _iLineNumber++;
                    }

                    if (!_IsMidQuote(sb.ToString()))
                        break;

                    sb.AppendLine("");
                    sLine = base.ReadLine();
                    _iLineNumber++;
                    if (sLine == null)
                        break;
                }

                return sb.ToString();
            }

            /// <summary>
            /// Flips on each quote and, inside quotes, skips the character after a backslash so
            /// that an escaped quote does not close the string; true means the text ends inside a
            /// string.
            /// </summary>
            private bool _IsMidQuote(string sLine)
            {
                bool fOpenQuote = false;
                for (int i = 0; i < sLine.Length; i++)
                {
                    if (sLine[i] == '"')
                        fOpenQuote = !fOpenQuote;
                    else if (fOpenQuote && sLine[i] == '\\')
                        i++;
                }
                return fOpenQuote;
            }
        }
    }
}
