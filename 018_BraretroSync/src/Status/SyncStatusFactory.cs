/*
 * Parses one line of JSON text into a status object, returning null rather than throwing for
 * anything it cannot handle.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Braretro.Sync.Status
{
    public class SyncStatusFactory
    {
        public static SyncStatus FromString(string s)
        {
            try
            {
                // Text that does not start with { or [ is not treated as JSON and returns null.
                if (string.IsNullOrEmpty(s) || !s.StartsWith("{") && !s.StartsWith("["))
                {
                    return null;
                }

                Type type = null;

                // detect type
                if (s.Contains("\"log\""))
                {
                    type = typeof (SyncStatusLog);
                }
                else if (s.Contains("\"operation\""))
                {
                    type = typeof (SyncStatusOperation);
                }
                else if (s.Contains("\"message\""))
                {
                    type = typeof (SyncStatusMessage);
                }

                if (type == null)
                {
                    return null;
                }

                DataContractJsonSerializer ser = new DataContractJsonSerializer(type);
                return (SyncStatus)ser.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(s)));
            }
            catch (Exception)
            {
                // Malformed JSON or a type mismatch also ends as null.
                return null;
            }
        }
    }
}
