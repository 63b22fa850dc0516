/*
 * Holds an ordered list of copy and insert items and moves it to and from a stream as a version
 * byte followed by raw deflate data holding the items back to back. Save and Load are paired: Load
 * expects exactly the layout Save writes, and parses items until the inflated bytes run out.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Braretro.Common.Utility.Compress.Zip.Compression.Streams;

namespace Braretro.Common.Utility.Delta
{
	public class EditScript
	{
        private List<EditScriptItem> _items;

        public EditScript()
        {
            _items = new List<EditScriptItem>();
        }

        public EditScript(Stream s) : this()
        {
            BinaryReader reader = new BinaryReader(s);
            Load(reader);
        }

        public void Add(EditScriptItem item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// Reads what Save writes: the version byte, then the deflated items up to the end of the
        /// deflated data, which is read byte by byte so the stream is left just after it.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            // The version byte is read but its value is not checked here, unlike in Apply.
            reader.ReadByte();

            // Passing true selects raw deflate with no header, matching the Deflater created in
            // Save.
            Inflater inf = new Inflater(true);
            MemoryStream items = new MemoryStream();
            InflatorOutputStream infStream = new InflatorOutputStream(items, inf);

            while (!inf.IsFinished)
            {
                infStream.WriteByte(reader.ReadByte());
            }

            items.Position = 0;
            BinaryReader comp = new BinaryReader(items);

            // Each item consumes only its own bytes, so the loop stops once the inflated data is
            // used up; an empty script yields no items.
            while (items.Position < items.Length)
            {
                _items.Add(new EditScriptItem(comp));
            }
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write((byte)1);

            Deflater def = new Deflater(Deflater.BEST_COMPRESSION, true);
            DeflaterOutputStream defStream = new DeflaterOutputStream(writer.BaseStream, def);
            BinaryWriter comp = new BinaryWriter(defStream);

            foreach (EditScriptItem item in _items)
            {
                item.Save(comp);
            }

            comp.Flush();
            // Finish writes the end of the deflate data, which Load's inflater needs before
            // IsFinished turns true and its byte loop stops.
            defStream.Finish();
            writer.Flush();
        }

        public void Apply(BinaryReader reader, BinaryWriter writer)
        {
            if (reader.ReadByte() != 1) 
            {
                throw new Exception("Unsupported delta format");
            }

            Inflater inf = new Inflater(true);
            BinaryReader comp = new BinaryReader(new InflatorOutputStream(reader.BaseStream, inf));

            foreach (EditScriptItem item in _items)
            {
                // Copy items write Length bytes read after seeking comp's base stream to
                // SourceOffset; Insert items write their blob; items of any other type write
                // nothing.
                switch (item.Type)
                {
                    case EditScriptItemType.Copy:
                        comp.BaseStream.Seek(item.SourceOffset, SeekOrigin.Begin);

                        writer.BaseStream.Write(comp.ReadBytes(item.Length), 0, item.Length);
                        break;
                    case EditScriptItemType.Insert:
                        writer.BaseStream.Write(item.Blob, 0, item.Blob.Length);
                        break;
                }
            }
            writer.Flush();
        }
    }
}
