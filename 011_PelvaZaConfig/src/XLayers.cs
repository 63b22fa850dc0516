/*
 * Keeps an XLayer search pattern and a list of required XLayer names for a configuration. Save
 * writes them as an attribute and as RequiredXLayer child elements through IConfigHandler, and
 * Load reads them back from the same form. The search pattern setter marks a change only when the
 * value differs, while clearing or adding names always marks one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace PelvaZa.Config
{
    public class XLayers : IConfigHandler
    {
        private Configuration _config;

        private string _sXLayerSearchPattern;
        private List<string> _aRequiredXLayers;

        private bool _fChanged;

        public void MarkChanged()
        {
        }

        public XLayers(Configuration config)
        {
            _config = config;

            _aRequiredXLayers = new List<string>();
        }

        public string XLayerSearchPattern
        {
            get
            {
                return _sXLayerSearchPattern;
            }
            set
            {
                // Only a different value marks a change.
                if (_sXLayerSearchPattern != value)
                {
                    _sXLayerSearchPattern = value;
                    _fChanged = true;
                }
            }
        }

        public ReadOnlyCollection<string> RequiredXLayers
        {
            // A read-only wrapper over the live list, so later additions show through it.
            get { return _aRequiredXLayers.AsReadOnly(); }
        }

        public void ClearRequiredXLayers()
        {
            // The flag is set even when the list was already empty.
            _fChanged = true;
            _aRequiredXLayers.Clear();
        }


        public void AddRequiredXLayer(string sXLayerName)
        {
            // The flag is set and the name appended even when the same name is already present.
            _fChanged = true;
            _aRequiredXLayers.Add(sXLayerName);
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return "XLayers"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        internal void Sort()
        {
            // Ordinal comparison with case ignored, so "beta" sorts before "Gamma".
            _aRequiredXLayers.Sort(StringComparer.OrdinalIgnoreCase);
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("xlayerSearchPattern", _sXLayerSearchPattern);

            foreach (string sRequiredXLayerName in _aRequiredXLayers)
            {
                writer.WriteStartElement("RequiredXLayer");
                writer.WriteAttributeString("name", sRequiredXLayerName);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            string sXLayerSearchPattern = reader.GetAttribute("xlayerSearchPattern");
            // A missing or empty attribute becomes an empty string.
            if (string.IsNullOrEmpty(sXLayerSearchPattern))
            {
                _sXLayerSearchPattern = string.Empty;
            }
            else
            {
                _sXLayerSearchPattern = sXLayerSearchPattern;
            }

            if (!reader.IsEmptyElement)
            {
                // The loop ends at the first end tag of any kind. This reaches the parent's end
                // tag because Save writes each RequiredXLayer as an empty element. Names are taken
                // from any element called RequiredXLayer at any depth.
                while (reader.Read())
                {
                    if (reader.Name == "RequiredXLayer")
                    {
                        string sRequiredXLayerName = reader.GetAttribute("name");

                        _aRequiredXLayers.Add(sRequiredXLayerName);
                    }

                    if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion
    }
}
