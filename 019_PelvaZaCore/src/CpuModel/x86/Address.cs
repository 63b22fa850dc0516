/*
 * Holds two register slots and a private multiplier for an address; the empty constructor sets
 * none of them.
 */
namespace PelvaZa.Core.CpuModel.x86
{
	public class Address
	{
		public Register Register1;
		public Register Register2;
		private int Multiplier;

		public Address()
		{ }
	}
}
