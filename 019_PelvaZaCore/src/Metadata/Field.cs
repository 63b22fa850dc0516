/*
 * Models one Field row: raw flags with decoded visibility and special-name bits, a name, a parsed
 * signature, and optional constant, initial value, layout and marshaling data set through
 * properties. The constructor decodes the signature blob once into a FieldSig using the given type
 * tables and keeps only that object. Write therefore re-encodes the signature from the FieldSig
 * instead of reusing the original bytes. TypeDef and FullName go through the owning Fields, which
 * must be set.
 */
using System;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata 
{
    public class Field : IHaveCustomAttribs, IHaveTypeDef
    {
        /// <summary>
        /// Three-bit access values 0 to 6. The value 7 is not defined, and _ParseFlags maps it to
        /// Private.
        /// </summary>
        public enum Visibilities
        {
            CompilerControlled = 0x0,
            Private = 0x1,
            FamAndAssem = 0x02,
            Assembly = 0x3,
            Family = 0x4,
            FamOrAssem = 0x5,
            Public = 0x6,
        }

        private uint _ulRid;
        private Fields _fields;
        /// <summary>
        /// The Flags setter stores new bits without re-running _ParseFlags. Visibility, SpecialName
        /// and RTSpecialName keep the values decoded at construction, while Write emits the new raw
        /// flags.
        /// </summary>
        private ushort _uiFlags;
        private bool _fSpecialName, _fRTSpecialName;
        private Visibilities _visibility;
        private string _sName;
        private FieldSig _fieldsig;
        private CustomAttributeList _attribs;
        private Constant _constant;
        private FieldValue _fieldval;
        private FieldLayout _layout;
        private FieldMarshal _marshal;

        public uint Rid
        {
            get {
                return _ulRid;
            }
            set {
                _ulRid = value;
            }
        }

        public TypeDef TypeDef
        {
            get {
                return _fields.TypeDef;
            }
        }

        public Fields Fields
        {
            get {
                return _fields;
            }
            set {
                _fields = value;
            }
        }

        public ushort Flags
        {
            get {
                return _uiFlags;
            }
            set {
                _uiFlags = value;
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

        public Visibilities Visibility
        {
            get {
                return _visibility;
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
                return _fields.TypeDef.FullName + "." + _sName;
            }
        }

        public FieldSig FieldSig
        {
            get {
                return _fieldsig;
            }
        }

        public CustomAttributeList CustomAttributeList
        {
            get {
                return _attribs;
            }
        }

        public Constant Constant
        {
            get {
                return _constant;
            }
            set {
                _constant = value;
            }
        }

        public FieldValue Value
        {
            get {
                return _fieldval;
            }
            set {
                _fieldval = value;
            }
        }

        public FieldLayout FieldLayout
        {
            get {
                return _layout;
            }
            set {
                _layout = value;
            }
        }

        public FieldMarshal FieldMarshal
        {
            get {
                return _marshal;
            }
            set {
                _marshal = value;
            }
        }

        public Field( Fields fields, TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, ushort uiFlags, string sName, byte[] abSignature)
        {
            _fields = fields;
            _uiFlags = uiFlags;
            _sName = sName;
            // The signature bytes are read through a BinaryReader over a MemoryStream. A null
            // abSignature makes the MemoryStream constructor throw ArgumentNullException.
            _fieldsig = new FieldSig(typedefs, typerefs, typespecs, new System.IO.BinaryReader(new System.IO.MemoryStream(abSignature)));
            _attribs = new CustomAttributeList();
            _ParseFlags();
        }

        /// <summary>
        /// Row columns are flags, name index and signature blob index. The blob is produced by
        /// passing FieldSig.Write and typespecs to WriterToBlob, then inserting the result into the
        /// blob heap.
        /// </summary>
        public void Write( MetadataTableLayout layout, StringHeap heapStrings, BlobHeap heapBlobs, TypeSpecs typespecs, System.IO.BinaryWriter writer)
        {
            // Arrange row
            object[] row = new object[3] { 
                _uiFlags, 
                heapStrings.InsertString(_sName), 
                heapBlobs.InsertBlob(PelvaZa.Core.Util.Util.WriterToBlob(typespecs, new PelvaZa.Core.Util.Util.BinaryWriterDelegate(_fieldsig.Write))) };

            layout.WriteRow(row, writer);
        }

        private void _ParseFlags()
        {
            // Visibility
            int i = (_uiFlags & 0x07);
            // i is an int, the enum's underlying type, which Enum.IsDefined requires; the type is
            // taken from the field's current value.
            if( Enum.IsDefined(_visibility.GetType(), i) )
                _visibility = (Visibilities) i;
            else
                _visibility = Visibilities.Private;

            // Bit 0x200 is SpecialName and 0x400 is RTSpecialName in the ECMA-335 field
            // attributes.
            _fSpecialName = (_uiFlags & 0x200) == 0x200;
            _fRTSpecialName = (_uiFlags & 0x400) == 0x400;
        }
    }
}
