/*
 * Kinds of object index entry: File, with code 1, is the only one.
 */
namespace Braretro.XStream.Model.Assets {
	public enum ObjectIndexEntryType {
		File = 1
	}
}
