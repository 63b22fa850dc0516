namespace Braretro.XStream.Model.Assets {
	/// <summary>
	/// Numeric values may be stored, so keep existing ones unchanged.
	/// </summary>
	public enum AssetTypes	{
		Sequence = 1,
		Prefetch = 2,
		Rest = 3,
		Panic = 4,
		Registration = 5,

		Implied = 99
	}
}
