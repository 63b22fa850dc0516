/*
 * Sort key for metadata rows: holds one or two unsigned tokens, a row number and a flag, and
 * orders entries by the tokens only. Row is never compared, so it just travels with the entry
 * through a sort.
 */
using System;
using Braretro.Common.Utility;

namespace PelvaZa.Core.Metadata {
    public class MetadataSortEntry : IComparable{
        public uint Row { get { return _ulRow; }}
        public bool Special { get { return _fSpecial; }}

        public MetadataSortEntry(uint ulToken, uint ulRow) : this( ulToken, ulRow, false){}
        public MetadataSortEntry(uint ulToken, uint ulRow, bool fSpecial){
            _ulToken = ulToken;
            _ulRow = ulRow;
            _fSpecial = fSpecial;
        }

        public MetadataSortEntry(uint ulToken, uint ulToken2, uint ulRow) : this( ulToken, ulToken2, ulRow, false) {}
        public MetadataSortEntry(uint ulToken, uint ulToken2, uint ulRow, bool fSpecial){
            _ulToken = ulToken;
            _ulToken2 = ulToken2;       // note that _ulToken2 is initialized before the ctor body to uint.MaxValue
            _ulRow = ulRow;
            _fSpecial = fSpecial;
        }

        /// <summary>
        /// The branch is picked by this entry's second token alone. If it is MaxValue, as after the
        /// two-token constructors, only the first tokens are compared. Otherwise, equal first
        /// tokens put a special entry before a plain one before the second tokens are checked; for
        /// example, plain (3, 2) against special (3, 7) returns 1.
        /// </summary>
        public int CompareTo( object obj){
            MetadataSortEntry entry = (MetadataSortEntry)obj;

            // the order of checks are important here

            if( _ulToken2 != UInt32.MaxValue){
                if( _ulToken < entry._ulToken)
                    return -1;
                if( _ulToken > entry._ulToken)
                    return 1;

                if( (entry._fSpecial ^ _fSpecial)){
                    if( _fSpecial == false)
                        return 1;
                    else
                        return -1;
                }

                if( _ulToken2 < entry._ulToken2)
                    return -1;
                if( _ulToken2 == entry._ulToken2)
                    return 0;
                return 1;
            }else{
                if( _ulToken < entry._ulToken)
                    return -1;
                if( _ulToken == entry._ulToken)
                    return 0;
                return 1;
            }
        }

        protected uint _ulToken;
        protected uint _ulToken2 = UInt32.MaxValue;
        protected uint _ulRow;
        protected bool _fSpecial;

    }
}
