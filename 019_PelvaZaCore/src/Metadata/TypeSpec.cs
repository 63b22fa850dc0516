using System;
using System.IO;

namespace PelvaZa.Core.Metadata {
    ///////////////////////////////////////////////////////////////////////////
    //
    // TypeSpec.cs
    // Represents a TypeSpec having any non-primitive (complex) type specification
    //

    /// <summary>
    /// Decodes and represents any complex type specification
    /// </summary>

    public class TypeSpec  {

        /// <summary>
        /// The root type in this type specification
        /// </summary>
        protected Type _type;

        /// <summary>
        /// The root type in this type specification
        /// </summary>
        public Type Type { get { return _type; } set { _type=value; } }

        /// <summary>
        /// Parses a type specification from the TypeSpec heap
        /// </summary>
        /// <param name="typedefs">Contains all type definitions</param>
        /// <param name="typerefs">Contains all type references</param>
        /// <param name="typespecs">Contains all complex type specifications</param>
        /// <param name="abTypeSpec">The binary type specification data</param>
        public TypeSpec(TypeDefs typedefs, TypeRefs typerefs, 
            TypeSpecs typespecs, byte[] abTypeSpec) : this (typedefs, typerefs,
            typespecs, new BinaryReader (new MemoryStream (abTypeSpec))) {
         }

        /// <summary>
        /// Parses a type specification from the TypeSpec heap
        /// </summary>
        /// <param name="typedefs">Contains all type definitions</param>
        /// <param name="typerefs">Contains all type references</param>
        /// <param name="typespecs">Contains all complex type specifications</param>
        /// <param name="reader">The reader opened over the file, positioned over
        /// the TypeSpec to parse.</param>
        public TypeSpec(TypeDefs typedefs, TypeRefs typerefs, 
            TypeSpecs typespecs, BinaryReader reader) {
            // Parsing consumes the reader from its current position; the byte-array overload wraps
            // the blob in its own stream.
            _type = new Type (typedefs, typerefs, typespecs, reader);
        }

        /// <summary>
        /// Compares two type specifications for equivalence
        /// </summary>
        /// <param name="typespec">The TypeSpec to compare to this one.</param>
        /// <returns>True if the TypeSpecs are equivelant</returns>

        public bool IsEquivalent(TypeSpec typespec) {
            // Throws if typespec is null.
            return _type.IsEquivalent (typespec.Type);
        }

        /// <summary>
        /// Derives an inherited base method from inheriting and inherited
        /// types.
        /// </summary>
        /// <param name="m">The inheriting method</param>
        /// <param name="asmlist">The list of assemblies loaded by the 
        /// application.</param>
        /// <param name="typesClass">Array of class generic parameters</param>
        /// <param name="typesMethod">Array of method generic parameters</param>
        /// <returns>The base method, or null if it could not be derived</returns>
        public Method GetBaseMethod (Method m, ExecutableList asmlist, 
            TypeList typesClass, TypeList typesMethod, bool fMatchingInterface) {
            // Only generic instantiations carry a target type and generic arguments to bind;
            // everything else yields null.
            if (_type.ElType != ElementType.ElementTypes.With)
                return null;
            if (_type.TargetType.TypeDef != null)
                return _type.TargetType.TypeDef.GetBaseMethod (m, 
                    _type.GenericParams, null, typesClass, typesMethod, 
                    fMatchingInterface);
            else if (_type.TargetType.TypeRef!=null) {
                // A TypeRef target can only be followed when a loaded assembly list is given and
                // resolves it; otherwise null.
                if (asmlist!=null) {
                    TypeDef typedef = asmlist.ResolveTypeRef (
                        _type.TargetType.TypeRef);
                    if (typedef!=null)
                        return typedef.GetBaseMethod (m, 
                            _type.GenericParams, null, typesClass, typesMethod, 
                            fMatchingInterface);
                }
            }
            else
                return null;
            return null;
        }

        /// <summary>
        /// Determines if a type specification is equal to another object
        /// </summary>
        /// <param name="obj">The TypeSpec object to compare</param>
        /// <returns>True if the comparison object is the same as this 
        /// TypeSpec</returns>
        public override bool Equals(object obj) {
            // The cast throws for objects that are not TypeSpecs; Equals and GetHashCode together
            // let the Hashtable in TypeSpecs detect structurally equal specs.
            return IsEquivalent ((TypeSpec)obj);
        }

        /// <summary>
        /// Returns a hash code for this object
        /// </summary>
        /// <returns>The hash code of the root type</returns>
        public override int GetHashCode() {
            return _type.GetHashCode();
        }

    }

}
