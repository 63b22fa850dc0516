using System;
using System.IO;

using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Transcript;
using Braretro.XStream.Model.Prediction;

namespace Braretro.XStream.Model
{
	/// <summary>
	/// Collects information about the performance properties of a given model
	/// </summary>

	public class PerformanceCharacteristics
	{
		/// <summary>
		/// Performance characteristics version
		/// </summary>

		public const int Version = 1;

		/// <summary>
		/// Default buffering transfer rate used on a Gigabit Ethernet
		/// network
		/// </summary>

		public const int DefaultBufferingXferRateKbps = 1536;

		/// <summary>
		/// Default prefetch time for any model is set to -1 seconds
		/// (meaning all pages are prefetched)
		/// </summary>

		public const int DefaultPrefetchExecutionSeconds = -1; // all

		/// <summary>
		/// Default execution time between buffer events
		/// </summary>

		public const int DefaultInterBufferExecutionSeconds = 30;

		/// <summary>
		/// Default buffering probability threshold used if buffering schedule
		/// built dynamically
		/// </summary>

		public const double DefaultBufferingProbabilityThreshold = 0.90;

		/// <summary>
		/// Estimated buffering transfer rate used for each model
		/// given as Kilobytes per second
		/// </summary>

		public int BufferingXferRateKbps;

		/// <summary>
		/// Prefetch execution seconds at the start of the execution
		/// </summary>

		public int PrefetchExecutionSeconds;

		/// <summary>
		/// Execution seconds between buffer events
		/// </summary>

		public int InterBufferExecutionSeconds;

		/// <summary>
		/// Default probability threshold for model dynamic update
		/// </summary>

		public double BufferingProbabilityThreshold;

		/// <summary>
		/// Initializes a new instance of the <see cref="PerformanceCharacteristics" /> class.
		/// </summary>

		public PerformanceCharacteristics()
		{
			//Initialize values

			BufferingXferRateKbps = DefaultBufferingXferRateKbps;
			// -1 means every page is prefetched, not a duration.
			PrefetchExecutionSeconds = DefaultPrefetchExecutionSeconds;
			InterBufferExecutionSeconds = DefaultInterBufferExecutionSeconds;
			BufferingProbabilityThreshold = DefaultBufferingProbabilityThreshold;
		}

		/// <summary>
		/// Copies performance characteristics from another instance
		/// </summary>

		public void Copy(
			PerformanceCharacteristics perf)
		{
			//Copy state

			BufferingXferRateKbps = perf.BufferingXferRateKbps;
			PrefetchExecutionSeconds = perf.PrefetchExecutionSeconds;
			InterBufferExecutionSeconds = perf.InterBufferExecutionSeconds;
			BufferingProbabilityThreshold = perf.BufferingProbabilityThreshold;
		}

		/// <summary>
		/// Save performance characteristics information to the
		/// specified writer.
		/// </summary>

		public void Save(
			BinaryWriter writer)
		{
			//Save version

			writer.Write((byte)Version);

			//Save content state

			writer.Write(BufferingXferRateKbps);
			writer.Write(PrefetchExecutionSeconds);
			writer.Write(InterBufferExecutionSeconds);
			// The threshold is stored as an 8-byte double, after three Int32 fields; Load must
			// read in the same order.
			writer.Write(BufferingProbabilityThreshold);
		}

		/// <summary>
		/// Load performance characteristics
		/// </summary>

		public void Load(
			BinaryReader reader)
		{
			//Load version

			if (reader.ReadByte() > Version)
			{
				// Older or equal versions are read with the current layout.
				throw new InvalidDataException("Forward performance characteristics version");
			}

			//Load content state

			BufferingXferRateKbps = reader.ReadInt32();
			PrefetchExecutionSeconds = reader.ReadInt32();
			InterBufferExecutionSeconds = reader.ReadInt32();
			BufferingProbabilityThreshold = reader.ReadDouble();
		}
	}
}
