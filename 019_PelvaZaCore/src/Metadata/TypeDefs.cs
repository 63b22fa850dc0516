namespace PelvaZa.Core.Metadata
{
   using System;
   using System.Collections;
   using PelvaZa.Core.Images.PE;

   // collection of TypeDefs
   public class TypeDefs : IEnumerable
   {
      // the assembly we deliver types for
      protected Assembly _assembly;

      // all our types go here
      protected ArrayList _atypedef;

      public Assembly Assembly
      {
         get
         {
            return _assembly;
         }
      }

      public IEnumerator GetEnumerator()
      {
         return _atypedef.GetEnumerator();
      }

      public uint Count
      {
         get
         {
            return (uint) _atypedef.Count;
         }
      }

      /// <summary>
      /// A TypeDef is indexed by rid at once, but by name only if already constructed, since its
      /// namespace may still change.
      /// </summary>
      public void Insert(TypeDef typedef)
      {
         typedef.TypeDefs= this;

         // index this type regardless of if it's been constructed
         _assembly.Idx.IndexTypeDef(typedef);

         if (typedef.Constructed)
            _assembly.Idx.IndexTypeDefName(typedef);

         _atypedef.Add(typedef);
      }

      public void Remove(TypeDef t)
      {
         // Contains check keeps removal of an absent type a no-op.
         if (_atypedef.Contains(t))
            _atypedef.Remove(t);
      }

      public TypeDefs(Assembly assembly) 
      {
         _assembly= assembly;
         _atypedef= new ArrayList();
      }

      /// <summary>
      /// Order matters: all rows are read, nesting applied, then TypeSpecs and StandAloneSig built
      /// before Construct, and MethodSpecs built before method bodies load.
      /// </summary>
      public TypeDefs(Assembly assembly, Metadata metadata, bool fMetadataOnly, PEStatusDelegate status) : this(assembly)
      {
         MetadataTableCursor cursor= metadata.GetCursor(MetadataTables.TypeDef);

         // No TypeDef table means an empty collection.
         if (cursor == null)
            return;

         for (; !cursor.EOF; cursor.Next())
            Insert(new TypeDef(this, metadata, cursor));

         // apply any nested class settings
         NestedClasses.ApplyNestedClasses(assembly, metadata);

         // do we actually want to load the code?
         if (!fMetadataOnly)
         {
            // we need the typespec table to create the typedefs properly
            metadata.TypeSpecs= new TypeSpecs(this, assembly.TypeRefs, metadata);

            // we need the standalonesig table loaded before we load methods which reference it
            metadata.StandAloneSig= new StandAloneSig(this, assembly.TypeRefs, assembly.ClrHeader.Metadata.TypeSpecs, metadata);

            // Each type reports twice, once when constructed and once when its bodies load, so the
            // quantum is twice the type count.
            uint ulStatusQuantum= (uint)(2 * _atypedef.Count);

            // construct the typedefs
            foreach (TypeDef typedef in _atypedef)
            {
               typedef.Construct(metadata, cursor);

               if (status != null)
                  status(typedef, ulStatusQuantum);
            }

            // we need the methodspec table to create the methods properly
            metadata.MethodSpecs= new MethodSpecs(this, assembly.TypeRefs, assembly.ClrHeader.Metadata.TypeSpecs, assembly.MemberRefs, metadata);

            MetadataTableCursor cursorMethod= metadata.GetCursor(MetadataTables.Method);
            MetadataTableCursor cursorMethodPtr= metadata.GetCursor(MetadataTables.MethodPtr);

            // The method cursor is rewound because LoadMethodBodies reads it in order across all
            // types.
            if (cursorMethod != null)
               cursorMethod.Reset();

            // load the methods bodies (code and locals)
            foreach (TypeDef typedef in _atypedef)
            {
               typedef.Methods.LoadMethodBodies
               (
                  assembly,
                  this,
                  metadata.USHeap,
                  metadata.StandAloneSig,
                  metadata.TypeSpecs,
                  metadata.MethodSpecs,
                  assembly.ClrHeader.PortableExecutable,
                  cursorMethod, 
                  cursorMethodPtr,
                  null
               );

               if (status != null)
                  status(typedef, ulStatusQuantum);
            }
         }
      }

      public Event LookupEvent(uint ulRid)
      {
         return _assembly.Idx.LookupEvent(ulRid);
      }

      public Field LookupField(uint ulRid)
      {
         return _assembly.Idx.LookupField(ulRid);
      }

      public Method GetMethod(String s)
      {
         foreach (TypeDef typedef in _atypedef)
         {
            foreach (Method method in typedef.Methods)
            {
               if (method.FullName == s)
                  return method;
            }
         }

         return null;
      }

      public Method LookupMethod(uint ulRid)
      {
         return _assembly.Idx.LookupMethod(ulRid);
      }

      public Property LookupProperty(uint ulRid)
      {
         return _assembly.Idx.LookupProperty(ulRid);
      }

      public Param LookupParam(uint ulRid)
      {
         return _assembly.Idx.LookupParam(ulRid);
      }

      public GenericParam LookupGenericParam(uint ulRid)
      {
         return _assembly.Idx.LookupGenericParam(ulRid);
      }

      public TypeDef GetTypeDef(uint ulRid)
      {
         return _assembly.Idx.LookupTypeDef(ulRid);
      }

      public TypeDef GetTypeDef(String sName)
      {
         if (sName == null)
            return null;

         return _assembly.Idx.LookupTypeDef(sName);
      }

      public TypeDef MatchTypeRef(TypeRef typeref)
      {
         return _assembly.Idx.LookupTypeDef(typeref.FullName);
      }

      public Param GetParam(uint ulRid)
      {
         return _assembly.Idx.LookupParam(ulRid);
      }

      public Property GetProperty(uint ulRid)
      {
         return _assembly.Idx.LookupProperty(ulRid);
      }

      public uint GetEventCount()
      {
         uint ulEventCount= 0;

         foreach (TypeDef typedef in _atypedef)
            ulEventCount+= typedef.Events.Count;

         return ulEventCount;
      }

      public uint GetFieldCount()
      {
         uint ulFieldCount= 0;

         foreach (TypeDef typedef in _atypedef)
            ulFieldCount+= typedef.Fields.Count;

         return ulFieldCount;
      }

      public uint GetMethodCount()
      {
         uint ulMethodCount= 0;

         foreach (TypeDef typedef in _atypedef)
            ulMethodCount+= typedef.Methods.Count;

         return ulMethodCount;
      }

      public uint GetParamCount()
      {
         uint ulParamCount= 0;

         foreach (TypeDef typedef in _atypedef)
         {
            foreach (Method method in typedef.Methods)
            ulParamCount+= method.Params.Count;
         }

         return ulParamCount;
      }

      public uint GetPropertyCount()
      {
         uint ulPropertyCount= 0;

         foreach (TypeDef typedef in _atypedef)
            ulPropertyCount+= typedef.Properties.Count;

         return ulPropertyCount;
      }

      /// <summary>
      /// Every child table is numbered in one pass in typedef order, so each type's fields,
      /// methods, params, events and properties form a contiguous run starting at 1.
      /// </summary>
      public void AssignRids()
      {
         uint ulRid= 1;
         uint ulFieldRid= 1;
         uint ulMethodRid= 1;
         uint ulParamRid= 1;
         uint ulEventRid= 1;
         uint ulPropertyRid= 1;

         // must do rid assignment in hierarchical order (subclasses/superclass dependencies)
         _SortTypeDefs();

         // assign typedef rids

         // we also assign method, field, param rids, and generic param rids (in ascending typedef order)
         foreach (TypeDef typedef in _atypedef)
         {
            typedef.Rid= ulRid++;

            foreach (Event ev in typedef.Events)
               ev.Rid= ulEventRid++;

            foreach (Field field in typedef.Fields)
               field.Rid= ulFieldRid++;

            foreach (Method method in typedef.Methods)
            {
               method.Rid= ulMethodRid++;

               foreach (Param p in method.Params)
                  p.Rid= ulParamRid++;
            }

            foreach (Property ps in typedef.Properties)
               ps.Rid= ulPropertyRid++;
         }

         // Done last because generic param order keys on the typedef and method rids just given.
         _SortGenericParams();
      }

      /// <summary>
      /// The offset lists hold the first field and method rid of every type that owns any,
      /// ascending because rids were assigned in this order.
      /// </summary>
      public void Write(MetadataTableLayout layout, StringHeap heapStrings, TypeSpecs typespecs, System.IO.BinaryWriter writer)
      {
         // build a table of rids for every field and method startpoint to help write index columns for type defs

         ArrayList aulOffsetsField= new ArrayList(); // so we can mark the entry in the table which first uses the field
         ArrayList aulOffsetsMethod= new ArrayList();  // so we can mark the entry in the table which first uses the method

         foreach (TypeDef typedef in _atypedef)
         {
            if (!(typedef.Fields.Count == 0))
               aulOffsetsField.Add(typedef.Fields.GetField(0).Rid);

            if (!(typedef.Methods.Count == 0))         
               aulOffsetsMethod.Add(typedef.Methods.GetMethod(0).Rid);
         }

            // write the typedef table rows

         uint ulFieldCount= GetFieldCount();
         uint ulMethodCount= GetMethodCount();

         int iField= 0;
         int iMethod= 0;

         foreach (TypeDef typedef in _atypedef)
         {
            if (!(typedef.Fields.Count == 0))
            {
               // Advances past this type's own start so the entry left is the next owning type's
               // start; with none left, count plus one marks the table end.
               while (iField < aulOffsetsField.Count && typedef.Fields.GetField(0).Rid >= (uint)aulOffsetsField[iField])
                  ++iField;
            }

            if (!(typedef.Methods.Count == 0))
            {
               while (iMethod < aulOffsetsMethod.Count && typedef.Methods.GetMethod(0).Rid >= (uint)aulOffsetsMethod[iMethod])
                  ++iMethod;
            }

            typedef.Write
            (
               layout, 

               (iField < aulOffsetsField.Count? (uint)aulOffsetsField[iField]: ulFieldCount+ 1),
               (iMethod < aulOffsetsMethod.Count? (uint)aulOffsetsMethod[iMethod]: ulMethodCount+ 1),

               heapStrings,
               typespecs,
               writer
            );
         }
      }

      public void WriteFields(MetadataTableLayout layout, StringHeap heapStrings, BlobHeap heapBlobs, TypeSpecs typespecs, System.IO.BinaryWriter writer)
      {
         foreach (TypeDef typedef in _atypedef)
            typedef.Fields.Write(layout, heapStrings, heapBlobs, typespecs, writer);
      }

      public void WriteMethods(MetadataTableLayout layout, StringHeap heapStrings, BlobHeap heapBlobs, TypeSpecs typespecs, Hashtable hashMethods, Section section)
      {
         // build a table of rids for every field and method startpoint to help write index columns for type defs

         ArrayList aulOffsetsParam= new ArrayList(); // so we can mark the entry in the table which first uses the param
         uint ulParams= 0;

         foreach (TypeDef typedef in _atypedef)
         {
            foreach (Method method in typedef.Methods)
            {
               if (!(method.Params.Count == 0))
               {
                  aulOffsetsParam.Add(method.Params.GetParam(0).Rid);
                  ulParams+= method.Params.Count;
               }
            }
         }

         int i= 0;

         foreach (TypeDef typedef in _atypedef)
            typedef.Methods.Write(aulOffsetsParam, ref i, ulParams, layout, hashMethods, heapStrings, heapBlobs, typespecs, section);
      }

      public void WriteParams(MetadataTableLayout layout, StringHeap heapStrings, System.IO.BinaryWriter writer)
      {
         foreach (TypeDef typedef in _atypedef)
         {
            foreach (Method method in typedef.Methods)
               method.Params.Write(layout, heapStrings, writer);
         }
      }

      /// <summary>
      /// Repeats until a full pass makes no swap: types with no base and no enclosing class move to
      /// the front in order, and an enclosing class is swapped before its nested type.
      /// </summary>
      protected void _SortTypeDefs()
      {
         uint i;

         // assign unsorted rids
         for (i= 0; i < _atypedef.Count; i++)
            ((TypeDef)_atypedef[(int)i]).Rid= i+ 1;

         bool fPass;

         do
         {
            fPass= false;

            int iBase= -1;
            bool fBreak= false;

            for (i= 0; i < _atypedef.Count; i++)
            {
               TypeDef t= (TypeDef)_atypedef[(int)i];

               // get base types first
               if (t.ExtendsTypeDef == null && t.ExtendsTypeRef == null && t.ExtendsTypeSpec == null && t.EnclosingClass == null)
               {
                  // fBreak records a non-root type seen earlier, so a later root is swapped
                  // forward to just after the last root.
                  if (i > (iBase))
                  {
                     if (fBreak)
                     {
                        _SwapTypeDef(i, (uint)iBase+ 1);
                        fPass= true;
                     }

                     iBase++;
                  }
               }
               else
               {
                  fBreak= true;

                  // if an enclosing class appears AFTER its kid, we need to swap them
                  if (t.EnclosingClass != null && t.EnclosingClass.Rid > t.Rid)
                  {
                     // Rids equal list position plus one here, so rid minus one is the list index.
                     _SwapTypeDef(t.Rid- 1, t.EnclosingClass.Rid- 1);
                     fPass= true;
                  }
               }
            }

         } while (fPass);
      }

      /// <summary>
      /// Swapped entries get rids matching their new positions, keeping rid and index in step for
      /// _SortTypeDefs.
      /// </summary>
      protected internal void _SwapTypeDef(uint i, uint j)
      {
         TypeDef temp= (TypeDef)_atypedef[(int)i];
      
         _atypedef[(int)i]= _atypedef[(int)j];
         _atypedef[(int)j]= temp;

         ((TypeDef)_atypedef[(int)i]).Rid= i+ 1;
         ((TypeDef)_atypedef[(int)j]).Rid= j+ 1;
      }

      /// <summary>
      /// Generic params are sorted by owner coded token then Number, and given rids 1..n in that
      /// order; Row holds the index into aGenericParams so each entry maps back to its param.
      /// </summary>
      protected void _SortGenericParams()
      {
         uint ulIndex= 0;
         ArrayList aGenericParamSort= new ArrayList();
         ArrayList aGenericParams= new ArrayList();

         // construct an array of MetadataSortEntry's (deferred sort)
         // each entry has a 'Row' pointing to the generic param
         // and the 'Row' of a generic param is simply the position in the table (1-based!)

         // then sort the table using the SortTable
         // assign new increasing rids to the generic params in order
      
         foreach (TypeDef typedef in _atypedef)
         {
            foreach (GenericParam genericparam in typedef.GenericParams)
            {
               aGenericParamSort.Add(new MetadataSortEntry(new CodedToken(typedef.Rid, MetadataTables.TypeDef, CodedTokenTypes.TypeOrMethodDef).GetUInt32(), (uint)genericparam.Number, ulIndex));
               aGenericParams.Add(genericparam);
               ulIndex++;
            }

            foreach (Method method in typedef.Methods)
            {
               foreach (GenericParam genericparam in method.GenericParams)
               {
                  aGenericParamSort.Add(new MetadataSortEntry(new CodedToken(method.Rid, MetadataTables.Method, CodedTokenTypes.TypeOrMethodDef).GetUInt32(), (uint)genericparam.Number, ulIndex));
                  aGenericParams.Add(genericparam);
                  ulIndex++;
               }
            }
         }

         // sort the table
         aGenericParamSort.Sort();

         // assign increasing rids in the new sort order
         for (int i= 0; i < aGenericParamSort.Count; i++)
         {
            MetadataSortEntry mse= (MetadataSortEntry)aGenericParamSort[i];
            GenericParam gp= (GenericParam)aGenericParams[(int)mse.Row];

            gp.Rid= (uint)i+ 1;
         }
      }

      /// <summary>
      /// Collects the known start and end RVAs in the image, sorted ascending; duplicates are kept.
      /// </summary>
      protected ArrayList _BuildMethodStarts(MetadataTableCursor cursor, Images.PE.PE pe)
      {
         // build a list of all valid sections of code (majority of the code...)
         ArrayList arva= new ArrayList();

         if (cursor == null)
            return arva;

         // if the metadata includes a method table, start off with the method RVAs
         for (; !cursor.EOF; cursor.Next())
         {
            // RVA 0 means a method with no body, so it is left out.
            if (cursor.GetUInt32("RVA") != 0)
               arva.Add(cursor.GetUInt32("RVA"));
         }

         // now pickup the static initialization values for any tables pointed to
         // by constant fields
         foreach (SectionHeader sectionheader in pe.SectionHeaders)
         {
            arva.Add(sectionheader.VirtualAddress);
            // Both section start and end go in so the last item in a section is bounded.
            arva.Add(sectionheader.VirtualAddress+ sectionheader.SizeOfRawData);
         }

         arva.Add(pe.GetDataDirectoryEntry(Images.PE.PEDataDirectoryEntry.StandardHeaders.ClrHeader).VirtualAddress);
         arva.Add(_assembly.ClrHeader.MetadataEntry.VirtualAddress);

         foreach (ManifestResource resource in _assembly.ManifestResources)
            arva.Add(resource.SourceRva);

         foreach (TypeDef typedef in _assembly.TypeDefs)
         {
            foreach (Field field in typedef.Fields)
            {    
               if (field.Value != null)
                  arva.Add(field.Value.ReadRva);
            }
         }

         // sort table in assending RVA order
         arva.Sort();

         return arva;
      }
   }
}
