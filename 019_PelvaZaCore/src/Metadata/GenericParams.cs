/*
 * Ordered list of the GenericParam objects owned by one type or method, with the code that emits
 * their GenericParam and GenericParamConstraint rows. Write builds one TypeOrMethodDef owner token
 * for the whole list and writes one row per parameter. WriteGenericParamConstraint writes one row
 * per constraint, pairing the parameter's Rid with a TypeDefOrRef token. IsEquivalent compares two
 * lists position by position.
 */
using System;
using System.Collections;
using Braretro.Common.Utility;
using System.IO;
using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.Metadata
{
    public class GenericParams : IEnumerable
    {
        protected ArrayList _aParams;

        public uint Count
        {
            get { return (uint) _aParams.Count; }
        }

        public GenericParam this[int i]
        {
            get { return (GenericParam) _aParams[i]; }
        }

        public GenericParams()
        {
            _aParams = new ArrayList();
        }

        public IEnumerator GetEnumerator()
        {
            return _aParams.GetEnumerator();
        }

        public void Add(GenericParam param)
        {
            _aParams.Add(param);
        }

        public void Write(object oOwner, MetadataTableLayout layout,
                          StringHeap heapStrings, TypeSpecs typespecs, BinaryWriter writer)
        {
            CodedToken ctOwner;
            // A TypeDef owner gets a TypeDef token. Any other object is cast to Method, so an
            // owner that is neither throws InvalidCastException.
            if (oOwner is TypeDef)
                ctOwner = new CodedToken(((TypeDef) oOwner).Rid, MetadataTables.TypeDef,
                                         CodedTokenTypes.TypeOrMethodDef);
            else
                ctOwner = new CodedToken(((Method) oOwner).Rid, MetadataTables.Method,
                                         CodedTokenTypes.TypeOrMethodDef);

            foreach (GenericParam gp in _aParams)
            {
                // Column order is Number, Flags, Owner, Name. The value InsertString returns for
                // the name goes into the Name column.
                object[] aValues = new object[]
                                       {
                                           gp.Number, gp.Flags,
                                           ctOwner, // owner
                                           heapStrings.InsertString(gp.Name)
                                       };

                layout.WriteRow(gp, aValues, writer);
            }
        }

        public void WriteGenericParamConstraint(MetadataTableLayout layout, TypeSpecs typespecs, BinaryWriter writer)
        {
            // for each parameter
            foreach (GenericParam gp in _aParams)
            {
                // for each constraint associated with this param
                foreach (object oConstraint in gp.Constraints)
                {
                    CodedToken ctConstraint = null;
                    // A constraint that is not a TypeDef, TypeRef or TypeSpec is skipped and
                    // writes no row. A TypeSpec is first registered through typespecs.Insert, and
                    // the value returned becomes the token's row id.
                    if (oConstraint is TypeDef)
                        ctConstraint = new CodedToken(((TypeDef) oConstraint).Rid, MetadataTables.TypeDef,
                                                      CodedTokenTypes.TypeDefOrRef);
                    else if (oConstraint is TypeRef)
                        ctConstraint = new CodedToken(((TypeRef) oConstraint).Rid, MetadataTables.TypeRef,
                                                      CodedTokenTypes.TypeDefOrRef);
                    else if (oConstraint is TypeSpec)
                        ctConstraint =
                            new CodedToken(typespecs.Insert((TypeSpec) oConstraint, true), MetadataTables.TypeSpec,
                                           CodedTokenTypes.TypeDefOrRef);
                    else
                        continue;

                    // gp.Rid is written as the Owner column, so it must already hold the
                    // parameter's row number in the GenericParam table.
                    object[] aValues = new object[] {gp.Rid, ctConstraint};

                    layout.WriteRow(aValues, writer);
                }
            }
        }

        /// <summary>
        /// Elements are compared by index, so two lists holding the same parameters in a different
        /// order can compare unequal. A count mismatch, such as 2 against 3, returns false before
        /// any element is compared.
        /// </summary>
        public bool IsEquivalent(GenericParams generics)
        {
            // are they equal in count?
            if (Count != generics.Count)
                return false;

            // are there any elements that don't match?
            for (int i = 0; i < _aParams.Count; i++)
            {
                if (!this[i].IsEquivalent(generics[i]))
                    return false;
            }

            return true;
        }
    }
}
