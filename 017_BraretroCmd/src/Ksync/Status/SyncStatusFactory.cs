/*
 * Turns one line of JSON text into a typed status object. The first of the keys log, operation or
 * message found at the top level picks the subclass, and the data contract serializer then reads
 * the whole text into it. Text that is empty, not JSON, or carries none of those keys yields null.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Braretro.Cmd.Ksync.Status {
public class SyncStatusFactory {
        public static SyncStatus FromString(string s) {
            try {
                if (string.IsNullOrEmpty(s) || !s.StartsWith("{") && !s.StartsWith("[")) {
                    return null;
                }
                
                JObject jo = JObject.Parse(s);
                Type type = null;
                
            // Key order sets priority, so an object with both a log and a message key becomes a
            // log status.
            if (jo["log"] != null)
                    type = typeof(SyncStatusLog);
                else if (jo["operation"] != null)
                    type = typeof(SyncStatusOperation);
                else if (jo["message"] != null)
                    type = typeof(SyncStatusMessage);
            
                if (type == null)
                    return null;

                var obj = new DataContractJsonSerializer(type);
                var item = (SyncStatus)obj.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(s)));
                return item;
            } catch (Exception) {}
            return null;
        }
    }
}
