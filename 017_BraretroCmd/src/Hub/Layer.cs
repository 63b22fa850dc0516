/*
 * One image layer of an app config: a repo id and whether it is enabled, which decides whether
 * AppConfig.TempImages includes it. Equality covers both fields, so EqualsConfig sees a toggled
 * layer as a change.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Hub {
  [DataContract]
  public class Layer {
    [DataMember(Name = "repoId", EmitDefaultValue = false)]
    public string RepoId;

    [DataMember(Name = "enabled", EmitDefaultValue = false)]
    public bool Enabled;

    public override string ToString() {
      return RepoId;
    }

    public override bool Equals(object obj) {
      var o = obj as Layer;
      if (o == null) {
        return false;
      }

      return RepoId == o.RepoId && Enabled == o.Enabled;
    }

    public override int GetHashCode() {
      return RepoId.GetHashCode() ^ Enabled.GetHashCode();
    }

    public Layer() {
    }
  }
}
