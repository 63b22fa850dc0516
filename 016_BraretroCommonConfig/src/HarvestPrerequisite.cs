/*
 * Describes one prerequisite for harvesting a layer: a path of a given path type, a flag saying
 * whether that path is a regular expression, a description and a regexContains pattern. Load reads
 * these from the attributes of the element the reader is positioned on and does not move the
 * reader. Save writes them as one Prerequisite element. The properties are plain setters with no
 * change tracking.
 */
using System.Security.Principal;
using System.Xml;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Immutable class to describe a harvest prerequisite of a layer
    /// </summary>
    [RenameSymbol(false, Inherit = true)]
    public class HarvestPrerequisite
    {
        #region Attribute / Tag Constants
        public const string NodeName = "Prerequisite";
        const string c_sPathAttributeName = "path";
        const string c_sRegexPathAttributeName = "regexPath";
        const string c_sPathTypeAttributeName = "pathType";
        const string c_sDescriptionAttributeName = "desc";
        const string c_sRegExContainsAttributeName = "regexContains";
        #endregion

        HarvestPathType _pathType;
        string _sPath;
        bool _fRegexPath;
        string _sDescription;
        string _sRegExContains;

        public HarvestPathType PathType
        {
            get { return _pathType; }
            set { _pathType = value; }
        }
        public string Path
        {
            get { return _sPath; }
            set { _sPath = value; }
        }
        public bool RegexPath
        {
            get { return _fRegexPath; }
            set { _fRegexPath = value; }
        }
        public string Description
        {
            get { return _sDescription; }
            set { _sDescription = value; }
        }
        public string RegexContains
        {
            get { return _sRegExContains; }
            set { _sRegExContains = value; }
        }

        public void Load(XmlTextReader reader)
        {
            // The pathType attribute must be present and name a HarvestPathType member, otherwise
            // Enum.Parse throws.
            _pathType = (HarvestPathType)System.Enum.Parse(typeof(HarvestPathType), reader.GetAttribute(c_sPathTypeAttributeName));
            _sPath = reader.GetAttribute(c_sPathAttributeName);

            // The regexPath attribute is optional and defaults to false. Save writes it only when
            // it is true, so both forms load the same way. XmlConvert accepts "true", "false", "1"
            // and "0".
            _fRegexPath = false;
            var strPath = reader.GetAttribute(c_sRegexPathAttributeName);
            if (!string.IsNullOrEmpty(strPath))
            {
                _fRegexPath = System.Xml.XmlConvert.ToBoolean(strPath);
            }
            _sDescription = reader.GetAttribute(c_sDescriptionAttributeName);
            _sRegExContains = reader.GetAttribute(c_sRegExContainsAttributeName);
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            writer.WriteAttributeString(c_sPathTypeAttributeName, _pathType.ToString());
            writer.WriteAttributeString(c_sPathAttributeName, _sPath);
            if (_fRegexPath)
            {
                writer.WriteAttributeString(c_sRegexPathAttributeName, System.Xml.XmlConvert.ToString(_fRegexPath));
            }
            // The desc and regexContains attributes are always written, unlike regexPath.
            writer.WriteAttributeString(c_sDescriptionAttributeName, _sDescription);
            writer.WriteAttributeString(c_sRegExContainsAttributeName, _sRegExContains);
            writer.WriteEndElement();
        }
    }
}
