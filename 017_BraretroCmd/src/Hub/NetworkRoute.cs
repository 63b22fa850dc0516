/*
 * A network rule paired with an allow or deny type, with the type kept in JSON as a lowercase
 * string.
 */
using System;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Hub {
  [DataContract]
  public class NetworkRoute {
    [DataMember(Name = "rule", EmitDefaultValue = false)]
    public string Rule;

    [DataMember(Name = "type", EmitDefaultValue = false)]
    private string _type;

    /// <summary>
    /// Parsed case-insensitively on each read. A missing or unrecognised string falls back to Deny,
    /// and a numeric one maps by value, so "ALLOW" and "1" give Allow while "block" gives Deny.
    /// Equals compares this parsed value, not the stored text.
    /// </summary>
    public Types Type { get {
      Types ret;
      if (!Enum.TryParse(_type, true, out ret)) {
        ret = Types.Deny;
      }

      return ret;
    } set {
      _type = value.ToString().ToLower();
    }}

    public NetworkRoute(string rule, Types type) {
      Rule = rule;
      Type = type;
    }

    public NetworkRoute() {}

    public override string ToString() {
      return String.Format("{0} {1}", Type.ToString("G"), Rule);
    }

    public override bool Equals(object obj) {
      var o = obj as NetworkRoute;
      if (o == null) {
        return false;
      }

      return Rule == o.Rule && Type == o.Type;
    }

    public override int GetHashCode() {
      return Rule.GetHashCode() ^ Type.GetHashCode();
    }

    public enum Types {
      Deny,
      Allow,
    }
  }
}
