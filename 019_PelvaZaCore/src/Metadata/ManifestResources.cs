/*
 * Ordered collection of the assembly's ManifestResource entries, created either empty or from the
 * ManifestResource metadata table. The reading constructor picks the resource kind from each row's
 * Implementation coded token and gives each entry its row position as its Rid. Write then emits
 * the rows in list order.
 */
using System;
using System.Collections;
using Braretro.Common.Utility;
using System.IO;
using PelvaZa.Core.Metadata;

namespace PelvaZa.Core.Metadata
{
    public class ManifestResources
    {
        protected Assembly _asm;
        protected ArrayList _resources;

        public Assembly Assembly
        {
            get { return _asm; }
        }

        /// <summary>
        /// Even without IEnumerable, this method lets foreach walk the list, because C# foreach
        /// binds to a public GetEnumerator by pattern.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _resources.GetEnumerator();
        }

        public uint Count
        {
            get { return (uint) _resources.Count; }
        }

        public ManifestResources(Assembly asm)
        {
            _asm = asm;
            _resources = new ArrayList();
        }

        /// <summary>
        /// AssemblyRefs and Files must be loaded first. An unresolved target, or a token into any
        /// other table, throws InvalidMetadataException.
        /// </summary>
        public ManifestResources(Assembly assembly, Metadata reader)
            : this(assembly)
        {
            MetadataTableCursor curManifestResource = reader.GetCursor(MetadataTables.ManifestResource);

            if (curManifestResource == null)
                return;

            while (curManifestResource.EOF == false)
            {
                uint ulOffset = curManifestResource.GetUInt32("Offset");
                uint ulFlags = curManifestResource.GetUInt32("Flags");
                string sName = curManifestResource.GetString("Name", reader.StringsHeap);

                CodedToken ctImplementation = curManifestResource.GetCodedToken("Implementation");

                ManifestResource mr;
                if (ctImplementation.TableRef == MetadataTables.AssemblyRef)
                {
                    AssemblyRef asmref = assembly.AssemblyRefs.LookupAssemblyRef(ctImplementation.Rid);
                    if (asmref == null)
                        throw new InvalidMetadataException(curManifestResource,
                                                           MessageTable.Messages.UnresolvedResourceImpl);
                    mr = new ManifestResource(this, ulOffset, ulFlags, sName, asmref);
                }
                else if (ctImplementation.TableRef == MetadataTables.File)
                {
                    File file = assembly.Files.LookupFile(ctImplementation.Rid);
                    if (file == null)
                        throw new InvalidMetadataException(curManifestResource,
                                                           MessageTable.Messages.UnresolvedResourceImpl);
                    mr = new ManifestResource(this, ulOffset, ulFlags, sName, file);
                }
                else if (ctImplementation.TableRef == MetadataTables.Unused)
                {
                    // A token on the Unused table marks data stored in this image, which the
                    // ClrHeader constructor reads immediately.
                    mr = new ManifestResource(this, assembly.ClrHeader, ulOffset, ulFlags, sName);
                }
                else
                    throw new InvalidMetadataException(curManifestResource,
                                                       MessageTable.Messages.UnresolvedResourceImpl);

                // set the rid and add to list
                mr.Rid = (uint) curManifestResource.Position;
                _resources.Add(mr);

                curManifestResource.Next();
            }
        }

        public void Add(ManifestResource r)
        {
            // Sets the back-reference that the entry needs to serialize .resources data. The
            // entry's Rid is left as it is.
            r.ManifestResources = this;
            _resources.Add(r);
        }

        public void Clear()
        {
            _resources.Clear();
        }

        public ManifestResource LookupResource(uint ulRid)
        {
            // Linear scan that returns the first entry with that Rid, or null when none matches.
            // If two entries share a Rid, the earlier one wins.
            foreach (ManifestResource r in _resources)
            {
                if (r.Rid == ulRid)
                    return r;
            }
            return null;
        }

        public void Write(MetadataTableLayout layout, StringHeap heapStrings,
                          Hashtable hashResources, BinaryWriter writer)
        {
            // Rows are written in list order; Rid values are not consulted.
            foreach (ManifestResource mr in _resources)
                mr.Write(layout, heapStrings, hashResources, writer);
        }
    }
}
