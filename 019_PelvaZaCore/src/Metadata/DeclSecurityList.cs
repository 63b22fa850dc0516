/*
 * Keeps one owner's DeclSecurity entries in insertion order, duplicates included. Enumeration
 * yields them in that order, which is the order in which DeclSecurity.WriteDeclSecurity emits
 * their rows.
 */
using System.Collections;
using PelvaZa.Core.Util;
using Braretro.Common.Utility;

namespace PelvaZa.Core.Metadata
{
    public class DeclSecurityList : IEnumerable
    {
        protected ArrayList _adeclsec;

        public DeclSecurityList() 
        {
            _adeclsec = new ArrayList();
        }

        public int Count
        {
            get {
                return _adeclsec.Count;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _adeclsec.GetEnumerator();
        }

        public void AddDeclSecurity(DeclSecurity declsec)
        {
            _adeclsec.Add(declsec);
        }

        public void Clear()
        {
            _adeclsec.Clear();
        }
    }

}
