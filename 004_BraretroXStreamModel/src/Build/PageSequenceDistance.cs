/*
 * Computes the Jaccard distance between the distinct page sets of two sequences: one minus the
 * shared count over the union count.
 */
namespace Braretro.XStream.Model.Build
{
  using System.Collections.Generic;
  using Braretro.XStream.Model.Assets;

  public class PageSequenceDistance
  {
    public static double JaccardDistance(PageSequence s1, PageSequence s2)
    {
      Dictionary<int, bool> dict = new Dictionary<int, bool>();
      int iIntersectionCount = 0;

      for (int i = 0; i < s1.Length; ++i)
      {
        if (!dict.ContainsKey(s1[i]))
        {
          dict[s1[i]] = true;

          if (s2.ContainsPage(s1[i]))
          {
            ++iIntersectionCount;
          }
        }
      }

      for (int i = 0; i < s2.Length; ++i)
      {
        dict[s2[i]] = true;
      }

      if (dict.Count == 0)
      {
        return 0.0;
      }

      // Example: [1, 2, 2, 3] and [2, 3, 4] share 2 of 4 distinct pages, giving 0.5. Two empty
      // sequences give 0.
      return 1.0 - (iIntersectionCount / (double)dict.Count);
    }
  }
}
