/*
 * Precomputes Jaccard distances between every pair of sequences and answers symmetric lookups.
 */
namespace Braretro.XStream.Model.Build
{
  using System;
  using System.Collections.Generic;
  using Braretro.XStream.Model.Assets;

  public class PageSequenceMetric
  {
    private List<List<double>> _llJaccardDistances;

    public PageSequenceMetric(IList<PageSequence> lSequences)
    {
      _llJaccardDistances = new List<List<double>>();

      // Row n holds distances to sequences n+1 onward, so n sequences store n(n−1)/2 values, and
      // row n's k-th entry belongs to sequence n+k+1.
      for (int n = 0; n < lSequences.Count; ++n)
      {
        List<double> lDistances = new List<double>();
        _llJaccardDistances.Add(lDistances);

        for (int m = n + 1; m < lSequences.Count; ++m)
        {
          lDistances.Add(PageSequenceDistance.JaccardDistance(lSequences[n], lSequences[m]));
        }
      }
    }

    public double GetDistance(int i, int j)
    {
      if (i == j)
      {
        return 0.0;
      }

      if (i > j)
      {
        Int32 iTemp = i;
        i = j;
        j = iTemp;
      }

      // After ordering i below j, GetDistance(3, 1) reads row 1 at index 1. Indexes outside the
      // sequence count throw from the lists.
      return _llJaccardDistances[i][j - i - 1];
    }
  }
}
