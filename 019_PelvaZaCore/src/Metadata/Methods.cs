using System;
using System.Collections;
using RvaArrayEntry = System.Collections.Generic.KeyValuePair<uint, object>;
namespace PelvaZa.Core.Metadata
{
  /// <summary>
  /// An object representing a collection of methods.
  /// </summary>
  public class Methods : IEnumerable
  {


    protected ArrayList _amethods;
    protected TypeDef _typedef;


    public TypeDef TypeDef
    {
      get
      {
        return _typedef;
      }
      set
      {
        _typedef = value;
      }
    }

    public IEnumerator GetEnumerator()
    {
      return _amethods.GetEnumerator();
    }

    /// <summary>
    /// Returns the count of methods
		/// </summary>
    public uint Count
    {
      get
      {
        return (uint)_amethods.Count;
      }
    }

    /// <summary>
    /// Returns the specified method.
    /// </summary>
    public Method GetMethod(int i)
    {
      return (Method)_amethods[i];
    }

    /// <summary>
    /// Returns the method with the specified name, or null if not found.
    /// </summary>
    public Method GetMethod(string sName)
    {

      foreach (Method method in _amethods)
      {
        if (method.Name == sName)
          return method;
      }

      return null;

    }

    /// <summary>
    /// Match member ref to method, return null if not found.
    /// </summary>
    public Method MatchMemberRef(MemberRef memberref, int iGenericArgs)
    {
      foreach (Method method in _amethods)
      {
        if (method.Name == memberref.Name
          && memberref.MethodSig != null 
          && method.MethodSig.IsEquivalent(memberref.MethodSig))
        {
          // -1 means any generic arity matches; otherwise the first method with equal name,
          // signature and arity is returned.
          if (iGenericArgs == -1)
            return method;

          if (method.GenericArgCount == iGenericArgs)
            return method;
        }
      }

      return null;
    }

    /// <summary>
    /// Match member ref to method, return null if not found.
    /// </summary>
    public Method MatchMemberRef(MemberRef memberref)
    {
      return this.MatchMemberRef(memberref, -1);
    }

    /// <summary>
    /// Returns the specified param or null if not found.
    /// </summary>
    public Param GetParam(uint ulRid)
    {
      foreach (Method method in _amethods)
      {
        foreach (Param param in method.Params)
        {
          if (param.Rid == ulRid)
            return param;
        }
      }

      return null;
    }

    /// <summary>
    /// Reads ulMethodCount consecutive Method rows for one type. When a MethodPtr table is present,
    /// each logical row is redirected through it, so the cursor seeks to the pointed-to row and the
    /// pointer cursor is the one advanced.
    /// </summary>
    public Methods(Metadata metadata, TypeDef typedef, uint ulMethodCount, MetadataTableCursor cursor, MetadataTableCursor cursorPtr)
    {
      _typedef = typedef;
      _amethods = new ArrayList();

      while (ulMethodCount > 0)
      {
        if (cursorPtr != null)
          cursor.Seek(cursorPtr.GetRid("Ptr"));

        Method method = new Method(metadata, this, cursor);
        // Rid is taken after the constructor has read the row and before Next, so it is the
        // physical row the data came from, not the logical position.
        method.Rid = cursor.Position;
        // Indexed before Add; the index sees the method while its Methods owner is still unset.
        _typedef.TypeDefs.Assembly.Idx.IndexMethod(method);
        this.Add(method);

        ulMethodCount--;

        if (cursorPtr != null)
          cursorPtr.Next();
        else
          cursor.Next();
      }

    }

    /// <summary>
    /// Must walk rows in the same order and with the same Ptr indirection as the constructor,
    /// because method i is paired with the i-th row read here.
    /// </summary>
    public void LoadMethodBodies(Assembly assembly, TypeDefs typedefs, BlobHeap heapUserStrings, 
      StandAloneSig standalonesig, TypeSpecs typespecs, MethodSpecs methodspecs, Images.PE.PE pe, 
      MetadataTableCursor cursor, MetadataTableCursor cursorPtr, ArrayList aMethodStarts)
    {

      for (int i = 0; i < _amethods.Count; i++)
      {
        Method method = (Method)_amethods[i];

        if (cursorPtr != null)
          cursor.Seek(cursorPtr.GetRid("Ptr"));


        // An RVA of zero means the method has no body, such as abstract or extern methods, so
        // MethodBody is cleared.
        if (cursor.GetUInt32("RVA") != 0)
        {
          method.SourceRva = cursor.GetUInt32("RVA");
          // Native methods keep only SourceRva; ResolveNativeMethods later maps it to a section
          // and offset.
          if (!method.Native)
          {
            method.MethodBody = new MethodBody(assembly, method, heapUserStrings, standalonesig, typespecs, methodspecs, pe, 
              cursor.GetUInt32("RVA"));
          }
        }
        else
          method.MethodBody = null;

        if (cursorPtr != null)
          cursorPtr.Next();
        else
          cursor.Next();
      }

    }

    /// <summary>
    /// Associate native method bodies
    /// </summary>
    public void ResolveNativeMethods(Images.PE.PE pe)
    {
      foreach (Method method in _amethods)
      {
        if (method.Native)
        {
          Images.PE.Section section = pe.Sections.FindSectionForRva(method.SourceRva);
          if (section != null)
          {
            // Offset within the section, e.g. SourceRva 0x2050 in a section at RVA 0x2000 gives
            // 0x50. Methods whose RVA falls in no section are left unmapped.
            uint ulOffset = method.SourceRva - section.RVA;
            method.NativeBodySection = section;
            method.NativeBodyOffset = ulOffset;
          }
        }
      }
    }

    /// <summary>
    /// Sets the back-reference, so a method belongs to the last collection it was added to.
    /// </summary>
    public void Add(Method method)
    {
      method.Methods = this;
      _amethods.Add(method);
    }

    public void Write(ArrayList aParamListStarts, ref int iNextStart, uint ulTotalParams, MetadataTableLayout layout, 
      Hashtable hashMethods, StringHeap heapStrings, BlobHeap heapBlobs, TypeSpecs typespecs, Images.PE.Section section)
    {
      foreach (Method method in _amethods)
      {
        method.Write(aParamListStarts, ref iNextStart, ulTotalParams, layout, hashMethods, 
          heapStrings, heapBlobs, typespecs, section);
      }
    }

    /// <summary>
    /// Locates next method RVA
    /// </summary>
    protected uint _LocateNextRva(uint ulRva, ArrayList aMethodStarts)
    {

      // BinarySearch returns a negative complement when ulRva is absent, which is turned back into
      // the index of the first larger start. When present, the loop skips every equal entry to reach
      // the first larger start; zero is returned if no larger start exists.
      int i = aMethodStarts.BinarySearch(ulRva);
      if (i < 0)
        i = ~i;
      for (; i < aMethodStarts.Count && (uint)aMethodStarts[i] == ulRva; i++) ;
      return i < aMethodStarts.Count ? (uint)aMethodStarts[i] : 0;
    }


  }

}
