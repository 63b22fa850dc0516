/*
 * Holds one MSI Component table row; Is64Bit tests bit 0x100 of Attributes, so 0x104 gives true
 * and 0x004 gives false.
 */
using System;

namespace PelvaZa.Core.Images.Win32.Msi
{
    public class Component
    {
        public String Id;
        public Guid ComponentId;
        public String Directory;
        public int Attributes;

        public bool Is64Bit
        {
            get { return (Attributes & 0x100) != 0; }
        }

        public Component(String sId, Guid guidComponentId, String sDirectory, int iAttributes)
        {
            Id = sId;
            ComponentId = guidComponentId;
            Directory = sDirectory;
            Attributes = iAttributes;
        }
    }
}
