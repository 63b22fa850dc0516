using System.Runtime.Serialization;
using Braretro.Cmd.Mount.Factory;
using PelvaZa.Config;

namespace Braretro.Cmd.Mount
{
    /// <summary>
    /// One mount of a container: a source (a host folder, or a folder of another container) shown
    /// at TargetPath inside the container. TargetPath is kept in the VM's replaced form
    /// (@SYSDRIVE@...), as MountConfig and the session start read it.
    /// </summary>
    [DataContract]
    public class MountPoint
    {
        [DataMember(Name = "source")]
        public MountTarget Source;

        [DataMember(Name = "target")]
        public string TargetPath;

        /// <summary>The host folder behind the mount: the native path, or the folder in the other container's sandbox.</summary>
        public string SourcePath
        {
            get
            {
                if (Source.HostNative != null)
                    return Source.HostNative;
                return System.IO.Path.Combine(Paths.Current.GetRoamingModsPath(Source.Container.Id), Source.Container.Path);
            }
        }

        public MountPoint(MountTarget source, string targetPath)
        {
            Source = source;
            TargetPath = targetPath;
        }

        /// <summary>
        /// Parses "[other-container:]SourceFolder[=TargetFolder]"; without a target the source
        /// folder's own path is used inside the container.
        /// </summary>
        public static Return<MountPoint> Parse(string mount)
        {
            string source = mount ?? "";
            string target = null;
            int eq = source.IndexOf('=');
            if (eq != -1)
            {
                target = source.Substring(eq + 1);
                source = source.Substring(0, eq);
            }
            Return<MountTarget> sourceTarget = MountTargetFactory.Create(source);
            if (sourceTarget.IsFailure)
            {
                return sourceTarget.AsFailed();
            }
            if (string.IsNullOrEmpty(target))
            {
                target = sourceTarget.Value.HostNative ?? PathReplacer.RevertPath(sourceTarget.Value.Container.Path);
            }
            return new MountPoint(sourceTarget.Value, PathReplacer.ReplacePath(target));
        }

        public override bool Equals(object obj)
        {
            var other = obj as MountPoint;
            return other != null && Equals(Source, other.Source) &&
                string.Equals(TargetPath, other.TargetPath, System.StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (Source != null ? Source.GetHashCode() : 0) ^ (TargetPath != null ? TargetPath.ToLowerInvariant().GetHashCode() : 0);
        }

        public override string ToString()
        {
            return Source.ToUIFormat() + "=" + PathReplacer.RevertPath(TargetPath);
        }
    }
}
