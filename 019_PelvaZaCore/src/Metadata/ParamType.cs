/*
 * Models one parameter or return type from a method signature: any leading custom modifiers, then
 * a type. The reading constructor parses these from a signature stream, and Write serializes them
 * back in the same order. ParamTypeList collects such entries for a signature together with a
 * sentinel position.
 */
using System;
using System.Collections;
using System.IO;
namespace PelvaZa.Core.Metadata
{
  public class ParamType
  {
    protected bool _fRetType;
    protected Type _type;
    protected CustomModList _custommods;

    public bool RetType
    {
      get
      {
        return _fRetType;
      }
      set
      {
        _fRetType = value;
      }
    }

    public Type Type
    {
      get
      {
        return _type;
      }
      set
      {
        _type = value;
      }
    }

    public CustomModList CustomMods
    {
      get
      {
        return _custommods;
      }
    }

    public ParamType(bool fRetType)
    {
      _fRetType = fRetType;
      // Without signature data the type defaults to void.
      _type = new Type(ElementType.ElementTypes.Void);
      _custommods = new CustomModList();
    }

    public ParamType(Type t, bool fRetType)
    {
      _fRetType = fRetType;
      _type = t;
      _custommods = new CustomModList();
    }

    public ParamType(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs,
      BinaryReader reader, bool fRetType) : this(fRetType)
    {
      // custommod
      while (CustomMod.PeekCustomMod(reader))
      {
        _custommods.Insert(new CustomMod(typedefs, typerefs, typespecs, reader));
      }

      // elemtype
      byte bElementType = reader.ReadByte();
      // Element type 0x01 is void; for a return type the parse ends here, consuming no further
      // bytes.
      if (bElementType == 0x01)
      {
        // void is only valid as a return type
        if (fRetType)
        {
          _type = new Type(ElementType.ElementTypes.Void);
          return;
        }
        throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
      }

      // Any other element type is un-read by one byte, so the Type constructor reads the element
      // type itself.
      reader.BaseStream.Seek(-1, SeekOrigin.Current);
      _type = new Type(typedefs, typerefs, typespecs, reader);
    }

    public void Write(TypeSpecs typespecs, BinaryWriter writer)
    {
      // CustomMods
      foreach (CustomMod cmod in _custommods)
      {
        cmod.Write(typespecs, writer);
      }

      _type.Write(typespecs, writer);
    }


    public bool IsEquivalent(ParamType pt)
    {
      return IsEquivalent(pt, null, null, null, null);
    }

    public bool IsEquivalent(ParamType pt, TypeList typesClassThis, TypeList typesMethodThis, TypeList typesClass, TypeList typesMethod)
    {
      // The return-type flag must match, but only the number of custom modifiers is compared, not
      // the modifiers themselves.
      if (_fRetType != pt._fRetType || this.CustomMods.Count != pt.CustomMods.Count)
        return false;

      // The four type lists pass unchanged to the type comparison; the one-argument overload
      // passes null for all of them.
      if (!_type.IsEquivalent(pt._type, typesClassThis, typesMethodThis, typesClass, typesMethod))
        return false;

      return true;
    }

    public override bool Equals(object obj)
    {
      return IsEquivalent((ParamType) obj);
    }

    public override int GetHashCode()
    {
      // Hashes the type only, so entries that differ in custom modifiers or in the return flag can
      // share a hash.
      return _type.GetHashCode();
    }

  }
  public class ParamTypeList : IEnumerable
  {
    protected ArrayList _aParams;
    /// <summary>
    /// Starts at -1; this class only stores the value for callers.
    /// </summary>
    protected int _iSentinel;

    public int Sentinel
    {
      get
      {
        return _iSentinel;
      }
      set
      {
        _iSentinel = value;
      }
    }


    public virtual ParamType this[int i]
    {
      get
      {
        return (ParamType)_aParams[i];
      }
      set
      {
        // The setter replaces an existing entry and cannot extend the list.
        _aParams[i] = value;
      }
    }

    public int Count
    {
      get
      {
        return _aParams.Count;
      }
    }

    public ParamTypeList()
    {
      _aParams = new ArrayList();
      _iSentinel = -1;
    }

    public void Insert(ParamType param)
    {
      _aParams.Add(param);
    }

    public IEnumerator GetEnumerator()
    {
      return _aParams.GetEnumerator();
    }
  }
}
