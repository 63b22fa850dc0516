/*
 * Sits between KSync status callbacks and a caller's own handler: each status is forwarded first,
 * then any snapshot hash in a status message is remembered. The hash may repeat across messages
 * but must not change once set, and SnapshotHash reads it after the sync, warning and returning an
 * empty string if none arrived.
 */
using System;
using Braretro.Common.Logging;
using Braretro.Sync.Status;

namespace Braretro.Cmd.Ksync
{
    public class KSyncOutCatcher
    {
        private string _snapshotHash;
        private Action<SyncStatus> _wrappedCallback;

        public KSyncOutCatcher(Action<SyncStatus> wrappedCallback)
        {
            _wrappedCallback = wrappedCallback;
        }
        public void Progress(SyncStatus status)
        {
            if (_wrappedCallback != null)
            {
                // Forwarding comes before the hash check, so the handler still sees a status whose
                // hash then triggers the exception.
                _wrappedCallback(status);
            }
            if (status is SyncStatusMessage)
            {
                var msg = status as SyncStatusMessage;
                if (msg.Message != null)
                {
                    var hash = msg.Message.SnapshotHash;
                    // A null hash keeps the stored one; a differing non-null hash throws, for
                    // example stored "a" followed by "b".
                    if (hash != null && _snapshotHash != null && _snapshotHash != hash)
                    {
                        throw new InvalidOperationException("We already have the hash " + _snapshotHash +
                                                            " Setting a new hash is unexpected. Tried to set: " + hash);
                    }
                    _snapshotHash = hash ?? _snapshotHash;
                }
            }
        }

        public string SnapshotHash
        {
            get
            {
                if (_snapshotHash == null)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warning,
                        "Expected a snapshot hash. But no hash was set. KSync should have returned a hash." +
                        "Either KSync crashed or there is a issue in the commnunication with KSync");
                    return "";
                }
                return _snapshotHash;
            }
        }
    }
}
