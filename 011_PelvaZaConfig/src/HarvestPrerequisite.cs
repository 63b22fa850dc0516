using System;

namespace PelvaZa.Config
{
    /// <summary>
    /// A resource that a snapshot needs, found by a literal or regex path, with an optional
    /// description filter.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false, Inherit = true)]
    public class HarvestPrerequisite
    {
        public const string NodeName = "Prerequisite";

        private const string c_sPathAttributeName = "path";
        private const string c_sRegexPathAttributeName = "regexPath";
        private const string c_sPathTypeAttributeName = "pathType";
        private const string c_sDescriptionAttributeName = "desc";
        // This exists because the snapshot collection mechanism will give back all versions of a product, 2005,2007,2010.
        // Since we do not support restricting paths by the product version with this, this provides a restriction
        private const string c_sRegExContainsAttributeName = "regexContains";  

        #region Public Members

        /// <summary>
        /// Determines what type of path the resource represents
        /// (i.e. driverstore, filesystem or registry).
        /// </summary>
        public HarvestPathType PathType
        {
            get { return _pathType; }
            set { _pathType = value; }
        }

        /// <summary>
        /// The path to the resource this prerequisite description is pointing to.
        /// If we are talking about the filesystem this would be something like 
        /// "\Program Files". It can also be a regular expression.
        /// </summary>
        public string Path
        {
            get { return _sPath; }
            set { _sPath = value; }
        }

        /// <summary>
        /// True if the Path member is a regular expression.  False, otherwise.
        /// </summary>
        public bool RegexPath
        {
            get { return _fRegexPath; }
            set { _fRegexPath = value; }
        }

        /// <summary>
        /// The friendly description associated with the resource. This should be
        /// in language that is user friendly. This would represent how the user
        /// would try to discover the resource in the application. e.g. "SQL Server 2008"
        /// </summary>
        public string Description
        {
            get { return _sDescription; }
            set { _sDescription = value; }
        }

        /// <summary>
        /// Description has many times to few constraints.  Use regular expressions
        /// to constrain the results. e.g ".*SQL Server 2008.*|.*2008 SQL Server.*|^((?!Microsoft).)*$"
        /// will match SQL Server 2008 [RTM] and refuse both [RTM] [Backwards Compatibility] and all other
        /// Microsoft products.
        /// </summary>
        public string RegexContains
        {
            get
            {
                return _sRegExContains;
            }
            set
            {
                _sRegExContains = value;
            }
        }

        #endregion


        public void Load(System.Xml.XmlTextReader reader)
        {
            // pathType is required; Enum.Parse throws when it is absent.
            this._pathType = (HarvestPathType)Enum.Parse(typeof(HarvestPathType), reader.GetAttribute(c_sPathTypeAttributeName));
            this._sPath = reader.GetAttribute(c_sPathAttributeName);
            this._fRegexPath = false;

            string sRegexPath = reader.GetAttribute(c_sRegexPathAttributeName);
            // An absent attribute means false, matching Save, which writes it only when true.
            if (!string.IsNullOrEmpty(sRegexPath))
                this._fRegexPath = System.Xml.XmlConvert.ToBoolean(sRegexPath);

            this._sDescription = reader.GetAttribute(c_sDescriptionAttributeName);
            this._sRegExContains = reader.GetAttribute(c_sRegExContainsAttributeName);
        }

        public void Save(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            writer.WriteAttributeString(c_sPathTypeAttributeName, this._pathType.ToString());
            writer.WriteAttributeString(c_sPathAttributeName, this._sPath);
            if (this._fRegexPath)
                writer.WriteAttributeString(c_sRegexPathAttributeName, System.Xml.XmlConvert.ToString(this._fRegexPath));
            // A null description or regexContains makes WriteAttributeString write an empty value.
            // On reload this comes back as "" rather than null.
            writer.WriteAttributeString(c_sDescriptionAttributeName, this._sDescription);
            writer.WriteAttributeString(c_sRegExContainsAttributeName, this._sRegExContains);
            writer.WriteEndElement();
        }

        #region Private Data

        private HarvestPathType _pathType;
        private string _sPath;
        private bool _fRegexPath;
        private string _sDescription;
        private string _sRegExContains;

        #endregion
    }
}
