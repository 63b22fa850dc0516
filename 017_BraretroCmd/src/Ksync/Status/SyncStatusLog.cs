/*
 * Status kind chosen when the JSON has a log key; holds that text.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Ksync.Status {
[DataContract]
public class SyncStatusLog : SyncStatus {
    [DataMember(Name="log")]
    public string Log;
}
}
