/*
 * Builds, once, a static lookup from each metadata table to the ordered list of its row columns,
 * and a second lookup from sorted tables to the column they are sorted by. Each column is
 * described by a name plus one of three kinds of type: a fixed-width integer or heap offset, a
 * table whose rows it refers to, or a coded-token kind. Both lookups are filled in the static
 * constructor, which the runtime runs before the first call to either method, so both methods see
 * the finished tables. After construction nothing writes to the tables, and GetTableSchema and
 * GetTableKey only read them.
 */
using System;
using System.Collections;

namespace PelvaZa.Core.Metadata {
    /// <summary>
    /// Defines the table schema
    /// </summary>
    public class MetadataSchema {
        /// <summary>
        /// Returns the column array stored for the table, in row order. ENCLog and ENCMap are
        /// stored as null, and a table with no entry also comes back null because a Hashtable
        /// yields null for a missing key, so callers must check before walking the columns. The
        /// returned array is the shared instance, so changing its elements changes the schema for
        /// every later caller.
        /// </summary>
        public static MetadataSchemaCol[] GetTableSchema(MetadataTables table ){
            return (MetadataSchemaCol[])_hashSchemaDef[table];
        }

        /// <summary>
        /// Returns the key column for the table, and only the thirteen tables listed at the end of
        /// the static constructor have one. The returned object is a separate instance built with
        /// the same name and reference kind as the matching column from GetTableSchema, not that
        /// array element itself.
        /// </summary>
        public static MetadataSchemaCol GetTableKey( MetadataTables table) {
            return (MetadataSchemaCol)(_hashSchemaKeys[ table ]);
        }

        /// <summary>
        /// Each assignment replaces any earlier entry for the same table, so listing a table twice
        /// would keep only the later schema. Column order inside each array is the order callers
        /// receive, so reordering entries changes the column order seen everywhere.
        /// </summary>
        static MetadataSchema(){
            _hashSchemaDef = new Hashtable();

			// Nine columns: a four-byte value, four two-byte version parts, four-byte flags, then
			// one blob offset and two string offsets.
			_hashSchemaDef[MetadataTables.Assembly] = new MetadataSchemaCol[]{
                                                        new MetadataSchemaCol("HashAlgID", MetadataSchemaCol.Type.UInt32), 
                                                        new MetadataSchemaCol("MajorVersion", MetadataSchemaCol.Type.UInt16), 
                                                        new MetadataSchemaCol("MinorVersion", MetadataSchemaCol.Type.UInt16), 
                                                        new MetadataSchemaCol("BuildNumber", MetadataSchemaCol.Type.UInt16), 
                                                        new MetadataSchemaCol("RevisionNumber", MetadataSchemaCol.Type.UInt16), 
                                                        new MetadataSchemaCol("Flags", MetadataSchemaCol.Type.UInt32), 
                                                        new MetadataSchemaCol("PublicKey", MetadataSchemaCol.Type.BlobOffset), 
                                                        new MetadataSchemaCol("Name", MetadataSchemaCol.Type.StringOffset), 
                                                        new MetadataSchemaCol("Culture", MetadataSchemaCol.Type.StringOffset)};

			// Both platform tables are plain fixed-width rows with no heap or table references:
			// AssemblyOS has three four-byte columns and AssemblyProcessor a single one.
			_hashSchemaDef[MetadataTables.AssemblyOS] = new MetadataSchemaCol[]{
																				   new MetadataSchemaCol("OSPlatformID", MetadataSchemaCol.Type.UInt32), 
																				   new MetadataSchemaCol("OSMajorVersion", MetadataSchemaCol.Type.UInt32), 
																				   new MetadataSchemaCol("OSMinorVersion", MetadataSchemaCol.Type.UInt32)};
			_hashSchemaDef[MetadataTables.AssemblyProcessor] = new MetadataSchemaCol[]{
																new MetadataSchemaCol("Processor", MetadataSchemaCol.Type.UInt32)};

			// Same version, flags, blob and string columns as Assembly, but without the leading
			// four-byte value and with a second blob offset appended after Culture, again nine
			// columns.
			_hashSchemaDef[MetadataTables.AssemblyRef] = new MetadataSchemaCol[]{
														 new MetadataSchemaCol("MajorVersion", MetadataSchemaCol.Type.UInt16), 
														 new MetadataSchemaCol("MinorVersion", MetadataSchemaCol.Type.UInt16), 
														 new MetadataSchemaCol("BuildNumber", MetadataSchemaCol.Type.UInt16), 
														 new MetadataSchemaCol("RevisionNumber", MetadataSchemaCol.Type.UInt16), 
														 new MetadataSchemaCol("Flags", MetadataSchemaCol.Type.UInt32), 
														 new MetadataSchemaCol("PublicKeyOrToken", MetadataSchemaCol.Type.BlobOffset), 
														 new MetadataSchemaCol("Name", MetadataSchemaCol.Type.StringOffset), 
														 new MetadataSchemaCol("Culture", MetadataSchemaCol.Type.StringOffset), 
														 new MetadataSchemaCol("HashValue", MetadataSchemaCol.Type.BlobOffset)};
			// These two repeat the AssemblyOS and AssemblyProcessor columns and add a final column
			// referring to an AssemblyRef row.
			_hashSchemaDef[MetadataTables.AssemblyRefOS] = new MetadataSchemaCol[]{
																		new MetadataSchemaCol("OSPlatformID", MetadataSchemaCol.Type.UInt32), 
																		new MetadataSchemaCol("OSMajorVersion", MetadataSchemaCol.Type.UInt32), 
																		new MetadataSchemaCol("OSMinorVersion", MetadataSchemaCol.Type.UInt32), 
																		new MetadataSchemaCol("AssemblyRef", MetadataTables.AssemblyRef)};
			_hashSchemaDef[MetadataTables.AssemblyRefProcessor] = new MetadataSchemaCol[]{
																				new MetadataSchemaCol("Processor", MetadataSchemaCol.Type.UInt32), 
																				new MetadataSchemaCol("AssemblyRef", MetadataTables.AssemblyRef)};
			// Mixes a two-byte and a four-byte column with a TypeDef reference, and that Parent
			// column is also this table's sort key below.
			_hashSchemaDef[MetadataTables.ClassLayout] = new MetadataSchemaCol[]{
																new MetadataSchemaCol("PackingSize", MetadataSchemaCol.Type.UInt16), 
																new MetadataSchemaCol("ClassSize", MetadataSchemaCol.Type.UInt32), 
																new MetadataSchemaCol("Parent", MetadataTables.TypeDef)};
			// Constant's first column is the only UInt8 column in the schema, and its Parent
			// column uses the HasConstant coded-token kind rather than a single-table reference.
			_hashSchemaDef[MetadataTables.Constant] = new MetadataSchemaCol[]{
														 new MetadataSchemaCol("Type", MetadataSchemaCol.Type.UInt8), 
														 new MetadataSchemaCol("Parent", CodedTokenTypes.HasConstant), 
														 new MetadataSchemaCol("Value", MetadataSchemaCol.Type.BlobOffset)};
			// CustomAttribute and DeclSecurity both key on their coded-token Parent column, which
			// is listed again in the key map below.
			_hashSchemaDef[MetadataTables.CustomAttribute] = new MetadataSchemaCol[]{
													new MetadataSchemaCol("Parent", CodedTokenTypes.HasCustomAttribute), 
													new MetadataSchemaCol("Type", CodedTokenTypes.CustomAttributeType), 
													new MetadataSchemaCol("Value", MetadataSchemaCol.Type.BlobOffset)};
			_hashSchemaDef[MetadataTables.DeclSecurity] = new MetadataSchemaCol[]{
													new MetadataSchemaCol("Action", MetadataSchemaCol.Type.UInt16), 
													new MetadataSchemaCol("Parent", CodedTokenTypes.HasDeclSecurity), 
													new MetadataSchemaCol("PermissionSet", MetadataSchemaCol.Type.BlobOffset)};
			// Both tables are given no column list, so GetTableSchema returns null for them and
			// callers must skip them.
			_hashSchemaDef[MetadataTables.ENCLog] = null;
			_hashSchemaDef[MetadataTables.ENCMap] = null;
			_hashSchemaDef[MetadataTables.Event] = new MetadataSchemaCol[]{
														new MetadataSchemaCol("EventFlags" , MetadataSchemaCol.Type.UInt16), 
														new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
														new MetadataSchemaCol("EventType" , CodedTokenTypes.TypeDefOrRef)};
			// EventMap, PropertyMap and the list columns of TypeDef and Method refer to the table
			// that holds the child rows: Event, Property, Field, Method and Param.
			_hashSchemaDef[MetadataTables.EventMap] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Parent" , MetadataTables.TypeDef), 
													   new MetadataSchemaCol("EventList" , MetadataTables.Event)};
			// Each Ptr table has exactly one column, a reference into the table it is named after:
			// Event here, then Field, Method, Param and Property.
			_hashSchemaDef[MetadataTables.EventPtr] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Ptr" , MetadataTables.Event)};
			// TypeDefId is a fixed four-byte column rather than a TypeDef reference, while
			// Implementation uses a coded-token kind.
			_hashSchemaDef[MetadataTables.ExportedType] = new MetadataSchemaCol[]{
														   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt32), 
														   new MetadataSchemaCol("TypeDefId" , MetadataSchemaCol.Type.UInt32), 
														   new MetadataSchemaCol("TypeName" , MetadataSchemaCol.Type.StringOffset), 
														   new MetadataSchemaCol("TypeNamespace" , MetadataSchemaCol.Type.StringOffset), 
														   new MetadataSchemaCol("Implementation" , CodedTokenTypes.Implementation)};
			_hashSchemaDef[MetadataTables.Field] = new MetadataSchemaCol[]{
													new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt16), 
													new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													new MetadataSchemaCol("Signature" , MetadataSchemaCol.Type.BlobOffset)};
			_hashSchemaDef[MetadataTables.FieldLayout] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Offset" , MetadataSchemaCol.Type.UInt32), 
													   new MetadataSchemaCol("Field" , MetadataTables.Field)};
			_hashSchemaDef[MetadataTables.FieldMarshal] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Parent" , CodedTokenTypes.HasFieldMarshal), 
													   new MetadataSchemaCol("NativeType" , MetadataSchemaCol.Type.BlobOffset)};
			_hashSchemaDef[MetadataTables.FieldPtr] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Ptr" , MetadataTables.Field)};
			_hashSchemaDef[MetadataTables.FieldRVA] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("RVA" , MetadataSchemaCol.Type.UInt32), 
													   new MetadataSchemaCol("Field" , MetadataTables.Field)};
			_hashSchemaDef[MetadataTables.File] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt32), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("HashValue" , MetadataSchemaCol.Type.BlobOffset)};
			// GenericParam's Owner coded token is also its sort key. GenericParamConstraint below
			// keys on an Owner that refers to a GenericParam row, so the two tables are linked
			// through Owner.
			_hashSchemaDef[MetadataTables.GenericParam] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Number" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Owner" , CodedTokenTypes.TypeOrMethodDef), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset)};
			_hashSchemaDef[MetadataTables.GenericParamConstraint] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Owner" , MetadataTables.GenericParam), 
													   new MetadataSchemaCol("Constraint" , CodedTokenTypes.TypeDefOrRef)};
			// ImportScope refers to a ModuleRef row, while the MemberForwarded coded token is the
			// table's key.
			_hashSchemaDef[MetadataTables.ImplMap] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("MappingFlags" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("MemberForwarded" , CodedTokenTypes.MemberForwarded), 
													   new MetadataSchemaCol("ImportName" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("ImportScope" , MetadataTables.ModuleRef)};
			_hashSchemaDef[MetadataTables.InterfaceImpl] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Class" , MetadataTables.TypeDef), 
													   new MetadataSchemaCol("Interface" , CodedTokenTypes.TypeDefOrRef)};
			_hashSchemaDef[MetadataTables.ManifestResource] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Offset" , MetadataSchemaCol.Type.UInt32), 
													   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt32), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Implementation" , CodedTokenTypes.Implementation)};
			_hashSchemaDef[MetadataTables.MemberRef] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Class" , CodedTokenTypes.MemberRefParent), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Signature" , MetadataSchemaCol.Type.BlobOffset)};
			// Six columns: a four-byte RVA, two two-byte flag columns, string and blob offsets,
			// and a ParamList reference into Param.
			_hashSchemaDef[MetadataTables.Method] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("RVA" , MetadataSchemaCol.Type.UInt32), 
													   new MetadataSchemaCol("ImplFlags" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Signature" , MetadataSchemaCol.Type.BlobOffset),
													   new MetadataSchemaCol("ParamList" , MetadataTables.Param)};
			// Both method columns use the same MethodDefOrRef kind, and only Class, a TypeDef
			// reference, is the key.
			_hashSchemaDef[MetadataTables.MethodImpl] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Class" , MetadataTables.TypeDef), 
													   new MetadataSchemaCol("MethodBody" , CodedTokenTypes.MethodDefOrRef), 
													   new MetadataSchemaCol("MethodDeclaration" , CodedTokenTypes.MethodDefOrRef)};
			_hashSchemaDef[MetadataTables.MethodPtr] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Ptr" , MetadataTables.Method)};
			_hashSchemaDef[MetadataTables.MethodSemantics] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Semantics" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Method" , MetadataTables.Method), 
													   new MetadataSchemaCol("Association" , CodedTokenTypes.HasSemantics)};
			_hashSchemaDef[MetadataTables.MethodSpec] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Method" , CodedTokenTypes.MethodDefOrRef), 
													   new MetadataSchemaCol("Instantiation" , MetadataSchemaCol.Type.BlobOffset)};
			// Module is the only table with GUID offsets: three of them follow a two-byte column
			// and a string offset.
			_hashSchemaDef[MetadataTables.Module] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Generation" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Mvid" , MetadataSchemaCol.Type.GUIDOffset), 
													   new MetadataSchemaCol("EncId" , MetadataSchemaCol.Type.GUIDOffset), 
													   new MetadataSchemaCol("EncBaseId" , MetadataSchemaCol.Type.GUIDOffset)};
			_hashSchemaDef[MetadataTables.ModuleRef] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset)};
			_hashSchemaDef[MetadataTables.NestedClass] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("NestedClass" , MetadataTables.TypeDef), 
													   new MetadataSchemaCol("EnclosingClass" , MetadataTables.TypeDef)};
			_hashSchemaDef[MetadataTables.Param] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Sequence" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset)};
			_hashSchemaDef[MetadataTables.ParamPtr] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Ptr" , MetadataTables.Param)};
			_hashSchemaDef[MetadataTables.Property] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt16), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Type" , MetadataSchemaCol.Type.BlobOffset)};
			_hashSchemaDef[MetadataTables.PropertyMap] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Parent" , MetadataTables.TypeDef), 
													   new MetadataSchemaCol("PropertyList" , MetadataTables.Property)};
			_hashSchemaDef[MetadataTables.PropertyPtr] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Ptr" , MetadataTables.Property)};
			_hashSchemaDef[MetadataTables.StandAloneSig] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Signature" , MetadataSchemaCol.Type.BlobOffset)};
			// Six columns: four-byte flags, two string offsets, a coded-token Extends, then
			// FieldList and MethodList referring to Field and Method rows.
			_hashSchemaDef[MetadataTables.TypeDef] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Flags" , MetadataSchemaCol.Type.UInt32), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Namespace" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Extends" , CodedTokenTypes.TypeDefOrRef), 
													   new MetadataSchemaCol("FieldList" , MetadataTables.Field), 
													   new MetadataSchemaCol("MethodList" , MetadataTables.Method)};
			// TypeRef rows start with a ResolutionScope coded token, followed by two string
			// offsets.
			_hashSchemaDef[MetadataTables.TypeRef] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("ResolutionScope" , CodedTokenTypes.ResolutionScope), 
													   new MetadataSchemaCol("Name" , MetadataSchemaCol.Type.StringOffset), 
													   new MetadataSchemaCol("Namespace" , MetadataSchemaCol.Type.StringOffset)};
			_hashSchemaDef[MetadataTables.TypeSpec] = new MetadataSchemaCol[]{
													   new MetadataSchemaCol("Signature" , MetadataSchemaCol.Type.BlobOffset)};

			///////////////////
			// now map the keys
			_hashSchemaKeys = new Hashtable();
			// Each key entry repeats the name and reference kind of a column already in that
			// table's array above. Changing a column there without changing it here would leave
			// the two out of step. Tables absent from this map have no key.
			_hashSchemaKeys[MetadataTables.ClassLayout] = new MetadataSchemaCol("Parent" , MetadataTables.TypeDef);
			_hashSchemaKeys[MetadataTables.Constant] = new MetadataSchemaCol("Parent" , CodedTokenTypes.HasConstant);
			_hashSchemaKeys[MetadataTables.CustomAttribute] = new MetadataSchemaCol("Parent" , CodedTokenTypes.HasCustomAttribute);
			_hashSchemaKeys[MetadataTables.DeclSecurity] = new MetadataSchemaCol("Parent" , CodedTokenTypes.HasDeclSecurity);
			_hashSchemaKeys[MetadataTables.FieldMarshal] = new MetadataSchemaCol("Parent" , CodedTokenTypes.HasFieldMarshal);
			_hashSchemaKeys[MetadataTables.FieldLayout] = new MetadataSchemaCol("Field" , MetadataTables.Field);
			_hashSchemaKeys[MetadataTables.FieldRVA] = new MetadataSchemaCol("Field" , MetadataTables.Field);
			_hashSchemaKeys[MetadataTables.ImplMap] = new MetadataSchemaCol("MemberForwarded" , CodedTokenTypes.MemberForwarded);
			_hashSchemaKeys[MetadataTables.MethodImpl] = new MetadataSchemaCol("Class" , MetadataTables.TypeDef);
			_hashSchemaKeys[MetadataTables.MethodSemantics] = new MetadataSchemaCol("Association" , CodedTokenTypes.HasSemantics);
			_hashSchemaKeys[MetadataTables.NestedClass] = new MetadataSchemaCol("NestedClass" , MetadataTables.TypeDef);
			_hashSchemaKeys[MetadataTables.GenericParam] = new MetadataSchemaCol("Owner" , CodedTokenTypes.TypeOrMethodDef);
			_hashSchemaKeys[MetadataTables.GenericParamConstraint] = new MetadataSchemaCol("Owner" , MetadataTables.GenericParam);
		}

		/// <summary>
		/// Maps MetadataTables values to MetadataSchemaCol arrays, with null values for ENCLog and
		/// ENCMap.
		/// </summary>
		private static Hashtable _hashSchemaDef;
		/// <summary>
		/// Holds a single MetadataSchemaCol per entry, for thirteen tables.
		/// </summary>
		private static Hashtable _hashSchemaKeys; // the key (if there is one) in a sorted table
    }
}
