/*
 * Models a local variable signature: an ordered list of LocalVarType entries that can be parsed
 * from a signature blob, compared, hashed and written back. The blob read and written here is a
 * 0x7 header, a count, and then one LocalVarType encoding per local.
 */
using System;
using System.Collections;
using Braretro.Common.Utility;
using System.IO;
using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.Metadata
{
    public class LocalVarSig
    {
        protected ArrayList _aLocalVars;

        public ushort Count
        {
            get { return (ushort) _aLocalVars.Count; }
        }

        public LocalVarType this[int i]
        {
            get { return (LocalVarType) _aLocalVars[i]; }
        }

        public LocalVarSig()
        {
            _aLocalVars = new ArrayList();
        }

        /// <summary>
        /// Builds its own list, so later Insert calls on either signature do not change the other.
        /// The entries themselves are added as they are.
        /// </summary>
        public LocalVarSig(LocalVarSig sig)
            : this()
        {
            // add all signatures, by value
            foreach (LocalVarType lvt in sig._aLocalVars)
                Insert(lvt);
        }

        public LocalVarSig(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, byte[] abSignature)
            : this()
        {
            // A null blob gives an empty signature with Count 0.
            if (abSignature == null)
                return;

            BinaryReader reader = new BinaryReader(new MemoryStream(abSignature));

            try
            {
                byte ucHeader = reader.ReadByte();
                if (ucHeader != 0x7)
                    throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);

                ushort usCount = (ushort) BlobHeap.GetBlobSize(reader);
                for (ushort i = 0; i < usCount; i++)
                    Insert(new LocalVarType(typedefs, typerefs, typespecs, reader));
            }
            catch (EndOfStreamException)
            {
                // A blob that ends early, whether inside the count or inside a type, surfaces as
                // InvalidMetadataException with the same message as a bad header, not as
                // EndOfStreamException.
                throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
            }
        }

        public void Insert(LocalVarType localvar)
        {
            _aLocalVars.Add(localvar);
        }

        public bool IsEquivalent(LocalVarSig sig)
        {
            // are they equal in count?
            if (sig.Count != Count)
                return false;
            // are there any elements that don't match?
            for (int i = 0; i < sig._aLocalVars.Count; i++)
            {
                if (!sig[i].IsEquivalent(this[i]))
                    return false;
            }


            return true;
        }

        /// <summary>
        /// Any object that is not a LocalVarSig, including null, is unequal. Otherwise equality is
        /// the positional IsEquivalent check.
        /// </summary>
        public override bool Equals(object o)
        {
            if (!(o is LocalVarSig))
                return false;

            return IsEquivalent((LocalVarSig) o);
        }

        /// <summary>
        /// Sum of the element hashes, which wraps on overflow in the default unchecked context. An
        /// empty signature hashes to 0, and equivalent signatures get equal sums as long as
        /// equivalent elements hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int iHash = 0;

            // calculate hashcode from the item's hashcodes
            for (int i = 0; i < _aLocalVars.Count; i++)
                iHash += this[i].GetHashCode();

            return iHash;
        }

        public void Write(TypeSpecs typespecs, BinaryWriter writer)
        {
            writer.Write((byte) 0x7); // header
            BlobHeap.WriteCompressedUInt32((uint) _aLocalVars.Count, writer); // number of locals

            // write out each localvar
            foreach (LocalVarType lvt in _aLocalVars)
                lvt.Write(typespecs, writer);
        }

        /// <summary>
        /// Checks only the first byte against the header that Write emits; an empty array returns
        /// false.
        /// </summary>
        public static bool IsLocalVarSig(byte[] abSig)
        {
            if (abSig.Length == 0)
                return false;

            return (abSig[0] == 0x7); // local var sig
        }
    }
}
