/*
 * Status kind chosen by a message key, wrapping the nested snapshot-hash object.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Ksync.Status {
[DataContract]
public class SyncStatusMessage : SyncStatus {
    [DataMember(Name="message")]
    public SyncMessage Message;
}
}
