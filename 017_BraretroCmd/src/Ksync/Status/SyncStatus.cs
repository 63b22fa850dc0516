/*
 * Empty base contract that the factory returns and that each status kind extends.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Ksync.Status {
[DataContract]
public class SyncStatus {
}
}
