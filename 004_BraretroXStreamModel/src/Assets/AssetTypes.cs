/*
 * Numeric codes for the kinds of asset: the values run from 1 to 20 without gaps, and Implied
 * stands apart at 99.
 */
namespace Braretro.XStream.Model.Assets {
	public enum AssetTypes	{
		Sequence = 1,
		Prefetch = 2,
		Rest = 3,
		Panic = 4,
		Registration = 5,
		Transition = 6,
		CachedTransition = 7,
		Object = 8,
		Application = 9,
		DataChunk = 10,
		BlockMap = 11,
		MetaBlocks = 12,
		NativePrefetch = 13,
		Model = 14,
		ObjectIndex = 15,
		AppConfig = 16,
		Build = 17,
		Package = 18,
		PackageConfigTransient = 19,
		StreamingPrefetch = 20,

		Implied = 99
	}
}
