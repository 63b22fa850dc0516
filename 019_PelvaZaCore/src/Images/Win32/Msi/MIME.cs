/*
 * Holds a content type, an extension and a CLSID as three strings. Each setter stores the value
 * and then swaps null for an empty string, so a getter never returns null once the property is
 * set. The constructor assigns through these setters, so the same rule holds for new objects.
 */
using System;

namespace PelvaZa.Core.Images.Win32.Msi
{
    public class MIME
    {
        private string _sContentType;
        private string _sExtension_;
        private string _sCLSID;

        public string ContentType
        {
            get { return _sContentType; }
            set
            {
                // The value is stored before the null check, so null is overwritten right away.
                _sContentType = value;
                if (_sContentType == null)
                {
                    _sContentType = String.Empty;
                }
            }
        }

        public string Extension_
        {
            get { return _sExtension_; }
            set
            {
                _sExtension_ = value;
                if (_sExtension_ == null)
                {
                    _sExtension_ = String.Empty;
                }
            }
        }

        public string CLSID
        {
            get { return _sCLSID; }
            set
            {
                _sCLSID = value;
                if (_sCLSID == null)
                {
                    _sCLSID = String.Empty;
                }
            }
        }

        public MIME(string sContentType, string sExtension_, string sCLSID)
        {
            // Going through the properties rather than the fields applies the null-to-empty rule
            // to constructor arguments too.
            ContentType = sContentType;
            Extension_ = sExtension_;
            CLSID = sCLSID;
        }
    }
}
