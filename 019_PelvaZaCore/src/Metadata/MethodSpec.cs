/*
 * Holds one generic method instantiation: the generic method, given either as a definition or as a
 * member reference, plus the type arguments parsed from a signature blob. At most one of the two
 * method fields is set, since each property setter clears the other. Equality is structural,
 * comparing names, signatures and arguments, so equivalent specs can be merged as hash keys.
 */
using System;
using ElementTypes = PelvaZa.Core.Metadata.ElementType.ElementTypes;
namespace PelvaZa.Core.Metadata
{
  public class MethodSpec : IMarkable
  {

    protected Method _method;
    protected MemberRef _memberref;
    Instantiation _inst;
    /// <summary>
    /// Backs Mark; nothing in this class reads it.
    /// </summary>
    byte _bMark;

    public Method Method
    {
      get
      {
        return _method;
      }
      set
      {
        _method = value;
        _memberref = null;
      }
    }
    public MemberRef MemberRef
    {
      get
      {
        return _memberref;
      }
      set
      {
        _memberref = value;
        // Setting a reference clears any definition so the two never both apply.
        _method = null;
      }
    }
    public Instantiation Instantiation
    {
      get
      {
        return _inst;
      }
      set
      {
        _inst = value;
      }
    }
    public byte Mark
    {
      get
      {
        return _bMark;
      }
      set
      {
        _bMark = value;
      }
    }

    public MethodSpec(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, object oMethod, byte[] abInstantiation)
    {
      // An object of any other type leaves both method fields null.
      if (oMethod is Method)
        _method = (Method)oMethod;
      else if (oMethod is MemberRef)
        _memberref = (MemberRef)oMethod;

      // The instantiation is parsed from the raw blob bytes with the given type tables at
      // construction.
      _inst = new Instantiation(typedefs, typerefs, typespecs, abInstantiation);
    }

    public bool IsEquivalent(MethodSpec methodspec)
    {
      string sFullName;
      Signature sig;
      // Each side takes its name and signature from whichever of definition or reference it holds,
      // so a Method and a MemberRef naming the same method can compare equal.
      if (_method != null)
      {
        sFullName = _method.FullName;
        sig = _method.MethodSig;
      }
      else
      {
        sFullName = _memberref.FullName;
        sig = _memberref.MethodSig;
      }
      string sOtherFullName;
      Signature sigOther;
      if (methodspec._method != null)
      {
        sOtherFullName = methodspec._method.FullName;
        sigOther = methodspec._method.MethodSig;
      }
      else
      {
        sOtherFullName = methodspec._memberref.FullName;
        sigOther = methodspec._memberref.MethodSig;
      }

      if (sFullName != sOtherFullName)
        return false;

      // Signatures must either both be null or both be present and equivalent.
      if (sig != null && sigOther == null)
        return false;
      if (sig == null && sigOther != null)
        return false;
      if (sig != null && !sig.IsEquivalent(sigOther))
        return false;

      // Type arguments are compared by count, then position by position; the same method
      // instantiated with int and with string matches on name and signature but fails at index 0.
      if (Instantiation.Params.Count != methodspec.Instantiation.Params.Count)
        return false;

      for (int i = 0; i < Instantiation.Params.Count; i++)
      {
        if (!Instantiation.Params[i].IsEquivalent(methodspec.Instantiation.Params[i]))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Consistent with IsEquivalent: equal specs share a name and equivalent arguments. The full
    /// name is hashed for both a Method and a MemberRef.
    /// </summary>
    public override int GetHashCode()
    {
      int iHashCode = 0;
      if (_method != null)
        iHashCode += _method.FullName.GetHashCode();
      else if (_memberref != null && _memberref.FullName != null)
        iHashCode += _memberref.FullName.GetHashCode();

      // Argument hashes are summed, so their order does not change the hash; specs differing only
      // in argument order collide but are still told apart by IsEquivalent.
      foreach (Type type in Instantiation.Params)
      {
        iHashCode += type.GetHashCode();
      }

      return iHashCode;
    }

    public override bool Equals(object obj)
    {
      // Anything that is not a MethodSpec, including null, is unequal.
      if (!(obj is MethodSpec))
        return false;

      return IsEquivalent((MethodSpec)obj);
    }

  }

}
