/*
 * Exception types for malformed assemblies, metadata and IL, whose messages come from a message
 * table reader that `Global` creates once in its static constructor. The base exception carries
 * either a message-table entry or a literal string. The metadata and IL exceptions build their
 * text from the entry and, when they have them, append a metadata table and row id or a method row
 * id and IL offset, formatted through further message-table entries.
 */
using System;
using System.Resources;

namespace PelvaZa.Core
{
	/// <summary>
	/// InvalidAssemblyException
	/// </summary>
	public class InvalidAssemblyException : Exception
	{
		protected MessageTable.Messages _msg;

		public MessageTable.Messages MessageTableEntry
		{
			get
			{
				return(_msg);
			}
		}

		/// <summary>
		/// Set only by the string constructor, and when present it takes precedence over the
		/// message-table entry.
		/// </summary>
		string _s = null;

		public override string Message
		{
			get
			{
				if (_s != null)
				{
					return(_s);
				}

				return(Global.MessageTableReader.GetMessage((int)_msg));
			}
		}
	
		public InvalidAssemblyException() : base()
		{
			// Marks the absence of a specific message.
			_msg = MessageTable.Messages.Null;
		}

		public InvalidAssemblyException(MessageTable.Messages msg) : base()
		{
			_msg = msg;
		}

		public InvalidAssemblyException(string s)
		{
			_s = s;
		}
	}

	/// <summary>
	/// InvalidMetadataException
	/// 
	/// Generic metadata exception
	/// </summary>
	public class InvalidMetadataException : InvalidAssemblyException
	{
		protected Metadata.MetadataTables _table;
		protected uint _ulRid;

		public Metadata.MetadataTables MetadataTable
		{
			get
			{
				return(_table);
			}
		}
		public uint Rid
		{
			get
			{
				return(_ulRid);
			}
		}

		/// <summary>
		/// Builds the text from `_msg` alone and does not consult a literal string.
		/// </summary>
		public override string Message
		{
			get
			{
				string s = Global.MessageTableReader.GetMessage((int)_msg);

				// `Unused` marks an exception with no table context, as set by the message-only
				// constructor, and suppresses the table and row suffix.
				if (_table != Metadata.MetadataTables.Unused)
				{
					s += "  " + string.Format(Global.MessageTableReader.GetMessage((int)MessageTable.Messages.MetadataTableError), (int)_table, _ulRid);
				}

				return(s);
			}
		}

		public InvalidMetadataException(Metadata.MetadataTables table, uint ulRid) : base()
		{
			_table = table;
			_ulRid = ulRid;
		}

		public InvalidMetadataException(Metadata.MetadataTables table, uint ulRid, MessageTable.Messages msg) : this(table, ulRid)
		{
			_msg = msg;
		}

		public InvalidMetadataException(Metadata.MetadataTableCursor cursor, MessageTable.Messages msg) : base()
		{
			_table = cursor.Table;
			// The cursor's current position is reported as the row id.
			_ulRid = cursor.Position;
			_msg = msg;
		}

		public InvalidMetadataException(MessageTable.Messages msg) : base()
		{
			_table = Metadata.MetadataTables.Unused;
			_msg = msg;
		}
	}

	public class InvalidILException : InvalidAssemblyException
	{
		protected Metadata.Method _method;
		protected uint _ulOffset;

		public Metadata.Method Method
		{
			get
			{
				return(_method);
			}
		}
		public uint Offset
		{
			get
			{
				return(_ulOffset);
			}
		}

		public override string Message
		{
			get
			{
				string s = Global.MessageTableReader.GetMessage((int)_msg);

				// The method is null when built from a message alone, so only the base message is
				// returned.
				if (_method != null)
				{
					s += "  " + string.Format(Global.MessageTableReader.GetMessage((int)MessageTable.Messages.ILError), _method.Rid, _ulOffset);
				}

				return(s);
			}
		}

		public InvalidILException(MessageTable.Messages msg) : base(msg)
		{
		}

		public InvalidILException(Metadata.Method method, uint ulOffset, MessageTable.Messages msg) : base()
		{
			_method = method;
			_ulOffset = ulOffset;
			_msg = msg;
		}
	}

	/// <summary>
	/// Global
	/// 
	/// Global variable class to facilitate sharing across classes in this assembly
	/// </summary>
	public class Global
	{
		protected static MessageTableReader _reader;

		public static MessageTableReader MessageTableReader {get {return(_reader);}}

		static Global()
		{
			// Runs once, before the first use of `Global`, so every exception's `Message` shares
			// this reader for the resource base name given.
			_reader = new MessageTableReader("PelvaZa.Core.MessageTable");
		}
	}
}
