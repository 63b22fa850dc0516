using System;
using Braretro.Common.Utility;
using System.IO;

namespace PelvaZa.Core.Metadata
{
    /// <summary>
    /// A single local: its custom modifiers, a pinned flag and the type.
    /// </summary>
    public class LocalVarType
    {
        public Type Type;
        protected CustomModList _mods;
        public bool Pinned;

        public CustomModList CustomModList
        {
            get { return _mods; }
        }

        // construct programmatically
        public LocalVarType(Type t, bool fPinned)
        {
            Type = t;
            Pinned = fPinned;
            _mods = new CustomModList();
        }

        public LocalVarType(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, BinaryReader reader)
        {
            _mods = new CustomModList();

            Pinned = false;

            // repeat reading custom modifiers
            // we break out of loop when no custom mods are left to parse
            for (;;)
            {
                byte ucNextByte = reader.ReadByte();

                // check to see if we should stop parsing local type stuff
                if (ucNextByte == 0x45) // pinned constraint
                    Pinned = true;
                else if (CustomMod.PeekCustomMod(ucNextByte))
                {
                    // move backwards because we've already parsed the byte
                    // we were peeking
                    reader.BaseStream.Seek(-1, SeekOrigin.Current);
                    // CustomMod re-reads its own leading byte, which is why the stream was stepped
                    // back one byte.
                    _mods.Insert(new CustomMod(typedefs, typerefs, typespecs, reader));
                }
                else
                    break;
            }

            // the byte that ended the loop belongs to the type
            // back up 1 byte so the next function will parse it under Type
            reader.BaseStream.Seek(-1, SeekOrigin.Current);

            Type = new Type(typedefs, typerefs, typespecs, reader);
        }

        /// <summary>
        /// Custom modifiers are ignored when comparing.
        /// </summary>
        public bool IsEquivalent(LocalVarType type)
        {
            // are they the same pinned?
            if (Pinned != type.Pinned)
                return false;

            // same type?
            return Type.IsEquivalent(type.Type);
        }

        public override bool Equals(object obj)
        {
            // Casts directly, so passing an object of another type throws instead of returning
            // false.
            return IsEquivalent((LocalVarType) obj);
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode();
        }

        /// <summary>
        /// Pinned is written before the modifiers even if it was read after them, so the output
        /// bytes can differ from the input.
        /// </summary>
        public void Write(TypeSpecs typespecs, BinaryWriter writer)
        {
            // if the pinned value was set, add 0x45 to the beginning
            if (Pinned)
                writer.Write((byte) 0x45);

            // write the list of custom mods
            foreach (CustomMod cm in _mods)
                cm.Write(typespecs, writer);

            // write the type
            Type.Write(typespecs, writer);
        }
    }
}
