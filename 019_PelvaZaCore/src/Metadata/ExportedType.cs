/*
 * Holds one ExportedType row as objects: type flags, the TypeDef it names, and an implementation
 * that is either a File or another ExportedType; each constructor sets one of them. Rid comes from
 * the reader's cursor position or from ExportedTypes.AssignRids.
 */
using Braretro.Common.Utility;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata 
{
    public class ExportedType
    {
        protected uint _ulRid;
        protected TypeAttributes _attrib;
        protected TypeDef _typedef;
        protected File _file;
        protected ExportedType _export;

        public uint Rid
        {
            get {
                return _ulRid;
            }
            set {
                _ulRid = value;
            }
        }

        public TypeAttributes TypeAttributes
        {
            get {
                return _attrib;
            }
            set {
                _attrib = value;
            }
        }

        public TypeDef TargetTypeDef
        {
            get {
                return _typedef;
            }
            set {
                _typedef = value;
            }
        }
       
        public File FileImpl
        {
            get {
                return _file;
            }
            set {
                _file = value;
            }
        }

        public ExportedType ExportedTypeImpl
        {
            get {
                return _export;
            }
            set {
                _export = value;
            }
        }

        public ExportedType( TypeAttributes attrib, TypeDef t, File f )
        {
            _attrib = attrib;
            _typedef = t;
            _file = f;
        }

        /// <summary>
        /// Leaves FileImpl null, and WriteExportedTypes tests exactly that to encode the
        /// implementation as an ExportedType token.
        /// </summary>
        public ExportedType( TypeAttributes attrib, TypeDef t, ExportedType export )
        {
            _attrib = attrib;
            _typedef = t;
            _export = export;
        }
    }
}
