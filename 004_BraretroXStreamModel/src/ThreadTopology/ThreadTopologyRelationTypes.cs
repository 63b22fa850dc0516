/*
 * Codes for thread topology relation kinds: Temporal is 1 and Launch is 2.
 */
namespace Braretro.XStream.Model.ThreadTopology {
	public enum ThreadTopologyRelationTypes	{
		Temporal = 1,
		Launch = 2
	}
}
