/*
 * Rewrites a path by swapping a leading source prefix for a target prefix. Both prefixes and every
 * input pass through the same canonicalizing step, which only turns null into an empty string.
 */
using System;

namespace PelvaZa.Config
{
  public class PathMapping
  {
    #region Instance variables
    protected string _sSource;
    protected string _sTarget;
    #endregion

    #region Properties

    public string Source
    {
      get
      {
        return _sSource;
      }
    }

    public string Target
    {
      get
      {
        return _sTarget;
      }
    }
    #endregion


    public PathMapping(string sSource, string sTarget)
    {
      _sSource = _CanonicalizePath(sSource);
      _sTarget = _CanonicalizePath(sTarget);
    }

    /// <summary>
    /// The prefix test ignores case. For example, source C:\Foo and target D:\Bar turn c:\foo\a.txt
    /// into D:\Bar\a.txt.
    /// </summary>
    public string Apply(string s)
    {
      s = _CanonicalizePath(s);
      try
      {
        if (s.IndexOf(_sSource, StringComparison.InvariantCultureIgnoreCase) != 0)
          return s;

        return _sTarget + s.Substring(_sSource.Length);
      }
      catch (Exception)
      {
      }
      return s;
    }

    protected string _CanonicalizePath(string s)
    {
      if (s == null || s.Length == 0)
        return "";

      return s;
    }
  }
}
