/*
 * State subtype that only reports StateTypes.Stride and adds no data.
 */
namespace Braretro.XStream.Model.Automata
{
	public class StrideState : State
	{
		public override StateTypes StateType
		{
			get { return StateTypes.Stride; }
		}

		public StrideState()
		{
		}
	}
}
