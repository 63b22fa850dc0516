/*
 * Describes one verb under an MsiProgId, with a name, command, target, arguments and a default
 * flag, and reads or writes it as a single Verb XML element. Property setters call MarkChanged on
 * the owning configuration only when the value really changes. Command, Target and Arguments turn
 * null into an empty string on both get and set. CompareTo orders verbs by name, then command,
 * arguments and target, and finally the default flag.
 */
using System;
using System.Xml;

namespace PelvaZa.Config
{
    public class MsiVerb : IComparable< MsiVerb >
    {
        ///<summary>
        /// The configuration this MsiVerb belongs to.
        ///</summary>
        private readonly Configuration _config;
        ///<summary>
        /// The configuration object for the MsiVerb.
        ///</summary>
        public Configuration Config
        {
            get { return _config; }
        }

        ///<summary>
        /// The name of this MsiVerb.
        ///</summary>
        private string _sName;
        ///<summary>
        /// The name of this MsiVerb.
        ///</summary>
        public string Name
        {
            get { return _sName; }
            set
            {
                if (value != _sName)
                {
                    _config.MarkChanged( );
                    _sName = value;
                }
            }
        }

        ///<summary>
        /// The command of this MsiVerb.
        ///</summary>
        private string _sCommand;
        ///<summary>
        /// The command of this MsiVerb.
        ///</summary>
        public string Command
        {
            // Load can store null from a missing attribute; the getter still returns an empty
            // string.
            get { return ( _sCommand ?? string.Empty ); }
            set
            {
                string sCommandValue = ( value == null ) ? ( String.Empty ) : ( value );

                // Because null is mapped to empty first, assigning null when the field is already
                // empty marks nothing. If the field still holds null from Load, assigning empty
                // does mark a change.
                if ( sCommandValue != _sCommand )
                {
                    _config.MarkChanged( );
                    _sCommand = sCommandValue;
                }
            }
        }

        ///<summary>
        /// The target of this MsiVerb.
        ///</summary>
        private string _sTarget;
        ///<summary>
        /// The target of this MsiVerb.
        ///</summary>
        public string Target
        {
            get { return ( _sTarget ?? string.Empty ); }
            set
            {
                string sTargetValue = ( value == null ) ? ( String.Empty ) : ( value );

                if ( sTargetValue != _sTarget )
                {
                    _config.MarkChanged( );
                    _sTarget = sTargetValue;
                }
            }
        }

        ///<summary>
        /// The arguments of this MsiVerb.
        ///</summary>
        private string _sArguments;
        ///<summary>
        /// The arguments of this MsiVerb.
        ///</summary>
        public string Arguments
        {
            get { return ( _sArguments ?? string.Empty ); }
            set
            {
                string sArgumentsValue = ( value == null ) ? ( String.Empty ) : ( value );

                if ( sArgumentsValue != _sArguments )
                {
                    _config.MarkChanged( );
                    _sArguments = sArgumentsValue;
                }
            }
        }

        ///<summary>
        /// The default value of this MsiVerb.
        ///</summary>
        private bool _fDefault;
        ///<summary>
        /// The default value of this MsiVerb.
        ///</summary>
        public bool Default
        {
            get { return _fDefault; }
            set
            {
                if (value != _fDefault)
                {
                    _config.MarkChanged( );
                    _fDefault = value;
                }
            }
        }

        private MsiProgId _parent;
        public MsiProgId Parent
        {
            get { return _parent; }
            set
            {
                if (value != _parent)
                {
                    _config.MarkChanged( );
                    _parent = value;
                }
            }
        }

        /// <summary>
        /// Fields are set directly, so constructing a verb does not mark the configuration changed.
        /// </summary>
        public MsiVerb( Configuration config, MsiProgId parent )
        {
            _config = config;
            _parent = parent;
            _sName = "";
            _sCommand = "";
            _sTarget = "";
            _sArguments = "";
            _fDefault = false;
        }

        public MsiVerb Copy( Configuration config, MsiProgId newParent )
        {
            // The initializer goes through the setters, so the new configuration is marked changed
            // for each value that differs from the constructor's empty defaults. A null field maps
            // to empty and marks nothing.
            return new MsiVerb( config, newParent )
                   {
                       Arguments = _sArguments,
                       Command = _sCommand,
                       Default = _fDefault,
                       Target = _sTarget,
                       Name = _sName,
                   };
        }

        /// <summary>
        /// A parent is required here. The verb's own Parent reference is left unchanged after it
        /// leaves the list.
        /// </summary>
        public void Delete( )
        {
            _parent.Verbs.Remove( this );
        }

        public string GetFullPath( )
        {
            // For example, parent path P and Name open give P\open.
            return string.Format( "{0}\\{1}", _parent.GetFullPath( ), Name );
        }

        #region IXmlConfigHandler Members

        public const string XmlName              = "Verb";
        private const string c_sNameAttribute      = "name";
        private const string c_sCommandAttribute   = "command";
        private const string c_sTargetAttribute    = "target";
        private const string c_sArgumentsAttribute = "arguments";
        private const string c_sDefaultAttribute   = "default";

        /// <summary>
        /// Attributes are assigned straight to the fields, so a missing one leaves null, which the
        /// getters return as empty, and nothing is marked changed. XmlConvert.ToBoolean accepts
        /// true, false, 1 and 0, and throws on any other text.
        /// </summary>
        public void Load( XmlTextReader reader )
        {
            _sName      = reader.GetAttribute( c_sNameAttribute );
            _sCommand   = reader.GetAttribute( c_sCommandAttribute );
            _sTarget    = reader.GetAttribute( c_sTargetAttribute );
            _sArguments = reader.GetAttribute( c_sArgumentsAttribute );

            string Default = reader.GetAttribute( c_sDefaultAttribute );
            if ( Default != null )
            {
                _fDefault = XmlConvert.ToBoolean( Default );
            }
            else
            {
                _fDefault = false;
            }
        }

        public void Save( XmlTextWriter writer )
        {
            writer.WriteStartElement( XmlName );

            writer.WriteAttributeString( c_sNameAttribute,      _sName );
            writer.WriteAttributeString( c_sCommandAttribute,   _sCommand );
            writer.WriteAttributeString( c_sTargetAttribute,    _sTarget );
            writer.WriteAttributeString( c_sArgumentsAttribute, _sArguments );
            
            // only save if value is different from default:
            if ( _fDefault )
            {
                writer.WriteAttributeString( c_sDefaultAttribute,
                    XmlConvert.ToString( _fDefault ) );
            }
            
            writer.WriteEndElement( );
        }

        #endregion

        #region IComparable<MsiVerb> Members

        public int CompareTo( MsiVerb other )
        {
            // A null other sorts after this verb.
            if ( other == null )
                return -1;

            int comp;
            // Name and command compare ignoring case, while arguments and target compare
            // case-sensitively. For example, names Open and open tie, so the commands decide next.
            comp = String.Compare( _sName, other.Name, true );
            if ( comp != 0 )
                return comp;
            comp = String.Compare( _sCommand, other.Command, true );
            if ( comp != 0 )
                return comp;
            comp = String.Compare( _sArguments, other.Arguments );
            if ( comp != 0 )
                return comp;
            comp = String.Compare( _sTarget, other.Target );
            if ( comp != 0 )
                return comp;
            // When only Default differs, the default verb sorts first.
            if (_fDefault != other.Default)
                return _fDefault ? -1 : 1;

            // Verbs that are equal in every field, including Default, compare as equal.
            return 0;
        }

        #endregion
    }
}
