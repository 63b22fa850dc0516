/*
 * Represents one manifest resource: its name, flags and offset, plus either its own bytes or a
 * link to the File or AssemblyRef that supplies them. A locally stored resource is read from the
 * PE image at the CLR header's resources directory plus the row's offset. Names ending in
 * .resources are also parsed into a resource table. For those, ResourceData regenerates the bytes
 * from the parsed table on first read and caches them. Write emits the ManifestResource row with
 * an Implementation token chosen from whichever link is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Braretro.Common.Utility;
using System.IO;
using PelvaZa.Core.Images.PE;
using PelvaZa.Core.Images.Resx;
using PelvaZa.Core.Metadata;
using AResources = PelvaZa.Core.Images.Resx.Resources;

namespace PelvaZa.Core.Metadata
{
    public class ManifestResource : IHaveRid
    {
        protected ManifestResources _resources;
        protected uint _ulRid;
        protected uint _ulOffset;
        protected string _sName;
        protected uint _ulSourceRva;

        /// <summary>
        /// Holds the raw bytes until a .resources entry's data is first read; after that it holds
        /// the regenerated bytes. _fResourceDataCached records that switch.
        /// </summary>
        protected byte[] _abResourceData;
        protected bool _fResourceDataCached;
        protected AResources _parsedResources;

        protected uint _ulFlags;
        protected bool _fResxResource;

        // at most one of these is non-null
        protected File _fileImpl;
        protected AssemblyRef _asmref;

        public ManifestResources ManifestResources
        {
            get { return _resources; }
            set { _resources = value; }
        }

        public uint Rid
        {
            get { return _ulRid; }
            set { _ulRid = value; }
        }

        public uint Offset
        {
            get { return _ulOffset; }
        }

        public string Name
        {
            get { return _sName; }
            set { _sName = value; }
        }

        public uint SourceRva
        {
            get { return _ulSourceRva; }
            set { _ulSourceRva = value; }
        }

        public byte[] ResourceData
        {
            get
            {
                // if not a resx then just return the raw data
                if (!_fResxResource)
                    return _abResourceData;

                // if we've already been asked for the cached version, then return it
                if (_fResourceDataCached)
                    return _abResourceData;

                // otherwise cache it this time
                MemoryStream mem = new MemoryStream();
                // Serializes the parsed table against the owning assembly, so the first read needs
                // ManifestResources set. The result replaces the bytes read from the image.
                _parsedResources.Write(mem, _resources.Assembly);
                _abResourceData = mem.ToArray();
                _fResourceDataCached = true;

                return _abResourceData;
            }

            // Setting the data marks it as cached; the parsed table is not changed.
            set
            {
                // Later reads return exactly these bytes, even for a .resources entry, because the
                // cached flag stops regeneration.
                _abResourceData = value;
                _fResourceDataCached = true;
            }
        }

        public int ResourceLength
        {
            get
            {
                // Reports the stored array without triggering regeneration. Before the first
                // ResourceData read it gives the raw length from the image, and it gives 0 for a
                // File or AssemblyRef resource that holds no bytes.
                if (_abResourceData != null)
                    return _abResourceData.Length;
                return 0;
            }
        }

        public IDictionary<string, Resource> ResxResources
        {
            get { return _parsedResources.ResourceTable; }
        }

        public uint Flags
        {
            get { return _ulFlags; }
        }

        public bool ResxResource
        {
            get { return _fResxResource; }
            set { _fResxResource = value; }
        }

        public File FileImplementation
        {
            get { return _fileImpl; }
            set
            {
                // Setting either implementation clears the other, keeping at most one link set.
                _asmref = null;
                _fileImpl = value;
            }
        }

        public AssemblyRef AssemblyRefImplementation
        {
            get { return _asmref; }
            set
            {
                _asmref = value;
                _fileImpl = null;
            }
        }

        public bool LocalImplementation
        {
            // True when neither link is set. Such a resource is written with an empty
            // Implementation token and the offset of its data.
            get { return (_asmref == null) && (_fileImpl == null); }
        }

        protected ManifestResource(ManifestResources resources, uint ulOffset, uint ulFlags, string sName)
        {
            _resources = resources;
            _ulOffset = ulOffset;
            _ulFlags = ulFlags;
            _sName = sName;

            _parsedResources = new AResources();
            // A name such as Strings.resources marks the entry as parseable, while Strings.txt
            // does not.
            _fResxResource = _IsResxResource(_sName);
            _fResourceDataCached = false;
        }

        public ManifestResource(ManifestResources resources, ClrHeader header,
                                uint ulOffset, uint ulFlags, string sName)
            : this(resources, ulOffset, ulFlags, sName)
        {
            PE pe = header.PortableExecutable;
            uint ulResourcesRva = header.ResourcesEntry.VirtualAddress;

            // Data sits at the resources directory RVA plus the row's offset; with an RVA of
            // 0x2000 and an offset of 0x40, it is read at 0x2040.
            _ulSourceRva = (uint) (ulResourcesRva + ulOffset);
            BinaryReader reader = pe.ReadAtRVA(_ulSourceRva);

            // The first four bytes give the data length, and exactly that many bytes follow.
            uint ulDataLength = reader.ReadUInt32();

            // if it could be a resx resource, try to parse it;
            // fall back to raw data if that fails
            if (_fResxResource)
            {
                _abResourceData = reader.ReadBytes((int) ulDataLength);
                try
                {
                    _parsedResources.Read(new MemoryStream(_abResourceData));
                }
                catch (Exception)
                {
                    // Any parse failure turns the entry into a plain resource, so ResourceData
                    // returns the raw bytes unchanged.
                    _fResxResource = false;
                }
            }
            else
                _abResourceData = reader.ReadBytes((int) ulDataLength);
        }

        /// <summary>
        /// File and AssemblyRef resources read nothing from the image, so SourceRva stays 0 and no
        /// data is stored.
        /// </summary>
        public ManifestResource(ManifestResources resources, uint ulOffset, uint ulFlags, string sName, File file)
            : this(resources, ulOffset, ulFlags, sName)
        {
            _fileImpl = file;
        }

        public ManifestResource(ManifestResources resources, uint ulOffset, uint ulFlags, string sName,
                                AssemblyRef asmref)
            : this(resources, ulOffset, ulFlags, sName)
        {
            _asmref = asmref;
        }

        public void Write(MetadataTableLayout layout, StringHeap heapStrings,
                          Hashtable hashResources, BinaryWriter writer)
        {
            // Columns are Offset, Flags, Name and Implementation. A local resource's Offset is
            // looked up in hashResources using its data array as the key. A byte array hashes by
            // reference, so the key must be the very array this object holds; a missing key makes
            // the unboxing to uint throw.
            object[] aValues;

            // if we've got an assembly reference
            if (_asmref != null)
                aValues = new object[]
                              {
                                  _ulOffset, _ulFlags,
                                  heapStrings.InsertString(_sName),
                                  new CodedToken(_asmref.Rid, MetadataTables.AssemblyRef, CodedTokenTypes.Implementation)
                              };
            else if (_fileImpl != null)
                aValues = new object[]
                              {
                                  _ulOffset, _ulFlags,
                                  heapStrings.InsertString(_sName),
                                  new CodedToken(_fileImpl.Rid, MetadataTables.File, CodedTokenTypes.Implementation)
                              };
            else
                // local implementation, use 0
                aValues = new object[]
                              {
                                  (uint) hashResources[_abResourceData], _ulFlags,
                                  heapStrings.InsertString(_sName),
                                  new CodedToken()
                              };

            layout.WriteRow(aValues, writer);
        }

        protected bool _IsResxResource(string sName)
        {
            return (sName.EndsWith(".resources"));
        }
    }
}
