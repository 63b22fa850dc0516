/*
 * Data contract holding the snapshot hash carried inside a status message's JSON.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Ksync.Status {
[DataContract]
public class SyncMessage {
    [DataMember(Name="snapshotHash")]
    public string SnapshotHash;
}
}
