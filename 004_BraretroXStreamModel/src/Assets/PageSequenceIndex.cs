/*
 * Groups the model's transitions by the first page of their page sequence, so callers can find the
 * transitions that may begin with a given page access.
 */
using System.Collections.Generic;

using Braretro.XStream.Model.Automata;

namespace Braretro.XStream.Model.Assets
{
  public class PageSequenceIndex
  {
    private Dictionary<long, List<Transition>> _dictPrefixes;

    public PageSequenceIndex(Model m)
    {
      _dictPrefixes = new Dictionary<long, List<Transition>>();

      foreach (Transition e in m.Transitions)
      {
        long lFirstPage = e.PageSequence.FirstPage;

        // Transitions whose FirstPage is below zero are left out of the index.
        if (lFirstPage < 0)
        {
          continue;
        }

        if (!_dictPrefixes.ContainsKey(lFirstPage))
        {
          _dictPrefixes[lFirstPage] = new List<Transition>();
        }

        _dictPrefixes[lFirstPage].Add(e);
      }
    }

    public IEnumerable<Transition> QueryPrefixes(long l)
    {
      if (!_dictPrefixes.ContainsKey(l))
      {
        // Returns null, not an empty list, for a page that no transition starts with.
        return null;
      }

      return _dictPrefixes[l];
    }

    public bool ContainsPrefix(long l)
    {
      return _dictPrefixes.ContainsKey(l);
    }

  }
}
