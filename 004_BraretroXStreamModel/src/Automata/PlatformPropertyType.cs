/*
 * Discrete property type reporting Monotonic true; Platforms numbers WinXP, Vista and Win7 from 1
 * to 3, as PropertyVector.OperatingSystems does.
 */
namespace Braretro.XStream.Model.Automata
{
	public class PlatformPropertyType : DiscretePropertyType
	{
		public enum PlatformClasses
		{
			Windows = 1,
			Mac = 2,
			Linux = 3
		}

		public enum Platforms
		{
			WinXP = 1,
			Vista = 2,
			Win7 = 3
		}

		public override bool Monotonic
		{
			get { return true; }
		}

		public PlatformPropertyType()
		{
		}
	}
}
