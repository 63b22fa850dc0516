/*
 * Holds one mutable property/value string pair for custom metadata. The parameterless constructor
 * starts both as empty strings, while the two-argument constructor stores whatever it is given,
 * including the nulls that CustomMetadataCollection.Load passes for missing attributes.
 */
using System;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Contains a Custom Metadata Property and Custom Metadata Value for a
    /// Virtual Layer
    /// </summary>
    public class CustomMetadataItem
    {
        private String _sProperty;
        private String _sValue;

        [RenameSymbol(false)]
        public String Property
        {
            get
            {
                return _sProperty;
            }
            set
            {
                _sProperty = value;
            }
        }

        [RenameSymbol(false)]
        public String Value
        {
            get
            {
                return _sValue;
            }
            set
            {
                _sValue = value;
            }
        }

        public CustomMetadataItem()
        {
            _sProperty = "";
            _sValue = "";
        }

        public CustomMetadataItem(string sProperty, string sValue)
        {
            _sProperty = sProperty;
            _sValue = sValue;
        }
    }
}
