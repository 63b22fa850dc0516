/*
 * Holds the settings for one sync run as a mutable object. The constructor sets the flags to false
 * and the strings to empty. The three string-list properties turn a null assignment into an empty
 * sequence, so readers can enumerate them without null checks. AddionalArguments copies its input
 * into an array when set. Headers has no setter, so callers fill the dictionary it already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Common.Shared;

namespace Braretro.Cmd.Ksync
{
    public class SyncArguments
    {
        /// <summary>
        /// Starts as an empty sequence, so Excludes can be enumerated before it is ever assigned;
        /// the two fields below start the same way.
        /// </summary>
        private IEnumerable<string> _excluded = Enumerable.Empty<string>();
        private IEnumerable<string> _indexed = Enumerable.Empty<string>();
        private IEnumerable<string> _indexedExclude = Enumerable.Empty<string>();
        private IEnumerable<string> _addionalArgs = Enumerable.Empty<string>();
        private IDictionary<string, string> _headers = new Dictionary<string, string>();

        /// <summary>
        /// DeleteEncryptedFilesOnExit and UseLocalSyncMeta are not set here and keep the bool
        /// default of false. Cred and SharedSyncLock stay null.
        /// </summary>
        public SyncArguments()
        {
            Delete = false;
            EncryptionKey = "";
            UseSnapshotBehavior = false;
            DbRoot = "";
        }

        public bool Delete { get; set; }
        public bool DeleteEncryptedFilesOnExit { get; set; }
        public string EncryptionKey { get; set; }
        public bool UseLocalSyncMeta { get; set; }
        public bool UseSnapshotBehavior { get; set; }
        public string DbRoot { get; set; }

        public IEnumerable<string> Excludes
        {
            get {
                return _excluded;
            }
            set {
                // Null becomes an empty sequence. Any other value is stored by reference, so later
                // changes a caller makes to a mutable list show through this property.
                if (value == null) { value = Enumerable.Empty<string>(); }
                _excluded = value;
            }
        }

        public IEnumerable<string> Index
        {
            get {
                return _indexed;
            }
            set {
                if (value == null) { value = Enumerable.Empty<string>(); }
                _indexed = value;
            }
        }

        public IEnumerable<string> IndexExcluded
        {
            get {
                return _indexedExclude;
            }
            set {
                if (value == null) { value = Enumerable.Empty<string>(); }
                _indexedExclude = value;
            }
        }

        public Credential Cred { get; set; }
        public string SharedSyncLock { get; set; }

        public IEnumerable<string> AddionalArguments
        {
            get { return _addionalArgs; }
            // ToArray copies the input and runs a lazy query once, so later changes to the
            // caller's collection do not alter the stored arguments.
            set { _addionalArgs = value.ToArray(); }
        }

        public IDictionary<string, string> Headers
        {
            // There is no setter. Callers add headers to this existing dictionary, which starts
            // empty.
            get { return _headers; }
        }
    }
}
