/*
 * Converts an XML event-trace export into one text line per event and skips noise. WriteToTextFile
 * loads the whole document and passes each "event" element to Event.Create. It writes the string
 * form of every event that comes back non-null. Create returns null for excluded operations or
 * paths.
 */
using System;
using System.IO;
using System.Xml;

using System.Collections.Generic;

using System.Text.RegularExpressions;

namespace TelvoVex.Common.Debugger.Procmon
{
    public static class ProcmonNormalizer
    {
        /// <summary>
        /// Holds one event's fields as read from its child elements. The properties are set only
        /// inside Create.
        /// </summary>
        private class Event
        {
            public string ProcessName { get; private set; }
            public string Operation { get; private set; }
            public string Path { get; private set; }
            public string Details { get; private set; }
            public string Result { get; private set; }
            public string Time { get; private set; } // string is fine for this purpose
            public string Pid { get; private set; }

            private Event() { }

            /// <summary>
            /// The comparison ignores case, so "CloseFile" is dropped as well.
            /// </summary>
            private static readonly HashSet<string> _excludedOperations = new HashSet<string>(new string[]
            {
                "closefile",
                "regclosekey",
                "querybasicinformationfile",
            }, StringComparer.OrdinalIgnoreCase);

            private static readonly List<Regex> _excludedPaths = new List<Regex>(new Regex[]{
                new Regex("xclog_0x[0-9a-f]+\\.txt$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // self
                    new Regex("\\.__deleted__$", RegexOptions.Compiled | RegexOptions.IgnoreCase)
            });

            /// <summary>
            /// Child names are lowercased before matching, so "Process_Name" still fills
            /// ProcessName. Unknown children are ignored, and absent ones leave their property
            /// null. The method returns null at the first excluded operation or path, whatever the
            /// order of the children.
            /// </summary>
            public static Event Create(XmlNode e)
            {
                Event procmonEvent = new Event();
                
                foreach (XmlNode child in e.ChildNodes)
                {
                    string name = child.Name.ToLowerInvariant();
                    switch (name)
                    {
                        case "operation":
                            if (_excludedOperations.Contains(child.InnerText))
                            {
                                return null;
                            }
                            procmonEvent.Operation = child.InnerText;
                            break;
                        case "path":
                            // A single match among the path regexes drops the whole event.
                            foreach (var r in _excludedPaths)
                            {
                                if (r.IsMatch(child.InnerText))
                                {
                                    return null;
                                }
                            }
                            procmonEvent.Path = child.InnerText;
                            break;
                        case "detail":
                            procmonEvent.Details = child.InnerText;
                            break;
                        case "time_of_day":
                            procmonEvent.Time = child.InnerText;
                            break;
                        case "pid":
                            procmonEvent.Pid = child.InnerText;
                            break;
                        case "process_name":
                            procmonEvent.ProcessName = child.InnerText;
                            break;
                        case "result":
                            procmonEvent.Result = child.InnerText;
                            break;
                        default:
                            // we don't care about the others
                            break;
                    }
                }
                return procmonEvent;
            }

            public override string ToString()
            {
                // Null properties format as empty text: an event with only an operation gives
                // 'process: , op: RegOpenKey, res: , path: "", '.
                return string.Format("process: {0}, op: {1}, res: {2}, path: \"{3}\", {4}", ProcessName, Operation, Result, Path, Details);
            }
        }

        public static void WriteToTextFile(string tracePath, string outputTextPath)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the trace file are not
            // fetched.
            doc.XmlResolver = null;
            doc.Load(tracePath);

            // Passing false overwrites an existing output file instead of appending to it.
            using (StreamWriter writer = new StreamWriter(outputTextPath, false))
            {
                // Finds "event" elements at any depth, matching the tag name with case.
                foreach (var rawEvent in doc.GetElementsByTagName("event"))
                {
                    var procmonEvent = Event.Create((XmlNode)rawEvent);
                    if (procmonEvent != null)
                    {
                        writer.WriteLine(procmonEvent);
                    }
                }
            }
        }
    }
}
