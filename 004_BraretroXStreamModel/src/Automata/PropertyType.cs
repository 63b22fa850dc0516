/*
 * Base property type whose Monotonic is false unless a subclass overrides it.
 */
namespace Braretro.XStream.Model.Automata
{
	public class PropertyType
	{
		public virtual bool Monotonic
		{
			get { return false; }
		}

		public PropertyType()
		{
		}
	}
}
