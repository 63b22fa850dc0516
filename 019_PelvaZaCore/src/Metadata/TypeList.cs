namespace PelvaZa.Core.Metadata
{
   using System;
   using System.Collections;

   // a collection of Type items (the parent of who knows how many Types in an assembly's instructions)
   public class TypeList : IEnumerable
   {
      // our collection of types
      protected ArrayList _aTypes;

      public uint Count
      {
         get
         {
            return (uint)_aTypes.Count;
         }
      }

      public Type this[int i]
      {
         get
         {
            return (Type)_aTypes[i];
         }
      }

      public TypeList()
      {
         _aTypes= new ArrayList();
      }

      public void Add(Type t)
      {
         _aTypes.Add(t);
      }

      public IEnumerator GetEnumerator()
      {
         return _aTypes.GetEnumerator();
      }
   }
}
