using PelvaZa.Config;

namespace TelvoVex.Common
{
	/// <summary>
	/// Progress bookkeeping for building a configuration into its image.
	/// </summary>
	public static class Virtualizer
	{
		/// <summary>
		/// The progress phases the build of config starts: ConfigStreamerBinary.Save compiles the
		/// layers' files, then emits the payload.
		/// </summary>
		public static int CalcPhaseCount(Configuration config)
		{
			return 2;
		}
	}
}
