/*
 * Holds one runtime package selection for its parent Packages object and stores it as a single
 * Runtime XML element. Changing Runtime marks the parent changed. Save writes the element only
 * when a package with a version is set. Load reads child elements until the closing tag.
 */
using System.Xml;

namespace PelvaZa.Config
{
	public class DirectX
	{
        public DirectX( Packages parent )
        {
            _parent = parent;
        }

        private Packages _parent;

        private PackageDescription _dx;
        public PackageDescription Runtime { 
            get { return _dx; }
            set
            {
                // This is a reference comparison, so assigning the same instance again leaves the
                // parent unmarked.
                if (_dx != value)
                    _parent.MarkChanged();
                _dx = value;
            }
        }

        public void Save(XmlTextWriter writer)
        {
            if (_dx != null && _dx.Version != null)
            {
                writer.WriteStartElement("Runtime");
                writer.WriteAttributeString("name", _dx.Name);
                writer.WriteAttributeString("platform", _dx.Platform.ToString());
                writer.WriteAttributeString("version", _dx.Version);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                // Runtime is written with attributes only, so its element is empty and the first
                // end tag met here is the enclosing one.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Runtime")
                        {
                            string sName = reader.GetAttribute("name");
                            // Enum.Parse throws if the platform attribute is missing or names no
                            // PackagePlatform member.
                            PackagePlatform platform = (PackagePlatform)
                                System.Enum.Parse(typeof(PackagePlatform), reader.GetAttribute("platform"));
                            string sVersion = reader.GetAttribute("version");
                            // If several Runtime elements appear, the last one read wins. The
                            // field is set directly, so loading does not mark the parent changed.
                            _dx = PackageDescription.GetPackageDescription(sName, platform, sVersion);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
        }
	}
}
