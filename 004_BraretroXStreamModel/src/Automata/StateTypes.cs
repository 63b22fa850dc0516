/*
 * Numeric codes for automaton state kinds, from Generic at 0 up to Merge at 6.
 */
namespace Braretro.XStream.Model.Automata {
	public enum StateTypes {
		Generic = 0,
		ProcessStart = 1,
		ThreadStart	= 2,
		Prediction = 3,

		Buffer = 4,
		Stride = 5,
		Merge = 6
	}
}
