/*
 * Describes where a mount points: either a path on the native host or a path inside another
 * container. The nested container target carries that container's id and path. Both classes
 * compare their fields without regard to letter case, and ToUIFormat renders a target for display.
 */
using System;
using System.Runtime.Serialization;
using PelvaZa.Config;

namespace Braretro.Cmd.Mount {
public class MountTarget {
    [DataMember(Name = "hostNative")] public string HostNative;

    [DataMember(Name = "container")]
    public ContainerTarget Container { get; set; }

    public class ContainerTarget {
        [DataMember(Name = "Id")] public string Id { get; set; }

        [DataMember(Name = "path")] public string Path { get; set; }

        public override bool Equals(object obj) {
            var target = obj as ContainerTarget;
            if (target == null) {
                return false;
            }
            // Both fields compare case-insensitively, so Id "ABC" with path "/x" equals Id "abc"
            // with path "/X".
            if (!string.Equals(Id, target.Id, StringComparison.InvariantCultureIgnoreCase)) {
                return false;
            }
            if (!string.Equals(Path, target.Path, StringComparison.InvariantCultureIgnoreCase)) {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
             // Null fields add nothing and the others are XORed, so a target whose Id and Path
             // hold the same two strings in swapped places gets the same hash.
             int result = 0;

            if (Id != null) 
                result ^= Id.GetHashCode();

            if (Path != null) 
                result ^= Path.GetHashCode();

            return result;
        }
    }

    /// <summary>
    /// Converts a mount target to a form suitable to display to the user.
    ///
    ///  By default it is a path on the native host, such as /boot2docker/mnt/blah.
    ///  If the target is relative to another container, print it as
    ///  container_name:path
    /// </summary>
    public string ToUIFormat() {
        // The native host path wins when both forms are set.
        if (HostNative != null) {
            return HostNative;
        }
        if (Container != null) {
            // Example: Id "web" gives "web:" followed by the container path as returned by
            // PathReplacer.RevertPath.
            return Container.Id + ":" + PathReplacer.RevertPath(Container.Path, false);
        }
        // Reached only when neither a host path nor a container part is set.
        throw new InvalidOperationException(
            "Invalid state. Expect either a native host path, or a path to other container");
    }

    public override bool Equals(object obj) {
        var target = obj as MountTarget;
        if (target == null) {
            return false;
        }
        if (!string.Equals(HostNative, target.HostNative, StringComparison.InvariantCultureIgnoreCase)) {
            return false;
        }
        // Targets differ when only one side has a container part; when neither has one, the host
        // paths already matched above, so they are equal.
        if ((Container == null) != (target.Container == null)) {
            return false;
        }
        if (Container == null && target.Container == null) {
            return true;
        }
        if (!Container.Equals(target.Container)) {
            return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // Null members add nothing; the host path hash and the container hash are XORed together.
        int result = 0;

        if (HostNative != null) 
            result ^= HostNative.GetHashCode();

        if (Container != null) 
            result ^= Container.GetHashCode();

        return result;
    }
}
}
