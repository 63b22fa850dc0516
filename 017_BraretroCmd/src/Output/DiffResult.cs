/*
 * Data contracts for a diff report. DiffResult splits changes into a files subsystem and a
 * registry subsystem, and each holds a list of DiffChangeResult entries built from Change objects.
 */
using System.IO;
using Braretro.Cmd.Commands.Diff;

namespace Braretro.Cmd.Output
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class DiffChangeResult
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "path")]
        public string Path { get; set; }

        public static DiffChangeResult FromChange(Change change)
        {
            // A change whose type string is null or empty yields null instead of an entry, so a
            // list filled from this method gets null elements unless the caller filters them.
            if (string.IsNullOrEmpty(change.TypeString()))
            {
                return null;
            }
            return new DiffChangeResult
            {
                Type = change.TypeString(),
                Path = change.Path
            }; 
        }

        public string Display()
        {
            // Display gives an empty string for a typeless entry and "type path" otherwise.
            // ToString uses "type: path" and has no empty check.
            if (string.IsNullOrEmpty(Type))
            {
                return string.Empty;
            }
            return Type + " " + Path;
        }

        public override string ToString()
        {
            return Type + ": " + Path;
        }
    }
    
    [DataContract]
    public class DiffResult
    {
        [DataMember(Name = "files")]
        public DiffSubsystemResult Files { get; set; }

        [DataMember(Name = "registry")]
        public DiffSubsystemResult Registry { get; set; }
    }

    [DataContract]
    public class DiffSubsystemResult
    {
        [DataMember(Name = "changes")]
        public List<DiffChangeResult> Changes { get; private set; }
        public DiffSubsystemResult()
        {
            // Created here so Changes is not null after construction; the private setter means
            // callers add items but cannot swap the list.
            Changes = new List<DiffChangeResult>();
        }
    }
}
