/*
 * Numeric codes for transform kinds, numbered 1 to 4 from Identity to Insert.
 */
namespace Braretro.XStream.Model.Automata {
	public enum TransformTypes {
		Identity = 1,
		Permute = 2,
		Subset = 3,
		Insert = 4
	}
}
