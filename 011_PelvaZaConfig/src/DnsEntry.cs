using Xenocode.Client.Attributes;

namespace PelvaZa.Config
{
    /// <summary>
    /// Container for a Dns Entry.
    /// </summary>
    public class DnsEntry
    {
        #region Data Members
        private string _sName;
        private string _sRedirect;
        #endregion Data Members

        #region Construction
        /// <summary>
        /// Construct a default Dns Entry
        /// </summary>
        public DnsEntry()
        {
            // The default constructor uses empty strings, while the two-argument constructor
            // stores whatever it is given, including null.
            _sName = "";
            _sRedirect = "";
        }

        /// <summary>
        /// Construct a Dns entry with default values
        /// </summary>
        /// <param name="sName">Name of DNS entry</param>
        /// <param name="sRedirect">Redirection for DNS entry</param>
        public DnsEntry(string sName, string sRedirect)
        {
            _sName = sName;
            _sRedirect = sRedirect;
        }
        #endregion Construction

        #region Properties
        /// <summary>
        /// Gets the name which is used to determine if this entry can redirect the a DNS entry.
        /// </summary>
        [RenameSymbol(false)]
        public string Name
        {
            get { return _sName; }
            set
            {
                if (_sName != value)
                {
                    _sName = value;
                    // Entries not yet added to a DnsEntries have no parent, so their edits mark
                    // nothing.
                    if (Parent != null)
                        Parent.MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets the target where the entry name will be redirected if an exact match is succesful.
        /// </summary>
        [RenameSymbol(false)]
        public string Redirect
        {
            get { return _sRedirect; }
            set
            {
                if (_sRedirect != value)
                {
                    _sRedirect = value;
                    if (Parent != null)
                        Parent.MarkChanged();
                }
            }
        }

        /// <summary>
        /// Set by DnsEntries.Add; Remove does not clear it, so a removed entry still marks its old
        /// collection.
        /// </summary>
        internal DnsEntries Parent { get; set; }
        #endregion
    }
}
