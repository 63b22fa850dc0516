/*
 * Holds an immutable named page range with a type tag, read from and written to a binary stream in
 * the same field order.
 */
using System;
using System.IO;

using Braretro.Common.Utility;

namespace Braretro.XStream.Model.Assets
{
  public class ObjectIndexEntry
  {
    public readonly string Name;
    public readonly ObjectIndexEntryType Type;
    public readonly int StartPage;
    public readonly int EndPage;

    ////////////////////////////////////////////////////////////////////////////////////
    #region Constructors

    public ObjectIndexEntry(string sName, ObjectIndexEntryType type, int iStartPage, int iEndPage)
    {
      this.Name = sName;
      this.Type = type;
      this.StartPage = iStartPage;
      this.EndPage = iEndPage;
    }

    /// <summary>
    /// The layout matches Save: a length-prefixed string, one type byte, then StartPage and EndPage
    /// as 32-bit integers.
    /// </summary>
    public ObjectIndexEntry(BinaryReader reader)
    {
      this.Name = reader.ReadString();
      this.Type = (ObjectIndexEntryType)reader.ReadByte();
      this.StartPage = reader.ReadInt32();
      this.EndPage = reader.ReadInt32();
    }

    #endregion // Constructors

    ////////////////////////////////////////////////////////////////////////////////////
    #region Properties

    public bool ContainsPage(int iPage)
    {
      // Both ends are inclusive, so StartPage 10 and EndPage 12 match pages 10, 11 and 12. If
      // EndPage is below StartPage, no page matches.
      return (iPage >= StartPage && iPage <= EndPage);
    }

    #endregion // Properties

    ////////////////////////////////////////////////////////////////////////////////////
    #region Load/Save

    public void Save(BinaryWriter writer)
    {
      writer.Write(this.Name);
      writer.Write((byte)this.Type);
      writer.Write(this.StartPage);
      writer.Write(this.EndPage);
    }

    #endregion // Load/Save
  }
}
