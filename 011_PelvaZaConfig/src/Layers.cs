/*
 * Keeps a configuration's layers in two lists. Ordinary layers are what enumeration, indexing,
 * counting and the path-listing methods see; system layers are found or created by name on demand
 * and are joined with ordinary ones only by GetAllLayers. Load rebuilds from XML: it clears cab
 * nodes and ordinary layers, sends each Layer element to one list by its system attribute, and
 * merges it into any same-named layer there. Save writes cab nodes, then ordinary layers, and then
 * system layers only on request. The Changed flag is set only by MarkChanged and cleared only by
 * ResetChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PelvaZa.Config.Extensions;
using System.Xml;

namespace PelvaZa.Config
{
    public partial class Layers : IConfigHandler, IEnumerable<Layer>, IDisposable
    {

        /// <summary>
        /// Each member needs an entry in _systemLayersTypes, or GetSystemLayer throws for it.
        /// </summary>
        public enum SystemLayer
        {
            Braretro = 0,
            FIPSCompliance = 1,
        }

        /// <summary>
        /// Fixed layer name per system layer; GetSystemLayer(string) searches this table by value,
        /// so a name not listed here yields null.
        /// </summary>
        readonly IDictionary<SystemLayer, string> _systemLayersTypes = new Dictionary<SystemLayer, string>()
        {
            { SystemLayer.Braretro, "__BRARETRO__" },
            { SystemLayer.FIPSCompliance, "__BRARETRO_ForceFIPSCompliance__" },
        };

        /// <summary>
        /// Not enumerated, counted, indexed or emptied by Clear or Load, so loading merges into the
        /// system layers already held; ClearSystemLayers is the only way to empty it.
        /// </summary>
        List<Layer> _systemLayers = new List<Layer>();

        internal IEnumerable<Layer> GetSystemLayers()
        {
            return _systemLayers;
        }
        /// <summary>
        /// Repeated calls with one name return the same instance; unlike GetSystemLayer, any name
        /// is accepted, not just those in the table.
        /// </summary>
        internal Layer GetOrCreateImageSystemLayer(string name)
        {
            var layer = _systemLayers.FirstOrDefault(value => value.Name == name);
            if (layer == null)
            {
                layer = new Layer(_config);
                layer.Name = name;
                _systemLayers.Add(layer);
            }

            return layer;
        }

        internal void ClearSystemLayers()
        {
            _systemLayers.Clear();
        }

        /// <summary>
        /// System layers come first; the concatenation is lazy, so it shows list changes made
        /// before it is enumerated.
        /// </summary>
        internal IEnumerable<Layer> GetAllLayers()
        {
            return _systemLayers.Concat(_aLayers);
        }

        /// <summary>
        /// Exact, case-sensitive match returning the first hit or null, so a later layer with a
        /// duplicate name is unreachable here.
        /// </summary>
        public Layer this[string sName] => _aLayers.Where(l => l.Name == sName).FirstOrDefault();

        public Layer this[int index] => _aLayers[index];

        /// <summary>
        /// Null after Clear or Remove takes Default away; the constructor and Load both recreate
        /// it.
        /// </summary>
        public Layer DefaultLayer => this["Default"];

        private string _activeLayerName = "Default";

        /// <summary>The layer that edits and merged sandbox changes go to: the Default layer unless another was made active.</summary>
        public Layer ActiveLayer => this[_activeLayerName] ?? DefaultLayer;

        /// <summary>Makes the layer of that name the active one (read by name each time).</summary>
        public void SetActiveLayer(string sName)
        {
            // Not validated: if no layer has this name, ActiveLayer falls back to DefaultLayer
            // until one does.
            _activeLayerName = sName;
        }

        /// <summary>
        /// Throws for a value outside the table, such as a cast integer; otherwise it creates the
        /// layer on first request.
        /// </summary>
        public Layer GetSystemLayer(SystemLayer layer)
        {
            string layerName;
            if (!_systemLayersTypes.TryGetValue(layer, out layerName))
                throw new InvalidOperationException("Unknown system layer");

            var systemLayer = _systemLayers.Where(l => l.Name == layerName).FirstOrDefault();
            if (systemLayer == null)
            {
                systemLayer = new Layer(_config);
                systemLayer.Name = layerName;
                _systemLayers.Add(systemLayer);
            }

            return systemLayer;
        }

        public Layer GetSystemLayer(string name)
        {
            // Reverse lookup: "__BRARETRO__" maps to Braretro and then to its existing or new
            // layer, while an unlisted name returns null without creating anything.
            var layerTypes = _systemLayersTypes.Where(kvp => kvp.Value == name).Select(kvp => kvp.Key);
            if (!layerTypes.Any())
                return null;

            return GetSystemLayer(layerTypes.First());
        }

        // IEnumerable impl
        public IEnumerator<Layer> GetEnumerator() { return _aLayers.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return this.GetEnumerator(); }

        public int Count => _aLayers.Count;

        public void Clear()
        {
            _aLayers.Clear();
        }

        public bool Contains(String sLayerName)
        {
            return this[sLayerName] != null;
        }
        public void Add(Layer layer)
        {
            _aLayers.Add(layer);
        }
        public void Insert(int index, Layer layer)
        {
            _aLayers.Insert(index, layer);
        }
        /// <summary>
        /// Removes only the first layer with the same name and then appends, so the replacement
        /// ends up last, not in the old slot. The break is required because removing during foreach
        /// would throw on the next iteration.
        /// </summary>
        public void AddOrReplace(Layer layer)
        {
            foreach (Layer l in _aLayers)
                if (l.Name == layer.Name)
                {
                    _aLayers.Remove(l);
                    break;
                }
            Add(layer);
        }
        public void Remove(Layer layer)
        {
            _aLayers.Remove(layer);
        }

        /// <summary>
        /// Add, Remove, Clear and Load never set this flag; callers must mark changes themselves.
        /// </summary>
        public void MarkChanged()
        {
            _fChanged = true;
        }
    }

    public partial class Layers : IConfigHandler
    {
        /// <summary>
        /// _config must be set and _aLayers created before CreateIf, because the new Layer takes
        /// _config and Contains reads _aLayers.
        /// </summary>
        public Layers(Configuration config)
        {
            _config = config; // needed to set layer's configMember var
            _aLayers = new List<Layer>();
            CreateIf("Default");
            _alCabNodes = new List<CabNode>();
        }
        /// <summary>
        /// An existing layer is returned untouched, and insertAtBeginningIf is then ignored; a new
        /// one goes to index 0 or to the end.
        /// </summary>
        public Layer CreateIf(string layerName, bool insertAtBeginningIf = false)
        {
            if (!Contains(layerName))
            {
                Layer layer = new Layer(_config);
                layer.Name = layerName;

                if (insertAtBeginningIf)
                    Insert(0, layer);
                else
                    Add(layer);
            }

            return this[layerName];
        }

        List<CabNode> _alCabNodes;
        public List<CabNode> CabNodes => _alCabNodes;
        
        /// <summary>
        /// Covers ordinary layers only, with no deduplication, so a path present in two layers
        /// appears twice; sorting uses the default string comparer.
        /// </summary>
        public string[] GetAllFilePaths()
        {
            var list = new List<string>();
            foreach (var layer in this)
            {
                list.AddRange(layer.Filesystem.Files().Select(f => f.GetFullPath()));
            }

            // return sorted paths.
            list.Sort();
            return list.ToArray();
        }
        
        public string[] GetAllDirPaths()
        {
            var list = new List<string>();
            foreach (var layer in this)
            {
                list.AddRange(layer.Filesystem.Dirs().Select(d => d.GetFullPath()));
            }

            list.Sort();
            return list.ToArray();
        }

        /// <summary>
        /// Same scheme as GetAllFilePaths, over registry keys.
        /// </summary>
        public string[] GetAllRegistryKeys()
        {
            var list = new List<string>();
            foreach (var layer in this)
            {
                list.AddRange(layer.Registry.Keys().Select(k => k.GetFullPath()));
            }

            list.Sort();
            return list.ToArray();
        }

        public string[] GetAllRegistryValues()
        {
            var list = new List<string>();
            foreach (var layer in this)
            {
                list.AddRange(layer.Registry.Values().Select(v => v.GetFullPath()));
            }

            list.Sort();
            return list.ToArray();
        }

        /// <summary>
        /// Disposes system layers, then ordinary ones, but leaves both lists filled.
        /// </summary>
        public void Dispose()
        {
            foreach (var layer in GetAllLayers())
            {
                layer.Dispose();
            }
        }
    }

    public partial class Layers : IConfigHandler
    {
        List<Layer> _aLayers;
        Configuration _config;

        /// <summary>
        /// Sorts each layer's contents; the order of the layers themselves is unchanged.
        /// </summary>
        internal void Sort()
        {
            foreach (var layer in _aLayers)
                layer.Sort();
        }

        // IConfigHandler impl
        public string Name => "Layers";

        bool _fChanged;
        public bool Changed => _fChanged;

        /// <summary>
        /// Default persistence leaves system layers out.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            Save(writer, includeSystemLayers: false);
        }

        /// <summary>
        /// Writes no enclosing element; the caller opens and closes it. System layers carry
        /// system="true", which Load uses to route them back into the system list.
        /// </summary>
        public void Save(XmlTextWriter writer, bool includeSystemLayers)
        {
            foreach (CabNode n in CabNodes)
                n.WriteNode(writer);

            foreach (Layer layer in this._aLayers)
            {
                writer.WriteStartElement("Layer");
                writer.WriteAttributeString("name", layer.Name);
                layer.Save(writer);
                writer.WriteEndElement();
            }

            if (includeSystemLayers)
            {
                foreach (var layer in _systemLayers)
                {
                    writer.WriteStartElement("Layer");
                    writer.WriteAttributeString("name", layer.Name);
                    writer.WriteAttributeString("system", XmlConvert.ToString(true));
                    layer.Save(writer);
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Reads child elements until the first end element met at this level, which it treats as
        /// the close of Layers. After the loop, a missing Default layer is created at index 0, so a
        /// Default layer exists after every Load.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            _alCabNodes.Clear();
            _aLayers.Clear();
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Cab")
                        {
                            _alCabNodes.Add(CabNode.ReadNode(reader));
                        }
                        else if (reader.Name == "Layer")
                        {
                            string layerName = reader.GetAttribute("name");
                            // A missing attribute counts as false; XmlConvert accepts true, false,
                            // 1 or 0 and throws FormatException for other text.
                            bool isSystemLayer = XmlConvert.ToBoolean(reader.GetAttribute("system") ?? "false");

                            var layers = isSystemLayer ? _systemLayers : _aLayers;

                            // Layer elements with a repeated name load into one layer instance
                            // instead of adding a duplicate.
                            Layer layer = layers.Where(l => l.Name == layerName).FirstOrDefault();
                            if (layer == null)
                            {
                                layer = new Layer(this._config);
                                layer.Name = layerName;
                                layers.Add(layer);
                            }
                            layer.Load(reader);
                        }
                        else
                        {
                            // Unrecognised elements are skipped through the extension so reading
                            // continues with the next sibling.
                            reader.SkipUnknownElement("Layers");
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }

            // create the default layer, inserted at position 0, if the default layer is missing
            CreateIf("Default", true);
        }

        /// <summary>
        /// Clears only the flag; the layer data is not touched.
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }
    }
}
