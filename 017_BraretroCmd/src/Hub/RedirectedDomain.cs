/*
 * A redirected-domain rule whose equality is an exact, case-sensitive match on Rule, which
 * EqualsConfig's sequence comparison relies on.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Hub {
  [DataContract]
  public class RedirectedDomain {
    [DataMember(Name = "rule")]
    public string Rule;

    public override bool Equals(object obj) {
      var o = obj as RedirectedDomain;
      if (o == null) {
        return false;
      }

      return Rule == o.Rule;
    }

    public override int GetHashCode() {
      return Rule.GetHashCode();
    }
  }
}
