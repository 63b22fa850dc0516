using System;
using Braretro.Common.Utility;
using PelvaZa.Core.Util;

using PelvaZa.Core.Disassembler;



namespace PelvaZa.Core.Metadata 
{
    public class ElementType
    {
        /// <summary>
        /// Each value is the byte stored in signature blobs, so renumbering any member changes how
        /// signatures are read and written.
        /// </summary>
        public enum ElementTypes // from CorHdr.h
        {
            End           = 0x0, // End of List 
            Void          = 0x01, 
            Boolean       = 0x02, 
            Char          = 0x03, 
            I1            = 0x04,
            U1            = 0x05, 
            I2            = 0x06, 
            U2            = 0x07, 
            I4            = 0x08, 
            U4            = 0x09, 
            I8            = 0x0a, 
            U8            = 0x0b, 
            R4            = 0x0c, 
            R8            = 0x0d, 
            String        = 0x0e, 
            Ptr           = 0x0f, // Followed by <type> token 
            ByRef         = 0x10, // Followed by <type> token 
            ValueType     = 0x11, // Followed by <type> token
            Class         = 0x12, // Followed by <type> token 
            Var           = 0x13, // Generic parameter in a type def, encoded as var_number (compressed unsigned integer)
            Array         = 0x14, // <type> <rank> <boundsCount> <bound1> ... <loCount> <lo1> ...
            With          = 0x15, // Generic type instantiation.  Followed by <type> <type-arg-count> <type-1> to <type-n>
            TypedByRef    = 0x16,
            I             = 0x18, // System.IntPtr 
            U             = 0x19, // System.UIntPtr 
            FnPtr         = 0x1b, // Followed by full method signature 
            Object        = 0x1c, // System.Object 
            SzArray       = 0x1d, // Zero-based one-dim array: shorthand for <type>[] 
            MVar          = 0x1e, // Generic parameter in a generic method signature
            CmodReqd      = 0x1f, // Required modifier : followed by a TypeDef or TypeRef token 
            CmodOpt       = 0x20, // Optional modifier : followed by a TypeDef or TypeRef token 
            Internal      = 0x21, // INTERNAL: CLR internal type 

            /// <summary>
            /// Modifier is a flag bit OR'd into the following element type. Sentinel 0x41 and
            /// Pinned 0x45 carry that bit.
            /// </summary>
            Modifier      = 0x40, // Or'd with following element types 
            Sentinel      = 0x41, // Sentinel for var-arg method signatures
            Pinned        = 0x45, // Local variable is pinned for GC
        };

        /// <summary>
        /// True only for the primitives, String and SzArray. Object, ValueType, Class and every
        /// other element type return false.
        /// </summary>
        public static bool IsCustomAttributeElementType( ElementTypes type )
        {
            return type == ElementTypes.Boolean || type == ElementTypes.Char ||
                type == ElementTypes.I1 || type == ElementTypes.U1 ||
                type == ElementTypes.I2 || type == ElementTypes.U2 ||
                type == ElementTypes.I4 || type == ElementTypes.U4 ||
                type == ElementTypes.I8 || type == ElementTypes.U8 ||
                type == ElementTypes.R4 || type == ElementTypes.R8 ||
                type == ElementTypes.String || type == ElementTypes.SzArray;
        }
    }
}
