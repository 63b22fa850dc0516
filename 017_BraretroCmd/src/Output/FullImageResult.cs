/*
 * Image data contract that extends ImageResult with dependencies, flags, creation time, size, an
 * all-users flag and startup files. Every member is written, including null ones.
 */
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Output
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class FullImageResult : ImageResult
    {
        [DataMember(Name = "dependencies")]
        public List<string> Dependencies { get; set; }
        [DataMember(Name = "flags")]
        public List<string> Flags { get; set; }
        [DataMember(Name = "created")]
        public DateTime Created { get; set; }
        [DataMember(Name = "size")]
        public long Size { get; set; }
        [DataMember(Name = "allUsers")]
        public bool AllUsers { get; set; }
        [DataMember(Name = "startupFiles")]
        public List<StartupFileResult> StartupFiles { get; set; }

        public FullImageResult()
        {
            // StartupFiles starts as an empty list and serializes as an empty array when nothing
            // is added. Dependencies and Flags have no initial value and are written as null until
            // set.
            StartupFiles = new List<StartupFileResult>();
        }
    }
}
