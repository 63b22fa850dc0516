using System;
using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
    /// <summary>
    ///  Provide Clipboard XMl attributes and handles status changed.
    /// </summary>
    public class Clipboard : IConfigHandler
    {
        /// <summary>
        /// The XML element name; Name returns it.
        /// </summary>
        public const string XmlName = "Clipboard";

        private const string c_DirectionModeAttribute = "mode";
        private const string c_MaxSizeInboundAttribute = "maxSizeInbound";
        private const string c_MaxSizeOutboundAttribute = "maxSizeOutbound";

        private ClipboardDirectionMode _directionMode;
        private UInt32 _maxSizeInbound;
        private UInt32 _maxSizeOutbound;

        /// <summary>
        /// Has the configuration changed since creation
        /// </summary>
        private Boolean _fChanged;

        /// <summary>
        /// Simple constructor
        /// </summary>
        public Clipboard()
        {
            // Bidirectional matches the default Load uses when the mode attribute is absent. Both
            // size limits start at 0.
            _directionMode = ClipboardDirectionMode.Bidirectional;
        }

        /// <summary>
        /// The direction in which clipboard content may flow
        /// </summary>
        public ClipboardDirectionMode DirectionMode
        {
            get { return _directionMode; }
            set
            {
                // Only a differing value sets Changed. Unlike ActiveDirectory, this class holds no
                // configuration to notify.
                if (value != _directionMode)
                {
                    _directionMode = value;
                    MarkChanged();
                }
            }
        }

        public UInt32 MaxSizeInbound
        {
            get { return _maxSizeInbound; }
            set
            {
                if (value != _maxSizeInbound)
                {
                    _maxSizeInbound = value;
                    MarkChanged();
                }
            }
        }

        public UInt32 MaxSizeOutbound
        {
            get { return _maxSizeOutbound; }
            set
            {
                if (value != _maxSizeOutbound)
                {
                    _maxSizeOutbound = value;
                    MarkChanged();
                }
            }
        }

        #region IConfigHandler members.

        /// <summary>
        ///   <seealso cref="PelvaZa.Config.IConfigHandler.Name"/>
        ///   the name of the handler as specified in the handler URL attribute
        /// </summary>
        public String Name
        {
            get { return XmlName; }
        }

        /// <summary>
        ///   <seealso cref="PelvaZa.Config.IConfigHandler.Changed"/>
        ///   Has the configuration changed since creation
        /// </summary>
        public Boolean Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Set HasChanged flag value to true.
        /// </summary>
        public void MarkChanged()
        {
            _fChanged = true;
        }

        ///
        /// Save into Xml the changes in the Clipboard property group.
        /// The method is called by the delegator class (Configuration), so the writer is already
        /// opened and queued to the correct element. The method can call xml element class's
        /// WriteProperty, or its derivatives (WriteStartElement, WriteEndElement, WriteString ...
        /// or WriteElementString method description
        /// 
        /// <seealso cref="PelvaZa.Config.IConfigHandler.Save"/>
        /// 
        /// <param name="writer"> The Xml element writer. Opened and set to the currect element </param> 
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            // All three attributes are always written, including zero sizes.
            writer.WriteAttribute(c_DirectionModeAttribute, _directionMode);
            writer.WriteAttribute(c_MaxSizeInboundAttribute, _maxSizeInbound);
            writer.WriteAttribute(c_MaxSizeOutboundAttribute, _maxSizeOutbound);
        }

        /// <summary>
        ///   Load Clipboard from the xml, parses and validate the xml into the Clipboard class property.
        /// </summary>
        /// <param name="reader"> Xml node reader </param>
        public void Load(System.Xml.XmlTextReader reader)
        {
            // A missing mode falls back to Bidirectional. The fields are set directly, so Load
            // never marks the handler changed.
            _directionMode = reader.ReadEnumAttribute(c_DirectionModeAttribute, ClipboardDirectionMode.Bidirectional);

            // Security attributes
            String size = reader.GetAttribute(c_MaxSizeInboundAttribute);
            // A missing or empty size keeps the current value. Non-numeric text throws
            // FormatException; a negative value or one above 4294967295 throws OverflowException.
            if (!String.IsNullOrEmpty(size))
            {
                _maxSizeInbound = UInt32.Parse(size);
            }

            size = reader.GetAttribute(c_MaxSizeOutboundAttribute);
            if (!String.IsNullOrEmpty(size))
            {
                _maxSizeOutbound = UInt32.Parse(size);
            }
        }

        ///   <seealso cref="PelvaZa.Config.IConfigHandler.ResetChanged"/>
        /// Forget previous state changes
        /// Merely reset thge _fChanged flag
        /// 
        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion
    }
}
