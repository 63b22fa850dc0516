/*
 * Records one file, directory, registry key or registry value that a process touched, built only
 * through factories that normalise the path. Equality combines the path, compared
 * case-insensitively, with the flags and the exact process and value names. Type is derived lazily
 * from the path and the container flag. WriteToFile streams items as a JSON array one object at a
 * time, and LoadFromFile reads that array back whole as a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using Braretro.Common.Utility;

namespace TelvoVex.Common.Capture
{
    /// <summary>
    /// Only the DataMember properties reach JSON; deserialising skips the constructor, so loaded
    /// paths are not normalised and _type starts as Unknown, which makes Type recompute.
    /// </summary>
    [DataContract]
    public class MonitorItem
    {
        public enum ItemType
        {
            Unknown,
            Directory,
            File,
            Key,
            Value
        }

        [DataMember(
            Name = "processName", 
            EmitDefaultValue = false)]
        public string ProcessName
        {
            get;
            private set;
        }

        [DataMember(
            Name="path", 
            EmitDefaultValue=false)]
        public string Path
        {
            get;
            private set;
        }

        /// <summary>
        /// The flags have no EmitDefaultValue setting, so false values are still written.
        /// </summary>
        [DataMember(
            Name = "isCreated")]
        public bool IsCreated
        {
            get;
            private set;
        }

        [DataMember(
            Name = "isContainer")]
        public bool IsContainer
        {
            get;
            private set;
        }

        [DataMember(
            Name = "valueName",
            EmitDefaultValue = false)]
        public string ValueName
        {
            get;
            private set;
        }

        public ItemType Type
        {
            get
            {
                // Computed on first read and cached. Example: a container at
                // HKEY_CURRENT_USER\Software gives Key; a non-container at C:\temp\a.txt gives
                // File.
                if (_type == ItemType.Unknown)
                {
                    if (Path.StartsWith("HKEY", System.StringComparison.OrdinalIgnoreCase))
                    {
                        _type = IsContainer ? ItemType.Key : ItemType.Value;
                    }
                    else
                    {
                        _type = IsContainer ? ItemType.Directory : ItemType.File;
                    }
                }

                return _type;
            }
        }

        private static readonly Regex _multipleSlashes = new Regex(@"\\{2,}", RegexOptions.Compiled);

        private ItemType _type;

        private MonitorItem(string processName, string path, bool created, bool container, string valueName)
        {
            // Runs of backslashes collapse to one and trailing ones are dropped, so C:\\dir\\\sub\
            // becomes C:\dir\sub, and C:\ becomes C:.
            Path = _multipleSlashes.Replace(path, @"\").TrimEnd('\\');
            IsCreated = created;
            IsContainer = container;
            ProcessName = processName;
            ValueName = valueName;
        }

        /// <summary>
        /// Directories are always marked created; files and values never are.
        /// </summary>
        public static MonitorItem CreateDirectoryItem(string processName, string path)
        {
            return new MonitorItem(processName, path, true, true, null);
        }

        public static MonitorItem CreateFileItem(string processName, string path)
        {
            return new MonitorItem(processName, path, false, false, null);
        }

        /// <summary>
        /// Keys are the only kind whose created flag comes from the caller.
        /// </summary>
        public static MonitorItem CreateRegistryKeyItem(string processName, string path, bool created)
        {
            return new MonitorItem(processName, path, created, true, null);
        }

        public static MonitorItem CreateRegistryValueItem(string processName, string path, string valueName)
        {
            return new MonitorItem(processName, path, false, false, valueName);
        }

        public override bool Equals(object obj)
        {
            MonitorItem item = obj as MonitorItem;
            if (item == null)
            {
                return false;
            }

            // Path ignores case, but == compares the process and value names case-sensitively.
            return Path.Equals(item.Path, StringComparison.CurrentCultureIgnoreCase) &&
                IsCreated == item.IsCreated &&
                IsContainer == item.IsContainer &&
                ProcessName == item.ProcessName &&
                ValueName == item.ValueName;
        }

        /// <summary>
        /// Path is hashed with the same culture comparer Equals uses, so items that are equal there
        /// get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            // ProcessName may be null, which the serializer can leave
            // when processName is absent.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Path) ^
                IsCreated.GetHashCode() ^
                IsContainer.GetHashCode() ^
                (ProcessName ?? "").GetHashCode() ^
                (ValueName ?? "").GetHashCode();
        }

        public override string ToString()
        {
            // Value items show the value name; others show Created or Not Created, as in
            // "Directory - app.exe - Created - C:\data".
            if (!string.IsNullOrEmpty(ValueName))
            {
                return string.Format("{0} - {1} - {2} - {3}",
                    Type.ToString(), ProcessName, Path, ValueName);
            }
            else
            {
                return string.Format("{0} - {1} - {2} - {3}",
                    Type.ToString(), ProcessName, 
                    IsCreated ? "Created" : "Not Created", Path);
            }
        }

        public static void WriteToFile(string file, IEnumerable<MonitorItem> items)
        {
            // File.OpenWrite below does not truncate an existing file, so this deletion comes
            // first.
            LongFile.DeleteFile(file, false);

            // The serializer handles one item at a time while brackets and commas are written by
            // hand, so items stream without being collected; no items yields "[\n]\n", an empty
            // array.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MonitorItem));
            using (FileStream writer = File.OpenWrite(file))
            {
                byte[] initialBytes = Encoding.ASCII.GetBytes("[\n");
                writer.Write(initialBytes, 0, initialBytes.Length);

                byte[] delim = Encoding.ASCII.GetBytes(",\n");

                bool first = true;
                foreach (MonitorItem item in items)
                {
                    if (!first)
                    {
                        writer.Write(delim, 0, delim.Length);
                    }
                    first = false;
                    serializer.WriteObject(writer, item);
                }

                byte[] finalBytes = Encoding.ASCII.GetBytes("]\n");
                writer.Write(finalBytes, 0, finalBytes.Length);
            }
        }

        public static IEnumerable<MonitorItem> LoadFromFile(string file)
        {
            using (FileStream reader = File.OpenRead(file))
            {
                // Reads the whole array as a List, the shape WriteToFile produces; the list is
                // complete before the stream closes.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<MonitorItem>));
                return (IEnumerable<MonitorItem>)serializer.ReadObject(reader);
            }
        }
    }
}
