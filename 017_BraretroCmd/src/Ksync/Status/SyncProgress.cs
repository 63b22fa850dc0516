/*
 * Data contract mapping the JSON current and total counts of a sync progress report to longs.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Ksync.Status {
[DataContract]
public class SyncProgress {
    [DataMember(Name="current")]
    public long Current;
    [DataMember(Name="total")]
    public long Total;
}
}
