/*
 * Pairs a starred app configuration with a Repo, both read from JSON.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Hub {
  [DataContract]
  public class StarredRepo {
    [DataMember(Name = "star")]
    public AppConfig Star;

    [DataMember(Name = "repo")]
    public Repo Repo;
  }
}
