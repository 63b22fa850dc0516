/*
 * Models one Event row: raw flags, name, the event's type as at most one of TypeDef, TypeRef or
 * TypeSpec, accessor methods, custom attributes and a mark byte. The declaring type is not stored
 * here but read through the owning Events collection, so TypeDef and FullName need Events set;
 * Events.AddEvent does that. Visibility is not stored either: it is read from the first related
 * method added. Write turns the fields into a three-column Event table row, inserting the name
 * into the string heap and, for a TypeSpec, the spec into the TypeSpecs table.
 */
using System;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata 
{
    public class Event : IMarkable, IHaveCustomAttribs, IHaveTypeDef
    {
        protected Events _events;
        protected uint _ulRid;
        /// <summary>
        /// Raw EventFlags. Only bits 0x200 and 0x400 are decoded, and Write emits the whole value
        /// back unchanged.
        /// </summary>
        protected ushort _uiEventFlags;
        protected bool _fSpecialName, _fRTSpecialName;
        protected TypeDef _typedef;
        protected TypeRef _typeref;
        protected TypeSpec _typespec;
        protected string _sName; 
        /// <summary>
        /// Accessor methods in the order they were added. Element 0 alone decides every visibility
        /// property below.
        /// </summary>
        protected System.Collections.ArrayList _aMethods;
        protected CustomAttributeList _attribs;
        protected byte _bMark;

        public TypeDef TypeDef
        {
            get {
                return _events.TypeDef;
            }            
        }

        public Events Events
        {
            get {
                return _events;
            }
            set {
                _events = value;
            }
        }

        public uint Rid
        {
            get {
                return _ulRid;
            }
            set {
                _ulRid = value;
            }
        }

        public bool SpecialName
        {
            get {
                return _fSpecialName;
            }
        }

        public bool RTSpecialName
        {
            get {
                return _fRTSpecialName;
            }
        }

        /// <summary>
        /// Each of these setters clears the other two so that only the assigned kind remains. Write
        /// checks typedef, then typeref, then typespec, and uses the first one that is set.
        /// </summary>
        public TypeDef EventTypeDef
        {
            get {
                return _typedef;
            }
            set {
                _typedef = value;
                _typeref = null; 
                _typespec = null;
            }
        }

        public TypeRef EventTypeRef
        {
            get {
                return _typeref;
            }
            set {
                _typeref = value;
                _typedef = null; 
                _typespec = null;
            }
        }

        public TypeSpec EventTypeSpec
        {
            get {
                return _typespec;
            }
            set {
                _typespec = value;
                _typedef = null; 
                _typeref = null;
            }
        }

        /// <summary>
        /// Returns the first related method, or null when no accessor has been added yet.
        /// </summary>
        protected Method _GetRelatedMethod()
        {
            if(_aMethods.Count > 0)
                return (Method) _aMethods[0];
            else
                return null;
        }

        /// <summary>
        /// These checks mask the method's visibility and compare it with one value. With no related
        /// method they report false, except Public.
        /// </summary>
        public bool Private
        {
            get {
                Method m = _GetRelatedMethod();
                return m != null && (m.Flags.Visibility & MethodAttributes.Visibilities.VisibilityMask) ==  MethodAttributes.Visibilities.Private;
            }
        }

        public bool FamAndAssem
        {
            get {
                Method m = _GetRelatedMethod();
                return m != null && (m.Flags.Visibility & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.FamAndAssem;
            }
        }

        public bool Assem
        {
            get {
                Method m = _GetRelatedMethod();
                return m != null && (m.Flags.Visibility & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.Assem;
            }
        }

        public bool Family
        {
            get {
                Method m = _GetRelatedMethod();
                return m != null && (m.Flags.Visibility & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.Family;
            }
        }

        public bool FamOrAssem
        {
            get {
                Method m = _GetRelatedMethod();
                return m != null && (m.Flags.Visibility & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.FamOrAssem;
            }
        }

        /// <summary>
        /// Unlike the other visibility checks, this one is true when there is no related method, so
        /// an event without accessors reports Public and nothing else.
        /// </summary>
        public bool Public
        {
            get {
                Method m = _GetRelatedMethod();
                return m == null || (m.Flags.Visibility & MethodAttributes.Visibilities.VisibilityMask) == MethodAttributes.Visibilities.Public;
            }
        }

        public string Name
        {
            get {
                return _sName;
            }
            set {
                _sName = value;
            }
        }

        public string FullName
        {
            get {
                return TypeDef.FullName + "." + _sName;
            }
        }

        public System.Collections.IEnumerable RelatedMethods
        {
            get {
                return _aMethods;
            }
        }

        /// <summary>
        /// No duplicate check is made. The first method added becomes the one that decides the
        /// event's visibility.
        /// </summary>
        public void AddRelatedMethod( Method m )
        {
            _aMethods.Add(m);
        }

        public CustomAttributeList CustomAttributeList
        {
            get {
                return _attribs;
            }
        }

        public byte Mark
        {
            get {
                return _bMark;
            }
            set {
                _bMark = value;
            }
        }

        public Event( Events events, ushort uiEventFlags, string sName)
        {
            _events = events;
            _uiEventFlags = uiEventFlags;
            _sName = sName;
            _aMethods = new System.Collections.ArrayList();
            _attribs = new CustomAttributeList();

            _ParseFlags();
        }

        /// <summary>
        /// The chained constructor runs first and leaves all three type references null, so setting
        /// just one field here keeps at most one of them non-null.
        /// </summary>
        public Event( Events events, ushort uiEventFlags, string sName, TypeDef typedef)
            : this(events, uiEventFlags, sName)
        {
            _typedef = typedef;           
        }

        public Event( Events events, ushort uiEventFlags, string sName, TypeRef typeref)
            : this(events, uiEventFlags, sName)
        {
            _typeref = typeref;
        }

        public Event(Events events, ushort uiEventFlags, string sName, TypeSpec typespec)
            : this(events, uiEventFlags, sName)
        {
            _typespec = typespec;
        }

        /// <summary>
        /// Builds the TypeDefOrRef token from whichever type reference is set. In the TypeSpec
        /// case, the value returned by typespecs.Insert is used as the row id, so writing can add
        /// entries to TypeSpecs.
        /// </summary>
        public void Write( MetadataTableLayout layout, StringHeap heapStrings, TypeSpecs typespecs, System.IO.BinaryWriter writer )
        {
            CodedToken ct;
            if( _typedef != null )
                ct = new CodedToken(_typedef.Rid, MetadataTables.TypeDef, CodedTokenTypes.TypeDefOrRef);
            else if( _typeref != null )
                ct = new CodedToken(_typeref.Rid, MetadataTables.TypeRef, CodedTokenTypes.TypeDefOrRef);
            else if (_typespec != null)
                ct = new CodedToken(typespecs.Insert(_typespec, true), MetadataTables.TypeSpec, CodedTokenTypes.TypeDefOrRef);
            else
            {
                // With no type reference set, a default-constructed CodedToken is written.
                ct = new CodedToken();
            }

            // Column order of flags, name index and type token has to match the layout passed in,
            // since WriteRow receives the values positionally.
            object[] row = new object[3] { 
                _uiEventFlags, 
                heapStrings.InsertString(_sName),
                ct };

            layout.WriteRow(row, writer);
        }

        protected void _ParseFlags()
        {
            // Bit 0x200 is SpecialName and 0x400 is RTSpecialName in the ECMA-335 event
            // attributes; for example, flags 0x0600 set both. This runs only from the base
            // constructor, because there is no flags setter.
            _fSpecialName = (_uiEventFlags & 0x200) == 0x200;
            _fRTSpecialName = (_uiEventFlags & 0x400) == 0x400;
        }
    }

}
