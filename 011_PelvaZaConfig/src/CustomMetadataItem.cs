/*
 * A mutable property/value pair stored by CustomMetadataCollection; the parameterless constructor
 * starts both as empty strings, while the two-argument one stores its arguments as given, so an
 * item loaded from an element with a missing attribute holds null there.
 */
namespace PelvaZa.Config
{
    public class CustomMetadataItem
    {
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public string Property
        {
            get { return _sProperty; }
            set { _sProperty = value; }
        }


        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public string Value
        {
            get { return _sValue; }
            set { _sValue = value; }
        }

        #region Construction & Destruction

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

        #endregion

        #region Private members

        private string _sProperty;
        private string _sValue;

        #endregion        
    }
}
