/*
 * Describes one harvest action of a layer: its type, path, path type, target layer name, optional
 * source path and optional condition. It also holds lists of virtual file, directory, registry key
 * and registry value nodes, plus harvest properties. Nodes read from XML are attached beneath
 * private root nodes built over the default layer's registry and filesystem. Save writes an Action
 * element and Load reads one back; the layer name defaults to "Default" and is left out of the XML
 * when it has that value. CreateCopy clones an action by running Save into memory and then Load on
 * a new instance bound to the same configuration.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Immutable class to describe a harvest action performed on the use of a layer
    /// </summary>
    [RenameSymbol(false, Inherit = true)]
    public class HarvestAction
    {
        #region Attribute / Tag Constants
        public const string NodeName = "Action";
        const string c_sTypeAttributeName = "type";
        const string c_sPathAttributeName = "path";
        const string c_sPathTypeAttributeName = "pathType";
        const string c_sLayerNameAttributeName = "layerName";
        const string c_sSourcePathAttributeName = "sourcePath";
        #endregion

        #region Data Members
        readonly Configuration _config;
        private string _sLayerName;
        private string _sSourcePath;
        private HarvestActionType _actionType;
        private string _sPath;
        private HarvestPathType _pathType;
        private LayerCondition _condition;
        /// <summary>
        /// Private parents for the registry and filesystem nodes read by Load. They use the default
        /// layer's stores with merge isolation.
        /// </summary>
        private readonly VirtualRootKeyNode _rootKey;
        private readonly VirtualRootDirNode _rootDir;
        private readonly List<VirtualNode> _listNodes = new List<VirtualNode>();
        private readonly List<HarvestProperty> _listProperties = new List<HarvestProperty>();
        #endregion

        #region Properties
        public Configuration Config
        {
            get { return _config; }
        }

        public string LayerName
        {
            get { return _sLayerName; }
        }

        public string SourcePath
        {
            get { return _sSourcePath; }
        }

        public HarvestActionType ActionType
        {
            get { return _actionType; }
        }

        public string Path
        {
            get { return _sPath; }
            set
            {
                // Compares ordinally and marks the config changed only when the value really
                // changes.
                if (!_sPath.Equals(value))
                {
                    _sPath = value;
                    _config.MarkChanged();
                }
            }
        }

        public HarvestPathType PathType
        {
            get { return _pathType; }
        }

        public LayerCondition Condition
        {
            get { return _condition; }
        }

        /// <summary>
        /// The lists are returned directly, so callers can edit them without marking the config
        /// changed.
        /// </summary>
        public List<VirtualNode> Nodes
        {
            get { return _listNodes; }
        }

        public List<HarvestProperty> Properties
        {
            get { return _listProperties; }
        }
        #endregion

        /// <summary>
        /// Needs config.Layers.DefaultLayer, because the root nodes are built from its Registry and
        /// Filesystem. Action type, path type and path keep their default values until the other
        /// constructor or Load sets them.
        /// </summary>
        public HarvestAction(Configuration config)
        {
            _config = config;
            _rootKey = new VirtualRootKeyNode(config.Layers.DefaultLayer.Registry, "root", VirtualNodeIsolation.Merge);
            _rootDir = new VirtualRootDirNode(config.Layers.DefaultLayer.Filesystem, "root", VirtualNodeIsolation.Merge, false);
            _sLayerName = "Default";
        }

        public HarvestAction(Configuration config, HarvestActionType actionType, HarvestPathType pathType, string sPath)
            : this(config)
        {
            _actionType = actionType;
            _pathType = pathType;
            _sPath = sPath;
        }

        public HarvestAction CreateCopy()
        {
            // This is very inefficient
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.Unicode))
                {
                    Save(xtw);
                    xtw.Flush();

                    // Rewinds so that the reader starts at the beginning of what was just written.
                    ms.Seek(0, SeekOrigin.Begin);
                    using (XmlTextReader xtr = new XmlTextReader(ms))
                    {
                        HarvestAction copy = new HarvestAction(_config);
                        // Moves onto the Action element so that Load can read its attributes. No
                        // XML declaration was written, so that element is the first node.
                        xtr.Read();
                        copy.Load(xtr);
                        return copy;
                    }
                }
            }
        }

        public void Load(XmlTextReader reader)
        {
            // The type and pathType attributes must be present and name enum members, otherwise
            // Enum.Parse throws.
            _actionType = (HarvestActionType)System.Enum.Parse(typeof(HarvestActionType), reader.GetAttribute(c_sTypeAttributeName));
            _sPath = reader.GetAttribute(c_sPathAttributeName);
            _pathType = (HarvestPathType)System.Enum.Parse(typeof(HarvestPathType), reader.GetAttribute(c_sPathTypeAttributeName));
            _sLayerName = reader.GetAttribute(c_sLayerNameAttributeName);
            // A missing or empty layerName maps back to "Default", mirroring Save, which leaves
            // that value out.
            if (string.IsNullOrEmpty(_sLayerName))
            {
                _sLayerName = "Default";
            }
            _sSourcePath = reader.GetAttribute(c_sSourcePathAttributeName);

            if (!reader.IsEmptyElement)
            {
                // Each recognised child element is handed to its reader, and the loop continues.
                // The first end tag reached outside those readers ends the loop.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "File":
                                _listNodes.Add(VirtualFileNode.Read(_rootDir, reader));
                                continue;
                            case "Directory":
                                _listNodes.Add(VirtualDirNode.Read(_rootDir, reader));
                                continue;
                            case "Value":
                                _listNodes.Add(VirtualValueNode.Read(_rootKey, reader));
                                continue;
                            case "Key":
                                _listNodes.Add(VirtualKeyNode.Read(_rootKey, reader));
                                continue;
                            case "Condition":
                                // The Condition wrapper element is passed to LayerCondition.Load,
                                // matching Save, which wraps the condition in a Condition element.
                                _condition = LayerCondition.Load(reader);
                                continue;
                            case HarvestProperty.NodeName:
                                var hp = new HarvestProperty();
                                hp.Load(reader);
                                _listProperties.Add(hp);
                                continue;
                            default:
                                continue;
                        }
                    }

                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);

            writer.WriteAttributeString(c_sTypeAttributeName, _actionType.ToString());
            writer.WriteAttributeString(c_sPathAttributeName, _sPath);
            writer.WriteAttributeString(c_sPathTypeAttributeName, _pathType.ToString());
            if (_sLayerName != "Default")
            {
                writer.WriteAttributeString(c_sLayerNameAttributeName, _sLayerName.ToString());
            }
            if (!string.IsNullOrEmpty(_sSourcePath))
            {
                writer.WriteAttributeString(c_sSourcePathAttributeName, _sSourcePath);
            }

            if (_condition != null)
            {
                writer.WriteStartElement("Condition");
                _condition.Save(writer);
                writer.WriteEndElement();
            }

            // Nodes and properties follow the attributes and the condition. All attributes must be
            // written before the first child element starts.
            foreach (VirtualNode node in _listNodes)
            {
                node.Save(writer);
            }
            foreach (var hp in _listProperties)
            {
                hp.Save(writer);
            }
            writer.WriteEndElement();
        }
    }
}
