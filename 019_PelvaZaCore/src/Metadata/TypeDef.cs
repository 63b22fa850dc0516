/*
 * Holds one row of the TypeDef metadata table together with the fields, methods and other members
 * built from it. The row constructor reads the flags, name, namespace and raw Extends coded token
 * from a table cursor. Construct runs later, once every row has been inserted into the owning
 * TypeDefs. It resolves that token to a TypeDef, TypeRef or TypeSpec base, loads this type's field
 * and method ranges by looking ahead one row, indexes the name and marks the instance constructed.
 * The lookup methods and GetBaseMethod search the loaded members and the base and interface
 * chains. Write turns the current state back into a table row, using whatever Rids the types and
 * members hold at that point.
 */
namespace PelvaZa.Core.Metadata
{
   using System;
   using Braretro.Common.Utility;
   using PelvaZa.Core.Render;

   // ECMA Metadata Table 0x2 - Ref. Section 22.37, Partition II
   public class TypeDef : IHaveFullName, IHaveCustomAttribs
   {
      // reference to our TypeDefs collection
      private TypeDefs _typedefs;

      // has this instance been constructed?
      private bool _fConstructed;

      // row id
      private uint _ulRid;

      // the attributes of this type
      protected TypeAttributes _attrib;

      // the name of the type
      protected String _sName;

      // the namespace of the type ignoring enclosing class
      protected String _sNamespace;

      // Extends - coded index into TypeDef, or TypeRef table
      protected CodedToken _tokenExtends;

      // what type does this type extend
      protected TypeDef _typedefExtends;

      // if this type extends a type from another assembly (e.g. mscorlib.dll) this is a reference to that type
      protected TypeRef _typerefExtends;

      // we may extend a type given as a TypeSpec (e.g. Vektor<int> = TypeSpec, where extends= Vektor>
      protected TypeSpec _typespecExtends;

      // the methods in this type
      protected Methods _methods;

      // the fields in this type
      protected Fields _fields;

      // any events in this type
      protected Events _events;

      // any properties
      protected Properties _properties;

      // any implemented interfaces
      protected InterfaceImpls _interfaceimpls;

      // if this is a nested type, the enclosing class
      protected TypeDef _typedefEnclosingClass;

      // does this type use explicit layout?
      protected bool _fHasLayout;

      // if using explicit layout, what is the packing size of the fields? 0,1,2,4,8 ... clr defines max size as 128   
      protected ushort _uiPackingSize;

      // if using explicit layout, what is the total size of this type?
      protected uint _ulClassSize;

      // optional custom attributes attributes
      protected CustomAttributeList _attribs;

      // optional declarative security attributes
      protected DeclSecurityList _declsec;

      // optional methodimpls for this type
      protected MethodImpls _methodimpls;

      // optional generics parameters
      protected GenericParams _generics;

      /// <summary>
      /// Owning collection, which TypeDefs.Insert also sets. Construct, ValueType,
      /// AssemblyQualifiedName and GetBaseMethod reach the assembly through it, so it must be
      /// non-null before any of them runs.
      /// </summary>
      public TypeDefs TypeDefs
      {
         set
         {
            _typedefs= value;
         }
         get
         {
            return _typedefs;
         }
      }

      /// <summary>
      /// False after either constructor and set true only as the last step of Construct.
      /// </summary>
      public bool Constructed
      {
         get
         {
            return _fConstructed;
         }
      }

      public uint Rid
      {
         get
         {
            return _ulRid;
         }
         set
         {
            _ulRid= value;
         }
      }

      public TypeAttributes TypeAttributes
      {
         get
         {
            return _attrib;
         }
         set
         {
            _attrib= value;
         }
      }

      public String Name
      {
         get
         {
            return _sName;
         }
         set
         {
            _sName= value;
         }
      }

      public String Namespace
      {
         get
         {
            // if this is a nested class, use the enclosing 
            // classes full name and ignore the specified namespace

            if (_typedefEnclosingClass == null)
               return _sNamespace;

            // For a nested type the enclosing type's FullName is used instead, and that call
            // recurses through its own enclosing chain. A nested row's own namespace value is
            // therefore never shown here; RawNamespace still returns it.
            return _typedefEnclosingClass.FullName;
         }
         set
         {
            _sNamespace= value;
         }
      }

      // the explicit specified namespace (null if none)

      public String RawNamespace
      {
         get
         {
            return _sNamespace;
         }
      }

      public String FullName
      {
         get
         {
            return Util.FullName(Namespace, _sName);
         }
      }

      public String AssemblyQualifiedName
      {
         get
         {
            // Appends the owning assembly's qualified name after a comma to FullName.
            return FullName+ ", "+ _typedefs.Assembly.QualifiedName;
         }
      }

      // if this type extends another TypeDef, the TypeDef is pointed to here

      public TypeDef ExtendsTypeDef
      {
         set
         {
            _typedefExtends= value;
            // Clearing the TypeRef leaves a single named base for ExtendsFullName and Write,
            // although both check the TypeDef first anyway.
            _typerefExtends= null;
         }
         get
         {
            return _typedefExtends;
         }
      }

      // if this type extends a TypeRef, the TypeRef is pointed to here

      public TypeRef ExtendsTypeRef
      {
         set
         {
            _typerefExtends= value;
            _typedefExtends= null;
         }
         get
         {
            return _typerefExtends;
         }
      }

      // if this type extends a TypeSpec, the TypeSpec is pointed to here

      public TypeSpec ExtendsTypeSpec
      {
         set
         {
            // Setting a TypeSpec base clears both other kinds, so only the TypeSpec branch of
            // GetBaseMethod and Write applies afterwards.
            _typespecExtends= value;
            _typedefExtends= null;
            _typerefExtends= null;
         }
         get
         {
            return _typespecExtends;
         }
      }

      // get the full name of the type we extend (whether its a typedef, typeref, or typespec)

      public String ExtendsFullName
      {
         get
         {
            // The checks run in a fixed priority: TypeDef first, then TypeRef, then TypeSpec.
            if (_typedefExtends != null)
               return _typedefExtends.FullName;

            if (_typerefExtends != null)
               return _typerefExtends.FullName;

            // A TypeSpec yields a name only when its element type is With. The name then comes
            // from the TypeDef or TypeRef its Type points at; any other TypeSpec falls through to
            // null.
            if (_typespecExtends != null && _typespecExtends.Type.ElType == ElementType.ElementTypes.With)
            {
               if (_typespecExtends.Type.TypeDef != null)
                  return _typespecExtends.Type.TypeDef.FullName;
               if (_typespecExtends.Type.TypeRef != null)
                  return _typespecExtends.Type.TypeRef.FullName;
            }

            // Null when no base is recorded, as after the first constructor or when the Extends
            // token named none of the three tables.
            return null;
         }
      }

      public Methods Methods
      {
         get
         {
            return _methods;
         }
         set
         {
            _methods= value;
         }
      }

      public Fields Fields
      {
         set
         {
            _fields= value;
         }
         get
         {
            return _fields;
         }
      }

      public Events Events
      {
         get
         {
            return _events;
         }
      }

      public Properties Properties
      {
         get
         {
            return _properties;
         }
      }

      public InterfaceImpls Interfaces
      {
         get
         {
            return _interfaceimpls;
         }
      }

      public TypeDef EnclosingClass
      {
         get
         {
            return _typedefEnclosingClass;
         }
         set
         {
            _typedefEnclosingClass= value;
         }
      }

      public bool HasLayout
      {
         get
         {
            return _fHasLayout;
         }
         set
         {
            _fHasLayout= value;
         }
      }

      public ushort PackingSize
      {
         get
         {
            return _uiPackingSize;
         }
         set
         {
            _uiPackingSize= value;
         }
      }

      public uint ClassSize
      {
         get
         {
            return _ulClassSize;
         }
         set
         {
            _ulClassSize= value;
         }
      }

      public CustomAttributeList CustomAttributeList
      {
         get
         {
            return _attribs;
         }
      }

      public DeclSecurityList DeclSecurityList
      {
         get
         {
            return _declsec;
         }
         set
         {
            _declsec= value;
         }
      }

      public MethodImpls MethodImpls
      {
         get
         {
            return _methodimpls;
         }
      }

      public GenericParams GenericParams
      {
         get
         {
            return _generics;
         }
      }

      public bool ValueType
      {
         get
         {
            // Works on local copies so that a TypeSpec base can substitute its underlying TypeDef
            // or TypeRef without changing the stored Extends fields. Unlike ExtendsFullName, the
            // TypeSpec's element type is not checked here.
            TypeDef typedefExtends= _typedefExtends;
            TypeRef typerefExtends= _typerefExtends;

            if (_typespecExtends != null)
            {
               if (_typespecExtends.Type.TypeDef != null)
                  typedefExtends= _typespecExtends.Type.TypeDef;
               else
                  if (_typespecExtends.Type.TypeRef != null)
                     typerefExtends= _typespecExtends.Type.TypeRef;
            }

            // A base defined in this assembly decides by recursing up its own Extends chain.
            if (typedefExtends != null)
               return typedefExtends.ValueType;

            if (typerefExtends != null)
            {
               // The names are compared exactly. For example, a base TypeRef named System.Enum
               // gives true immediately, with no resolution.
               if (typerefExtends.FullName == "System.ValueType")
                  return true;
               if (typerefExtends.FullName == "System.Enum")
                  return true;
               // Any other external base is resolved through the assembly list and asked
               // recursively. Without a list, or when resolution returns null, the result falls to
               // false.
               if (_typedefs.Assembly.AssemblyList != null)
               {
                  ExecutableList aExecutables= _typedefs.Assembly.AssemblyList;

                  if (aExecutables.ResolveTypeRef(typerefExtends) != null)
                     return aExecutables.ResolveTypeRef(typerefExtends).ValueType;
               }
            }

            // Reached when no base is recorded or the external base could not be resolved.
            return false;
         }
      }

      /// <summary>
      /// Builds an empty type with Rid 0 and no base. The Fields and Methods objects are built with
      /// no metadata and a count of zero, so the lookups, GetBaseMethod and Write can run on a type
      /// that was never read from a table.
      /// </summary>
      public TypeDef(TypeDefs typedefs)
      {
         _typedefs= typedefs;
         _fConstructed= false;
         _ulRid= 0;
         _attrib= new TypeAttributes();
         _sName= "";
         _sNamespace= "";
         _tokenExtends= new CodedToken();
         _typedefExtends= null;
         _typerefExtends= null;
         _fields= new Fields(this, typedefs, null, null, 0, null, null, null, null);
         _methods= new Methods(null, this, 0, null, null);
         _attribs= new CustomAttributeList();
         _declsec= new DeclSecurityList();
         _events= new Events(this);
         _fHasLayout= false;
         _properties= new Properties(this);
         _interfaceimpls= new InterfaceImpls();
         _methodimpls= new MethodImpls();
         _generics= new GenericParams();
      }

      /// <summary>
      /// Reads only the row's own columns. The Extends token is kept raw because the row it names
      /// may not have been inserted into TypeDefs yet.
      /// </summary>
      public TypeDef(TypeDefs typedefs, Metadata metadata, MetadataTableCursor cursor) : this(typedefs)
      {
         _ulRid= cursor.Position;

         try
         {
            _attrib= new TypeAttributes(cursor.GetUInt32("Flags"));
         }
         catch (InvalidMetadataException e)
         {
            // Rethrows with the cursor attached so the error points at this row, while keeping the
            // original message entry.
            throw new InvalidMetadataException(cursor, e.MessageTableEntry);
         }

         _sName= cursor.GetString("Name", metadata.StringsHeap);
         _sNamespace= cursor.GetString("Namespace", metadata.StringsHeap);
         _tokenExtends= cursor.GetCodedToken("Extends");
         _typedefExtends= null; // placeholder for after all typedefs are loaded
      }

      /// <summary>
      /// Requires every TypeDef row to be inserted first, because GetTypeDef resolves by Rid
      /// through the assembly index. It also needs the TypeRefs and TypeSpecs tables loaded; the
      /// TypeDefs constructor builds TypeSpecs just before its Construct loop. The cursor is shared
      /// across types, hence the Seek back to this row.
      /// </summary>
      public void Construct(Metadata metadata, MetadataTableCursor cursor)
      {
         // reset the typedefs table so we can read the interfaces from it
         cursor.Seek(Rid);

         // The token's table selects the base kind. A token naming none of these three tables sets
         // no base and raises no error.
         if (_tokenExtends.TableRef == MetadataTables.TypeDef)
         {
            // Resolved through the assembly index. A null result means the Rid has no matching
            // row, which is reported as an unresolved base.
            ExtendsTypeDef= TypeDefs.GetTypeDef(_tokenExtends.Rid);

            if (ExtendsTypeDef == null)
               throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedExtendsTypeRef);
         }
         else
         {
            if (_tokenExtends.TableRef == MetadataTables.TypeRef)
            {
               ExtendsTypeRef= TypeDefs.Assembly.TypeRefs.LookupTypeRef(_tokenExtends.Rid);

               if (ExtendsTypeRef == null)
                  throw new InvalidMetadataException(cursor, MessageTable.Messages.MissingReference);
            }
            else
            {
               if (_tokenExtends.TableRef == MetadataTables.TypeSpec)
               {
                  // TypeSpecs are looked up on the metadata reached through the CLR header rather
                  // than on the metadata argument.
                  ExtendsTypeSpec= metadata.ClrHeader.Metadata.TypeSpecs.LookupTypeSpec(_tokenExtends.Rid);

                  if (ExtendsTypeSpec == null)
                     throw new InvalidMetadataException(cursor, MessageTable.Messages.MissingReference);
               }
            }
         }

         // read off the fields
         _LoadFields(metadata, cursor);

         // read off the methods
         _LoadMethods(metadata, cursor);

         // index this type name
         _typedefs.Assembly.Idx.IndexTypeDefName(this);

         // done constructing
         _fConstructed= true;
      }

      /// <summary>
      /// Linear scan in table order; returns the first field whose name matches and whose signature
      /// is equivalent, or null.
      /// </summary>
      public Field LookupField(String sName, FieldSig sig)
      {
         foreach (Field field in _fields)
         {
            if (field.Name == sName && field.FieldSig.IsEquivalent(sig))
               return field;
         }

         return null;
      }

      /// <summary>
      /// Matches on the rendered signature text, so the result depends on how the given renderer
      /// formats field signatures.
      /// </summary>
      public Field LookupField(String sName, String sSignature, IRenderSig render)
      {
         foreach (Field field in _fields)
         {
            if (field.Name == sName && render.RenderFieldSig(field.FieldSig) == sSignature)
               return field;
         }

         return null;
      }

      /// <summary>
      /// Name only, so with overloads the first method in table order wins.
      /// </summary>
      public Method LookupMethod(String sName)
      {
         foreach (Method method in _methods)
         {
            if (method.Name == sName)
               return method;
         }

         return null;
      }

      public Method LookupMethod(String sName, Signature sig)
      {
         foreach (Method method in _methods)
         {
            // Equivalence is asked of the supplied signature with the candidate as argument, which
            // is the reverse of the order used in LookupField.
            if (method.Name == sName && sig.IsEquivalent(method.MethodSig))
               return method;
         }

         return null;
      }

      public Method LookupMethod(String sName, String sSignature, IRenderSig render)
      {
         foreach (Method method in _methods)
         {
            if (method.Name == sName && render.RenderSignature(method.MethodSig) == sSignature)
               return method;
         }

         return null;
      }

      /// <summary>
      /// Searches depth-first in a fixed order: the base chain first, then each implemented
      /// interface, and only then this type's own methods. A match found further up is therefore
      /// returned before one declared here. The typesClassThis and typesMethodThis lists apply only
      /// at this level; recursive calls pass null for them while forwarding typesClass and
      /// typesMethod.
      /// </summary>
      public Method GetBaseMethod(Method method, TypeList typesClassThis, TypeList typesMethodThis, TypeList typesClass, TypeList typesMethod, bool fMatchingInterface)
      {
         Method methodBase= null;
         TypeDef typedefBase;

         if (_typedefExtends != null)
         {
            methodBase= _typedefExtends.GetBaseMethod(method, null, null, typesClass, typesMethod, fMatchingInterface);

            if (methodBase != null)
               return methodBase;
         }
         else
         {
            if (_typerefExtends != null)
            {
               // Without an assembly list, a TypeRef base cannot be resolved and the search moves
               // on to interfaces.
               if (TypeDefs.Assembly.AssemblyList != null)
               {
                  typedefBase= TypeDefs.Assembly.AssemblyList.ResolveTypeRef(_typerefExtends);

                  if (typedefBase != null)
                  {
                     methodBase= typedefBase.GetBaseMethod(method, null, null, typesClass, typesMethod, fMatchingInterface);

                     if (methodBase != null)
                        return methodBase;
                  }
               }
            }
            else
            {
               if (_typespecExtends != null)
               {
                  // The TypeSpec does its own resolution and is given the assembly list, which may
                  // be null.
                  methodBase= _typespecExtends.GetBaseMethod(method, TypeDefs.Assembly.AssemblyList, typesClass, typesMethod, fMatchingInterface);

                  if (methodBase != null)
                     return methodBase;
               }
            }
         }

         // test interfaces we implement
         foreach (object o in Interfaces)
         {
            // Interface entries may be TypeDef, TypeRef or TypeSpec objects, handled like the
            // matching base kinds; entries of any other type are skipped.
            if (o is TypeDef)
            {
               TypeDef typedefInterface= (TypeDef)o;

               methodBase= typedefInterface.GetBaseMethod(method, null, null, typesClass, typesMethod, fMatchingInterface);

               if (methodBase != null)
                  return methodBase;
            }
            else
            {
               if (o is TypeRef)
               {
                  TypeRef typerefInterface= (TypeRef)o;

                  if (TypeDefs.Assembly.AssemblyList != null)
                  {
                     TypeDef typedefInterface= TypeDefs.Assembly.AssemblyList.ResolveTypeRef(typerefInterface);

                     if (typedefInterface != null)
                     {
                        methodBase= typedefInterface.GetBaseMethod(method, null, null, typesClass, typesMethod, fMatchingInterface);

                        if (methodBase != null)
                           return methodBase;
                     }
                  }
               }
               else
               {
                  if (o is TypeSpec)
                  {
                     TypeSpec typespecExtends= (TypeSpec)o;

                     methodBase= typespecExtends.GetBaseMethod(method, TypeDefs.Assembly.AssemblyList, typesClass, typesMethod, fMatchingInterface);

                     if (methodBase != null)
                        return methodBase;
                  }
               }
            }
         }

         // see if we have a match here
         foreach (Method m in _methods)
         {
            // The cheap name test runs before the signature comparison. The comparison is given
            // the generic type lists so that instantiated signatures can match.
            if (m.Name == method.Name)
            {
               if (m.MethodSig.IsEquivalent(method.MethodSig, typesClassThis, typesMethodThis, typesClass, typesMethod, fMatchingInterface))
                  return m;
            }
         }

         // Null when neither the ancestors, the interfaces nor this type have a matching method.
         return null;
      }

      /// <summary>
      /// Walks the enclosing chain comparing references. For example, with C nested in B nested in
      /// A, C.EnclosedBy(A) is true and A.EnclosedBy(C) is false. A type is not enclosed by itself
      /// unless it appears in its own chain.
      /// </summary>
      public bool EnclosedBy(TypeDef t)
      {
         if (_typedefEnclosingClass != null)
         {
            if (_typedefEnclosingClass == t)
               return true;

            return _typedefEnclosingClass.EnclosedBy(t);
         }

         return false;
      }

      /// <summary>
      /// A method list runs from this row's MethodList up to one before the next row's MethodList.
      /// On the last row, or when the next row holds 0, it runs to the end of the Method table. For
      /// example, MethodList 5 with the next row at 9 gives methods 5 to 8, a count of 4. The last
      /// row starting at 17 in a 20-row table also gives 4.
      /// </summary>
      protected void _LoadMethods(Metadata metadata, MetadataTableCursor cursor)
      {
         uint ulFirstMethod= cursor.GetRid("MethodList");
         MetadataTableCursor cursorMethod= metadata.GetCursor(MetadataTables.Method);
         uint ulMethodCount= 0;

         // With no Method table the count stays 0 and no cursors are created.
         if (cursorMethod != null)
         {
            // method count is either last method defined in metadata, or first method of next guy
            uint ulLastMethod= cursorMethod.Count;

            if (cursor.Next())
            {
               uint ulNextFirstMethod= cursor.GetRid("MethodList");

               if (ulNextFirstMethod != 0) // sometimes the next kid points to 0 :-/
               {
                  ulLastMethod= ulNextFirstMethod- 1;

                  // If the next row starts at or before this one, say both at 5 so the last is 4,
                  // zeroing the first forces a count of 0. This avoids an unsigned underflow in
                  // the subtraction below.
                  if (ulLastMethod < ulFirstMethod)
                     ulFirstMethod= 0;
               }
            }

            // 0 methods?
            ulMethodCount= ulFirstMethod == 0? 0: (ulLastMethod- ulFirstMethod+ 1);

            // Steps back after the look-ahead so the shared cursor is again on this row;
            // _LoadMethods, which Construct calls after _LoadFields, reads MethodList from it.
            cursor.Previous();
         }

         // create the methods
         _methods= new Methods(metadata, this, ulMethodCount, (ulMethodCount == 0? null: metadata.GetCursor(MetadataTables.Method, ulFirstMethod)), (ulMethodCount == 0? null: metadata.GetCursor(MetadataTables.MethodPtr, ulFirstMethod)));
      }

      /// <summary>
      /// Same range rule as _LoadMethods, applied to FieldList and the Field table. For example,
      /// FieldList 3 with the next row at 3 gives a count of 0.
      /// </summary>
      protected void _LoadFields(Metadata metadata, MetadataTableCursor cursor)
      {
         uint ulFirstField= cursor.GetRid("FieldList");
         MetadataTableCursor cursorField= metadata.GetCursor(MetadataTables.Field);
         uint ulFieldCount= 0;

         if (cursorField != null)
         {
            // field count is either last Field defined in metadata, or first Field of next guy
            uint ulLastField= cursorField.Count;

            if (cursor.Next())
            {
               uint ulNextFirstField= cursor.GetRid("FieldList");

               if (ulNextFirstField != 0) // sometimes the next kid points to 0 :-/
               {
                  ulLastField= ulNextFirstField- 1;

                  if (ulLastField < ulFirstField)
                     ulFirstField= 0;
               }
            }

            // 0 fields?
            ulFieldCount= ulFirstField == 0? 0: (ulLastField- ulFirstField+ 1);

            cursor.Previous();
         }

         // create the fields
         _fields= new Fields(this, TypeDefs, TypeDefs.Assembly.TypeRefs, TypeDefs.Assembly.ClrHeader.Metadata.TypeSpecs, ulFieldCount, metadata.StringsHeap, metadata.BlobHeap, (ulFieldCount == 0? null: metadata.GetCursor(MetadataTables.Field, ulFirstField)), (ulFieldCount == 0? null: metadata.GetCursor(MetadataTables.FieldPtr, ulFirstField)));
      }

      /// <summary>
      /// Writes the row from the current Rids of the base and of the first field and method. Those
      /// Rids must already be assigned, as TypeDefs.AssignRids does. ulNextField and ulNextMethod
      /// are used when this type has no fields or methods, so its list column points where the next
      /// run begins and the previous row's range still ends correctly.
      /// </summary>
      public void Write
         (
         MetadataTableLayout layout, 
         uint ulNextField, 
         uint ulNextMethod, 
         StringHeap heapStrings,
         TypeSpecs typespecs,
         System.IO.BinaryWriter writer
         )
      {
         // extends
         CodedToken token;
         
         if (_typedefExtends != null)
         {
            // The base's current Rid is encoded, so a base renumbered after this point would be
            // written with its old position.
            token= new CodedToken(_typedefExtends.Rid, MetadataTables.TypeDef, CodedTokenTypes.TypeDefOrRef);
         }
         else
         {
            if (_typerefExtends != null)
            {
               token= new CodedToken(_typerefExtends.Rid, MetadataTables.TypeRef, CodedTokenTypes.TypeDefOrRef);
            }
            else
            {
               if (_typespecExtends != null)
               {
                  // Insert returns the Rid the TypeSpec will have in the output table, and that
                  // Rid is encoded here.
                  token= new CodedToken(typespecs.Insert(_typespecExtends, true), MetadataTables.TypeSpec, CodedTokenTypes.TypeDefOrRef);
               }
               else
               {
                  // A default token stands for a type with no base.
                  token= new CodedToken();
               }
            }
         }

         // The column order must match the layout: Flags, Name, Namespace, Extends, FieldList,
         // MethodList. Name and namespace are written as offsets returned by the string heap.
         object[] data= 
         {
            _attrib.Flags,
            heapStrings.InsertString(_sName),
            heapStrings.InsertString(_sNamespace),
            token,
            (_fields.Count == 0? ulNextField: _fields.GetField(0).Rid),
            (_methods.Count == 0? ulNextMethod: _methods.GetMethod(0).Rid),
         };

         layout.WriteRow(data, writer);
      }
   }
}
