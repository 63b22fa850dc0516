/*
 * Links types to the interfaces they implement by reading and writing the InterfaceImpl metadata
 * table. ApplyInterfaceImpl resolves each row's Class to a TypeDef and its Interface coded token
 * to a TypeDef, TypeRef or TypeSpec, then appends that object to the type's Interfaces list.
 * GetInterfaceImplRows counts the stored entries, and WriteInterfaceImpl turns each one back into
 * a row, going typedef by typedef. InterfaceImpls is the untyped list that holds these mixed
 * objects and can test for an interface by full name.
 */
using System.Collections;
using System.IO;
using PelvaZa.Core;

namespace PelvaZa.Core.Metadata
{
    public class InterfaceImpl
    {
        /// <summary>
        /// TypeDefs, TypeRefs and TypeSpecs must already be loaded. An unresolved Class, or an
        /// unresolved TypeDef or TypeRef interface, throws InvalidMetadataException.
        /// </summary>
        public static void ApplyInterfaceImpl(Assembly assembly, Metadata reader)
        {
            MetadataTableCursor curInterfaceImpl = reader.GetCursor(MetadataTables.InterfaceImpl);

            if (curInterfaceImpl == null)
                return;

            while (curInterfaceImpl.EOF == false)
            {
                // Class is a plain row id into the TypeDef table, not a coded token.
                uint ulClass = curInterfaceImpl.GetRid("Class");
                TypeDef tdClass = assembly.TypeDefs.GetTypeDef(ulClass);
                if (tdClass == null)
                    throw new InvalidMetadataException(curInterfaceImpl, MessageTable.Messages.UnresolvedTypeDef);

                CodedToken ctInterface = curInterfaceImpl.GetCodedToken("Interface");
                // Rows are applied in table order, so each class keeps its interfaces in the order
                // their rows appear.
                if (ctInterface.TableRef == MetadataTables.TypeDef)
                {
                    TypeDef tdInterface = assembly.TypeDefs.GetTypeDef(ctInterface.Rid);
                    if (tdInterface == null)
                        throw new InvalidMetadataException(curInterfaceImpl,
                                                           MessageTable.Messages.UnresolvedInterface);
                    tdClass.Interfaces.Add(tdInterface);
                }
                else if (ctInterface.TableRef == MetadataTables.TypeRef)
                {
                    TypeRef trInterface = assembly.TypeRefs.LookupTypeRef(ctInterface.Rid);
                    if (trInterface == null)
                        throw new InvalidMetadataException(curInterfaceImpl,
                                                           MessageTable.Messages.UnresolvedInterface);
                    tdClass.Interfaces.Add(trInterface);
                }
                else if (ctInterface.TableRef == MetadataTables.TypeSpec)
                {
                    // TypeSpecs are taken from the metadata object on the assembly's CLR header
                    // rather than from a collection on the assembly itself.
                    TypeSpec ts = assembly.ClrHeader.Metadata.TypeSpecs.LookupTypeSpec(ctInterface.Rid);
                    tdClass.Interfaces.Add(ts);
                }

                curInterfaceImpl.Next();
            }
        }

        /// <summary>
        /// Counts every entry in each typedef's Interfaces list, whatever its type.
        /// </summary>
        public static uint GetInterfaceImplRows(Assembly asm)
        {
            uint ulInterfaceImplRows = 0;

            // for each typedef in the assembly
            foreach (TypeDef td in asm.TypeDefs)
            {
                // for each interface in the typedef
                foreach (object i in td.Interfaces)
                {
                    // then count it
                    ulInterfaceImplRows++;
                }
            }

            return ulInterfaceImplRows;
        }

        public static void WriteInterfaceImpl(Assembly asm, MetadataTableLayout layout,
                                              TypeSpecs typespecs, BinaryWriter writer)
        {
            // for each typedef
            foreach (TypeDef td in asm.TypeDefs)
            {
                // Each row pairs td.Rid, the implementing type's row number, with a TypeDefOrRef
                // token for the interface. Entries that are not a TypeDef, TypeRef or TypeSpec
                // produce no row.
                foreach (object o in td.Interfaces)
                {
                    if (o is TypeDef)
                    {
                        object[] aValues = new object[]
                                               {
                                                   td.Rid,
                                                   new CodedToken(((TypeDef) o).Rid, MetadataTables.TypeDef,
                                                                  CodedTokenTypes.TypeDefOrRef)
                                               };

                        layout.WriteRow(aValues, writer);
                    }
                    else if (o is TypeRef)
                    {
                        object[] aValues = new object[]
                                               {
                                                   td.Rid,
                                                   new CodedToken(((TypeRef) o).Rid, MetadataTables.TypeRef,
                                                                  CodedTokenTypes.TypeDefOrRef)
                                               };

                        // Cecil writes Extensibility differently than does ILASM or ILASM2
                        // Cecil treats it as part of mscorlib so we need to create it in as an external entity
                        bool fExternalInterface = ((o as TypeRef).Name == "IDTExtensibility2");
                        layout.WriteRow(aValues, writer, fExternalInterface);
                    }
                        // Cecil, and other apps, will write in instantiations as an interface
                    else if (o is TypeSpec)
                    {
                        // The TypeSpec is registered through typespecs.Insert, and the value
                        // returned becomes the token's row id.
                        object[] aValues = new object[]
                                               {
                                                   td.Rid,
                                                   new CodedToken(typespecs.Insert((TypeSpec) o, true),
                                                                  MetadataTables.TypeSpec,
                                                                  CodedTokenTypes.TypeDefOrRef)
                                               };
                        layout.WriteRow(aValues, writer);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stores interfaces as object so TypeDef, TypeRef and TypeSpec entries can share one list. The
    /// indexer setter replaces an entry in place without changing the order.
    /// </summary>
    public class InterfaceImpls : IEnumerable
    {
        protected ArrayList _aInterfaces;

        public uint Count
        {
            get { return (uint) _aInterfaces.Count; }
        }

        public object this[int i]
        {
            get { return _aInterfaces[i]; }
            set { _aInterfaces[i] = value; }
        }

        public InterfaceImpls()
        {
            _aInterfaces = new ArrayList();
        }

        public void Add(object o)
        {
            _aInterfaces.Add(o);
        }

        public IEnumerator GetEnumerator()
        {
            return _aInterfaces.GetEnumerator();
        }

        /// <summary>
        /// Compares s only against the FullName of TypeDef and TypeRef entries, so a TypeSpec entry
        /// never matches. Returns true at the first hit.
        /// </summary>
        public bool ContainsInterface(string s)
        {
            foreach (object o in _aInterfaces)
            {
                // if it's a typedef
                if (o is TypeDef)
                {
                    if (((TypeDef) o).FullName == s)
                        return true;
                }
                else if (o is TypeRef)
                {
                    if (((TypeRef) o).FullName == s)
                        return true;
                }
            }

            return false;
        }
    }
}
