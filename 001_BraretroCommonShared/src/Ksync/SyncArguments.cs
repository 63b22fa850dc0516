using System.Collections.Generic;
using System.Linq;

namespace Braretro.Common.Shared.Ksync
{
    /// <summary>
    /// Initialization parameters for the sync process.
    /// </summary>
    public class SyncArguments
    {
        #region data
        /// <summary>
        /// Each list starts empty rather than null so callers can enumerate it without checking.
        /// </summary>
        IEnumerable<string> _excluded = Enumerable.Empty<string>();
        IEnumerable<string> _indexed = Enumerable.Empty<string>();
        IEnumerable<string> _indexedExclude = Enumerable.Empty<string>();
        IEnumerable<string> _addionalArgs = Enumerable.Empty<string>();
        IDictionary<string, string> _headers = new Dictionary<string, string>();
        #endregion
        public SyncArguments()
        {
            // The encryption key and database root default to empty strings, never null.
            Delete = false;
            EncryptionKey = "";
            UseSnapshotBehavior = false;
            DbRoot = "";
        }

        #region properties
        /// <summary>
        /// If true, files which no longer exist on the remote system will be deleted locally.
        /// If false, files which no longer exist on the remote system will be ignored.
        /// </summary>
        public bool Delete
        {
            get;
            set;
        }
        public bool DeleteEncryptedFilesOnExit
        {
            get;
            set;
        }

        /// <summary>
        /// Key used to decrypt received files.
        /// </summary>
        public string EncryptionKey
        {
            get;
            set;
        }

        /// <summary>
        /// True to use local db, read-write, for file state
        /// False to use sync now
        /// </summary>
        public bool UseLocalSyncMeta { get; set; }

        /// <summary>
        /// True is the SYNC_TO, SYNC_FROM.... are one over many whereby multiple jobs are running at once stomping over each others
        /// Notes this is an indication of
        /// 03 19:29:51 ksync [03 0000000000002B94 001698e7cd86e575] Source file list for folder B7AC931123A54C99BD25DF1C591A5CD6 was truncated.
        ///  Sync may be delayed because this folder and all of its descendents will be listed again.
        ///  (This may also happen if ksync failed to scan the folder's contents to update its file system cache.)
        /// </summary>
        public bool UseSnapshotBehavior { get; set; }

        /// <summary>
        /// If not empty, this will be the database root point.  otherwise its computed.
        /// </summary>
        public string DbRoot { get; set; }
        /// <summary>
        /// List of relative paths to exclude from the sync.
        /// </summary>
        public IEnumerable<string> Excludes
        {
            get { return _excluded; }
            set
            {
                // Assigning null resets the list to empty, so the getter never returns null.
                if (value == null)
                {
                    _excluded = Enumerable.Empty<string>();
                    return;
                }
                _excluded = value;
            }
        }

        /// <summary>
        /// List of relative paths to be indexed. If specified, the sync will only include files included in this list.
        /// </summary>
        public IEnumerable<string> Index
        {
            get { return _indexed; }
            set
            {
                // Assigning null resets the list to empty, so the getter never returns null.
                if (value == null)
                {
                    _indexed = Enumerable.Empty<string>();
                    return;
                }
                _indexed = value;
            }
        }

        /// <summary>
        /// List of relative paths to be indexed. If specified, the sync will only include files included in this list.
        /// </summary>
        public IEnumerable<string> IndexExcluded
        {
            get { return _indexedExclude; }
            set
            {
                // Assigning null resets the list to empty, so the getter never returns null.
                if (value == null)
                {
                    _indexedExclude = Enumerable.Empty<string>();
                    return;
                }
                _indexedExclude = value;
            }
        }

        /// <summary>
        /// Credentials used to connect to Braretro.Sync.  The username must not be empty.
        /// </summary>
        public Credential Cred
        {
            get;
            set;
        }

        /// <summary>
        /// Synchronization ID which will be used to synchronize different processes for cleaning up the encrypted files directory.
        /// This can be used, for example, to ensure that the CLI will continue syncing until the FileSyncProvider tells it to stop.
        /// </summary>
        public string SharedSyncLock
        {
            get;
            set;
        }

        /// <summary>
        /// Additionanl arguments to be sent to Braretro.Sync.
        /// This is primarily used for debugging and troubleshooting and should not be used in a released application.
        /// </summary>
        public IEnumerable<string> AddionalArguments
        {
            get { return _addionalArgs; }
            // Takes a snapshot with ToArray, so later changes to the caller's collection do not
            // show up; a null value throws here instead of being turned into an empty list.
            set { _addionalArgs = value.ToArray(); }
        }

        /// <summary>
        /// Optional HTTP headers which will be passed to the sync service.
        /// Semantics for reserved and system headers follow HttpContentHeaders and HttpRequestHeaders.
        /// </summary>
        public IDictionary<string, string> Headers
        {
            // There is no setter; callers change headers by editing this dictionary, which starts
            // out empty.
            get { return _headers; }
        }
        #endregion
    }
}
