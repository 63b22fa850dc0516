/*
 * Status kind chosen by an operation key, naming the operation and item plus nested progress
 * counts.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Ksync.Status {
[DataContract]
public class SyncStatusOperation : SyncStatus {
    [DataMember(Name="operation")]
    public string Operation;
    [DataMember(Name="item")]
    public string Item;
    [DataMember(Name="progress")]
    public SyncProgress Progress;
}
}
