/*
 * Names an external module and carries its rid; two references are equal when their names match,
 * whatever their rids.
 */
namespace PelvaZa.Core.Metadata
{
  public class ModuleRef 
  {
    protected string _sName;
		protected uint _ulRid;

    public string Name
    {
      get
      {
        return _sName;
      }
      set
      {
        _sName = value;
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
        _ulRid = value;
      }
    }

    public ModuleRef(string sName)
    {
      _sName = sName;
    }

    public override bool Equals(object obj)
    {
      if (!(obj is ModuleRef))
        return false;

      return _sName == ((ModuleRef)obj)._sName;
    }

    public override int GetHashCode()
    {
      // A null name hashes to 0, consistent with Equals treating two null names as equal.
      if (_sName == null)
        return 0;
      return _sName.GetHashCode();
    }

  }
}
