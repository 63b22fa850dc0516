using System;
using System.IO;

namespace PelvaZa
{
    public class SvmRef
        : IDisposable
    {
        // Public interface
        
        public SvmRef(string sPath)
        {
            // The path is kept as given; its lowercased form is hashed, so Id does not depend on case.
            _sPath = sPath;
            // Only the low 32 bits of the 64-bit hash are kept, so two different paths may share
            // an Id.
            _uHash = (uint)GoodHash.Hash(sPath.ToLowerInvariant(), 0);
        }      
        public string Path {
            get { return _sPath; }
        }
        public uint Id
        {
            get { return _uHash; }
        }

        // We'll keep this empty. We are accessing no data stream by default

        public virtual void Dispose()
        {
            _fDisposed = true;
        }

        public bool IsDisposed
        {
            get { return _fDisposed; }
        }

        // Internals

        internal VirtualAppSession OwningSession
        {
            set { _session = value; }
        }

        // Members

        protected VirtualAppSession                 _session;
        protected string                            _sPath;
        protected uint                              _uHash;
        private bool                                _fDisposed = false;
    }
}
