/*
 * Describes a recipe with its revisions and picks the newest revision by its numeric revision
 * number.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Hub {
  [DataContract]
  public class RecipeMeta {
    [DataMember(Name = "userId")]
    public string UserId;

    [DataMember(Name = "repoId")]
    public string RepoId;

    [DataMember(Name = "recipeId")]
    public string RecipeId;

    [DataMember(Name = "revisions")]
    public RecipeRevision[] Revisions;

    [DataMember(Name = "public")]
    public bool Public = false;

    /// <summary>
    /// Orders by the parsed number, so "10" ranks above "3". Unparsable revisions rank as -1, below
    /// any valid one, and an empty array gives null.
    /// </summary>
    public RecipeRevision GetLastRevisionOrNull() {
      if (Revisions == null) {
        return null;
      }
      
      return Revisions
        .OrderByDescending(rev => rev.GetRevisionOrDefault())
        .FirstOrDefault();
    }

    public static readonly string DefaultReleaseName = "latest";
  }

  [DataContract]
  public class RecipeRevision {
    [DataMember(Name = "release")]
    public string Release;

    [DataMember(Name = "revision")]
    public string Revision;

    public int GetRevisionOrDefault(int defaultValue = -1) {
      int ret = defaultValue;
      // TryParse sets ret to 0 on failure, so the default is returned explicitly.
      if (int.TryParse(Revision, out ret)) {
        return ret;
      }
      return defaultValue;
    }
  }
}
