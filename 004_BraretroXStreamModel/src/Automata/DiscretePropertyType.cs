/*
 * Property type for discrete values; adds nothing and keeps Monotonic false.
 */
namespace Braretro.XStream.Model.Automata
{
	public class DiscretePropertyType : PropertyType
	{
		public DiscretePropertyType()
		{
		}
	}
}
