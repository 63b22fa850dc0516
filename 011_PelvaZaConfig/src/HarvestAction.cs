/*
 * Represents one harvest action, read from and written to an Action element: its type, path, path
 * type, layer name, optional source path and condition, plus the virtual file, directory, registry
 * and property children listed under it. Child nodes are parsed relative to two private root nodes
 * built over the default layer's registry and filesystem. CreateCopy clones an action by saving it
 * to memory and loading the bytes into a fresh instance, so Save and Load must stay symmetric.
 */
using System;
using System.Collections.Generic;

namespace PelvaZa.Config
{
    [Xenocode.Client.Attributes.RenameSymbol(false, Inherit = true)]
    public class HarvestAction
    {
        /// <summary>
        /// HarvestSettings dispatches on this element name when loading.
        /// </summary>
        public const string NodeName = "Action";

        #region Public Members

        private const string c_sTypeAttributeName = "type";
        private const string c_sPathAttributeName = "path";
        private const string c_sPathTypeAttributeName = "pathType";
        private const string c_sLayerNameAttributeName = "layerName";
        private const string c_sSourcePathAttributeName = "sourcePath";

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

        /// <summary>
        /// Set marks the configuration changed only when the new path differs under ordinal
        /// comparison.
        /// </summary>
        public string Path
        {
            get
            {
                return _sPath;
            }
            set
            {
                if (!string.Equals(_sPath, value))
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

        public List<VirtualNode> Nodes
        {
            get { return _listNodes; }
        }

        public List<HarvestProperty> Properties
        {
            get { return _listProperties; }
        }

        #endregion

        #region Construction & Destruction

        /// <summary>
        /// The configuration must already have a default layer, whose registry and filesystem back
        /// the two root nodes that loaded child nodes hang from. The layer name starts as
        /// "Default", the value Save leaves unwritten.
        /// </summary>
        public HarvestAction(Configuration config)
        {
            _config = config;
            _rootKey = new VirtualRootKeyNode(config.Layers.DefaultLayer.Registry, "root", VirtualNodeIsolation.Merge);
            _rootDir = new VirtualRootDirNode(config.Layers.DefaultLayer.Filesystem, "root", VirtualNodeIsolation.Merge, false);
            _sLayerName = "Default";
        }

        /// <summary>
        /// Sets the fields directly, so creating an action this way does not mark the configuration
        /// changed.
        /// </summary>
        public HarvestAction(Configuration config, HarvestActionType actionType, HarvestPathType pathType, string sPath)
            : this(config)
        {
            _actionType = actionType;
            _pathType = pathType;
            _sPath = sPath;
        }

        #endregion

        public HarvestAction CreateCopy()
        {
            // for now, we'll handle this by serializing it via a copy method in memory.
            // I could support a virtual interface called something like CreateCopy, 
            // but because we also want to do references as well as the copy, I'm not 
            // sure that is worth it.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                using (System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.Unicode))
                {
                    this.Save(writer);
                    // Flushing pushes the buffered XML into the stream before it is rewound and
                    // read.
                    writer.Flush();

                    stream.Seek(0, System.IO.SeekOrigin.Begin);

                    using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(stream))
                    {
                        // The copy shares this action's configuration but gets its own root nodes
                        // and node list.
                        HarvestAction harvestCopy = new HarvestAction(_config);
                        // The single Read lands on the Action element itself, since Save writes no
                        // XML declaration, and Load expects the reader positioned there.
                        reader.Read(); // go to the layer element
                        harvestCopy.Load(reader);
                        return harvestCopy;
                    }
                }
            }
        }

        /// <summary>
        /// Expects the reader on an Action element. Enum.Parse throws when type or pathType is
        /// missing or not a member name; an absent or empty layerName falls back to "Default".
        /// Nodes and properties are appended, not replaced, so Load is meant for a fresh instance.
        /// </summary>
        public void Load(System.Xml.XmlTextReader reader)
        {
            _actionType = (HarvestActionType)Enum.Parse(typeof(HarvestActionType), reader.GetAttribute(c_sTypeAttributeName));
            _sPath = reader.GetAttribute(c_sPathAttributeName);
            _pathType = (HarvestPathType)Enum.Parse(typeof(HarvestPathType), reader.GetAttribute(c_sPathTypeAttributeName));

            _sLayerName = reader.GetAttribute(c_sLayerNameAttributeName);
            if (string.IsNullOrEmpty(_sLayerName))
                _sLayerName = "Default";

            _sSourcePath = reader.GetAttribute(c_sSourcePathAttributeName);

            if (reader.IsEmptyElement)
                return;

            // Element nodes are matched by name at any depth, and the first end tag this loop sees
            // ends it, so a child whose end tag is left unread by its own reader would end loading
            // there.
            while (reader.Read())
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "File":
                            _listNodes.Add(VirtualFileNode.Read(_rootDir, reader));
                            break;

                        case "Directory":
                            _listNodes.Add(VirtualDirNode.Read(_rootDir, reader));
                            break;

                        case "Value":
                            _listNodes.Add(VirtualValueNode.Read(_rootKey, reader));
                            break;

                        case "Key":
                            _listNodes.Add(VirtualKeyNode.Read(_rootKey, reader));
                            break;

                        case "Condition":
                            _condition = LayerCondition.Load(reader);
                            break;

                        case "Property":
                        {
                            var property = new HarvestProperty();
                            property.Load(reader);
                            _listProperties.Add(property);
                            break;
                        }
                    }
                }
                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                {
                    // get out of our element
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the whole Action element. layerName is omitted for "Default" and sourcePath when
        /// empty, matching Load's fallbacks; the condition is wrapped in its own Condition element,
        /// then nodes and properties follow.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            writer.WriteAttributeString(c_sTypeAttributeName, _actionType.ToString());
            writer.WriteAttributeString(c_sPathAttributeName, _sPath);
            writer.WriteAttributeString(c_sPathTypeAttributeName, _pathType.ToString());

            if (_sLayerName != "Default")
                writer.WriteAttributeString(c_sLayerNameAttributeName, _sLayerName.ToString());

            if (!String.IsNullOrEmpty(_sSourcePath))
                writer.WriteAttributeString(c_sSourcePathAttributeName, _sSourcePath);

            if (_condition != null)
            {
                writer.WriteStartElement("Condition");
                _condition.Save(writer);
                writer.WriteEndElement();
            }

            foreach (VirtualNode node in _listNodes)
            {
                node.Save(writer);
            }

            foreach (var property in _listProperties)
            {
                property.Save(writer);
            }

            writer.WriteEndElement();
        }

        #region Private Data

        private readonly Configuration _config;
        private string _sLayerName;
        private string _sSourcePath;
        private HarvestActionType _actionType;
        private string _sPath;
        private HarvestPathType _pathType;
        private LayerCondition _condition;
        private readonly List<VirtualNode> _listNodes = new List<VirtualNode>();
        private readonly List<HarvestProperty> _listProperties = new List<HarvestProperty>();
        /// <summary>
        /// Parents for nodes read by Load; Save does not write them.
        /// </summary>
        private readonly VirtualRootKeyNode _rootKey;
        private readonly VirtualRootDirNode _rootDir;

        #endregion
    }
}
