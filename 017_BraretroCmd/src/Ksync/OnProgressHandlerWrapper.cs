/*
 * Adapts a typed status handler to a string progress callback: each message is parsed by
 * SyncStatusFactory and forwarded, and true is always returned.
 */
using System;
using Braretro.Sync.Status;

namespace Braretro.Cmd.Ksync
{
	public class OnProgressHandlerWrapper
	{
        private readonly Action<SyncStatus> _onProgress;
	    public OnProgressHandlerWrapper(Action<SyncStatus> onProgress)
	    {
	        _onProgress = onProgress;
	    }

        public bool OnProgress(string message)
        {
            if (_onProgress != null)
            {
                _onProgress(SyncStatusFactory.FromString(message));
            }
            return true;
        }
	}
}
