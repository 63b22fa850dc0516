/*
 * Integer property type whose Monotonic override returns false, as the base does.
 */
namespace Braretro.XStream.Model.Automata
{
	public class IntPropertyType : PropertyType
	{
		public override bool Monotonic
		{
			get { return false; }
		}

		public IntPropertyType()
		{
		}
	}
}
