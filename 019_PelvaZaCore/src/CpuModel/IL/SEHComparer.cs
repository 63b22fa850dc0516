/*
 * Orders IL blocks by end offset (Offset plus Size), ascending; for equal ends the later-starting,
 * inner block comes first, so [10,20) sorts before [0,20).
 */
using System.Collections;

namespace PelvaZa.Core.CpuModel.IL
{
	public class SEHComparer : IComparer 
	{
		public virtual int Compare(object x, object y)
		{
			// Proceedures placed at right to left, inner to outer

			uint	ulBegin1, ulBegin2, ulEnd1, ulEnd2;

			ulBegin1 = ((ILBlock)x).Offset;
			ulEnd1 = ((ILBlock)x).Offset + ((ILBlock)x).Size;
			ulBegin2 = ((ILBlock)y).Offset;
			ulEnd2 = ((ILBlock)y).Offset + ((ILBlock)y).Size;

			if (ulEnd1 < ulEnd2) 
			{
				return -1;
			}

			if (ulEnd1 > ulEnd2) 
			{
				return 1;
			}

			if (ulBegin1 < ulBegin2) 
			{
				return 1;
			}

			if (ulBegin1 > ulBegin2) 
			{
				return -1;
			}

			return 0;
		}
	}
}
