/*
 * Record id -1 with an empty body, which ends the record loop in Binary.ReadStream.
 */
namespace Braretro.Sync.Protocol
{
	public class EndOfStream : Binary
	{
		public const int Id = -1;

		public override long Length
		{
			get { return 0; }
		}

		public static EndOfStream Current = new EndOfStream();

		public EndOfStream() : base(Id)
		{
		}
	}
}
