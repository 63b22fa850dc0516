/*
 * JSON shapes of status updates. The empty base lets SyncStatusFactory return any of the three
 * kinds, told apart by which key the text contains.
 */
using System.Runtime.Serialization;

namespace Braretro.Sync.Status
{
	[DataContract]
	public class SyncStatus
	{
	}

	[DataContract]
	public class SyncStatusLog : SyncStatus
	{
		[DataMember(Name = "log")]
		public string Log;
	}

	[DataContract]
	public class SyncStatusOperation : SyncStatus
	{
		[DataMember(Name = "operation")]
		public string Operation;
		[DataMember(Name = "item")]
		public string Item;
		/// <summary>
		/// Current and Total are byte counts, which StreamProgressTracker fills in.
		/// </summary>
		[DataMember(Name = "progress")]
		public SyncProgress Progress;
	}

	[DataContract]
	public class SyncProgress
	{
		[DataMember(Name = "current")]
		public long Current;
		[DataMember(Name = "total")]
		public long Total;
	}

	[DataContract]
	public class SyncStatusMessage : SyncStatus
	{
		[DataMember(Name = "message")]
		public SyncMessage Message;
	}

	[DataContract]
	public class SyncMessage
	{
		[DataMember(Name = "snapshotHash")]
		public string SnapshotHash;
	}
}
