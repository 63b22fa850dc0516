/*
 * Immutable record of a transform type, a page sequence, an index and a length. The parameterless
 * constructor gives Identity, no sequence, index -1 and length 0, which is what
 * Path.AddTransition(e) uses.
 */
using System;

using Braretro.XStream.Model.Assets;

namespace Braretro.XStream.Model.Automata
{
	public class Transform
	{
		public readonly TransformTypes TransformType;
		public readonly PageSequence PageSequence;
		public readonly long Index;
		public readonly long Length;

		public Transform()
			: this(TransformTypes.Identity, null, -1, 0)
		{
		}

		public Transform(TransformTypes type, PageSequence seq, long lIndex, long lLength)
		{
			this.TransformType = type;
			this.PageSequence = seq;
			this.Index = lIndex;
			this.Length = lLength;
		}
	}
}
