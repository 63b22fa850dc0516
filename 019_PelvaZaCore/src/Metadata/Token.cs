/*
 * Splits a 32-bit metadata token into its table (the top byte) and its Rid (the low 24 bits), and
 * packs the two back together. For example, 0x06000012 gives table 0x06 and Rid 0x12. A zero token
 * maps to MetadataTables.Unused with Rid 0, and Write emits zero for it.
 */
using System.IO;

namespace PelvaZa.Core.Metadata
{
	public class Token
	{
		protected MetadataTables _table;
		protected uint _ulRid;

		// additional properties
		public MetadataTables Table { get { return _table; } }
		public uint Rid {get {return _ulRid;}}

		public Token(uint ulToken)
		{
			if (ulToken != 0)
			{
				_table = (MetadataTables)(int)(ulToken >> 24);
				_ulRid = (0x00FFFFFF & ulToken);
			}
			else
			{
				_table = MetadataTables.Unused;
				_ulRid = 0;
			}
		}

		public Token(MetadataTables table, uint ulRid)
		{
			_table = table;
			_ulRid = ulRid;
		}

		public Token(CodedToken token)
		{
			_table = token.TableRef;
			_ulRid = token.Rid;
		}

		public Token()
            : this(0)
		{
		}

		public static uint ToUInt32(MetadataTables table, uint ulRid)
		{
			// ulRid is ORed in without masking, so it must fit in 24 bits to keep the table byte
			// intact.
			return (uint)((((int)table)<<24) | ulRid);
		}

		public static uint ToUserStringToken(uint ulHeapOffset)
		{
			// Puts 0x70 in the top byte, the table byte used for user string tokens, so
			// ulHeapOffset must stay below 0x01000000.
			return 0x70000000 | ulHeapOffset;
		}

		// writing
		public void Write(BinaryWriter writer)
		{
			// An Unused table writes zero whatever Rid the token holds.
			if (_table == MetadataTables.Unused)
			{
				writer.Write((uint)0);
			}
			else
			{
				writer.Write(((uint)_table)<<24 | _ulRid);
			}
		}
	}
}
