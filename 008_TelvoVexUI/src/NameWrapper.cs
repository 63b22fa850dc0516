/*
 * Holds one editable name so a string list can bind to a grid column.
 */
namespace TelvoVex.UI
{
	public class NameWrapper
	{
		public string Name { get; set; }

		public NameWrapper()
		{
		}

		public NameWrapper(string name)
		{
			Name = name;
		}
	}
}
