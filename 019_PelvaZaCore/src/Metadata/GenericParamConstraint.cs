/*
 * Moves generic parameter constraints between the GenericParamConstraint metadata table and the
 * object model. ApplyGenericParamConstraint walks the table rows. It resolves each Owner to an
 * already indexed GenericParam and each Constraint coded token to a TypeDef, TypeRef or TypeSpec
 * object, then appends that object to the parameter's Constraints. GetGenericParamConstraintRows
 * and WriteGenericParamConstraint walk the same typedefs and methods in the same order: each
 * type's own parameters first, then each method's parameters. GenericParamConstraints is the
 * untyped list that holds the constraint objects.
 */
using System.Collections;
using System.IO;
using PelvaZa.Core;

namespace PelvaZa.Core.Metadata
{
    public class GenericParamConstraint
    {
        /// <summary>
        /// Needs the GenericParam rows, TypeDefs, TypeRefs and TypeSpecs already loaded. Any row
        /// whose owner or constraint lookup returns null throws InvalidMetadataException with the
        /// table and cursor position, so one bad row stops the whole pass.
        /// </summary>
        public static void ApplyGenericParamConstraint(Assembly asm, Metadata metadata)
        {
            MetadataTableCursor curGenericParamConstraint = metadata.GetCursor(MetadataTables.GenericParamConstraint);

            // ECMA-335 II.22.21: "the GenericParamConstraint
            // table is optional"
            if (curGenericParamConstraint == null)
                return;

            while (curGenericParamConstraint.EOF == false)
            {
                // Owner is a plain row id into the GenericParam table, resolved through the
                // assembly's index rather than decoded as a coded token.
                GenericParam gp =
                    asm.Idx.LookupGenericParam(curGenericParamConstraint.GetRid("Owner"));
                if (gp == null)
                    throw new InvalidMetadataException(
                        MetadataTables.GenericParamConstraint,
                        curGenericParamConstraint.Position);

                CodedToken ctConstraint = curGenericParamConstraint.GetCodedToken("Constraint");

                object constraintObject;
                // Constraint is a TypeDefOrRef coded token. Its table decides which collection
                // resolves the row id, and a token into any other table is rejected.
                if (ctConstraint.TableRef == MetadataTables.TypeDef)
                    constraintObject = asm.TypeDefs.GetTypeDef(ctConstraint.Rid);
                else if (ctConstraint.TableRef == MetadataTables.TypeRef)
                    constraintObject = asm.TypeRefs.LookupTypeRef(ctConstraint.Rid);
                else if (ctConstraint.TableRef == MetadataTables.TypeSpec)
                    constraintObject =
                        (asm.ClrHeader.Metadata as Metadata).TypeSpecs.LookupTypeSpec(ctConstraint.Rid);
                else
                    throw new InvalidMetadataException(
                        MetadataTables.GenericParamConstraint,
                        curGenericParamConstraint.Position);

                if (constraintObject == null)
                    throw new InvalidMetadataException(
                        MetadataTables.GenericParamConstraint,
                        curGenericParamConstraint.Position);

                // Rows are applied in table order, so a parameter with several constraint rows
                // keeps its constraints in that order.
                gp.Constraints.Add(constraintObject);

                curGenericParamConstraint.Next();
            }
        }

        // return number of rows in this table
        public static uint GetGenericParamConstraintRows(Assembly asm)
        {
            // Sums constraint counts over each typedef's own generic parameters and over each of
            // its methods' generic parameters; an assembly without generics gives 0.
            uint ulGenericParamConstraintRows = 0;

            // For each type def in the assembly
            foreach (TypeDef td in asm.TypeDefs)
            {
                // For each generic parameter in this typedef
                foreach (GenericParam gp in td.GenericParams)
                {
                    // count up this parameter's constraints
                    ulGenericParamConstraintRows += gp.Constraints.Count;
                }

                // For each method in this typedef
                foreach (Method m in td.Methods)
                {
                    // For each generic parameter in this method
                    foreach (GenericParam gp in m.GenericParams)
                    {
                        // count up its constraints
                        ulGenericParamConstraintRows += gp.Constraints.Count;
                    }
                }
            }

            return ulGenericParamConstraintRows;
        }

        /// <summary>
        /// Rows come out grouped per typedef: first the constraints of its type-level parameters,
        /// then those of each method in list order. Encoding each constraint is left to
        /// GenericParams.WriteGenericParamConstraint.
        /// </summary>
        public static void WriteGenericParamConstraint(Assembly asm, MetadataTableLayout layout,
                                                       TypeSpecs typespecs, BinaryWriter writer)
        {
            // write out the typedefs and their generic parameters' constraints
            foreach (TypeDef td in asm.TypeDefs)
            {
                td.GenericParams.WriteGenericParamConstraint(layout, typespecs, writer);
                // methods and their generic parameters' constraints
                foreach (Method m in td.Methods)
                {
                    m.GenericParams.WriteGenericParamConstraint(layout, typespecs, writer);
                }
            }
        }
    }

    /// <summary>
    /// Holds constraints as plain object entries because a constraint may be a TypeDef, TypeRef or
    /// TypeSpec. Count is narrowed to uint to match the row counters that add it up.
    /// </summary>
    public class GenericParamConstraints : IEnumerable
    {
        protected ArrayList _aConstraints;

        public uint Count
        {
            get { return (uint) _aConstraints.Count; }
        }

        public object this[int i]
        {
            get { return _aConstraints[i]; }
            set { _aConstraints[i] = value; }
        }

        public GenericParamConstraints()
        {
            _aConstraints = new ArrayList();
        }

        public void Add(object o)
        {
            _aConstraints.Add(o);
        }

        public IEnumerator GetEnumerator()
        {
            return _aConstraints.GetEnumerator();
        }
    }
}
