/*
 * Holds one application launch configuration as a data contract whose short JSON names are what
 * gets stored and exchanged. MainImage and TempImages are rebuilt from RepoId, AppVersion, Using
 * and Layers on every read and are not serialized. EqualsConfig compares every serialized member
 * one by one. ToJson and GetHash turn the whole object into JSON text and a hash of it, so a
 * change to any member's value changes the hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Braretro.Cmd.Images;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Security;
using PelvaZa.Core;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Newtonsoft.Json;

namespace Braretro.Cmd.Hub {
  [DataContract]
  public class AppConfig {
    /// <summary>
    /// EmitDefaultValue = false leaves a member out of the output while it holds its default (null,
    /// false, 0), so readers must treat a missing key like that default. Members without it, such
    /// as repoId, are written even when null.
    /// </summary>
    [DataMember(Name = "v", EmitDefaultValue = false)]
    public string Version;

    [DataMember(Name = "id", EmitDefaultValue = false)]
    public string Id;

    [DataMember(Name = "repoId")]
    public string RepoId;

    [DataMember(Name = "appId", EmitDefaultValue = false)]
    public string AppId;

    [DataMember(Name = "appVersion")]
    public string AppVersion;

    [DataMember(Name = "appTitle")]
    public string AppTitle;

    [DataMember(Name = "checkForUpdatesBehavior", EmitDefaultValue = false)]
    public CheckForUpdatesBehavior? CheckForUpdatesBehavior;

    [DataMember(Name = "containerName")]
    public string ContainerName;

    [DataMember(Name = "enableAssemblyCache", EmitDefaultValue = false)]
    public bool EnableAssemblyCache;

    [DataMember(Name = "enableDiagnostics", EmitDefaultValue = false)]
    public bool? EnableDiagnostics;

    [DataMember(Name = "verb", EmitDefaultValue = false)]
    public string Verb;

    [DataMember(Name = "isolation", EmitDefaultValue = false)]
    public string Isolation;

    [DataMember(Name = "mergeUser", EmitDefaultValue = false)]
    public bool MergeUser;

    [DataMember(Name = "mounts", EmitDefaultValue = false)]
    public List<MountPoint> Mounts;

    [DataMember(Name = "isolateNetwork", EmitDefaultValue = false)]
    public bool IsolateNetwork;

    [DataMember(Name = "integrationFlags", EmitDefaultValue = false)]
    public long? IntegrationFlags;

    [DataMember(Name = "routes", EmitDefaultValue = false)]
    public List<NetworkRoute> Routes;

    [DataMember(Name = "redirectedDomains")]
    public RedirectedDomain[] RedirectedDomains;

    [DataMember(Name = "layers", EmitDefaultValue = false)]
    public Layer[] Layers;

    [DataMember(Name = "using", EmitDefaultValue = false)]
    public List<string> Using;

    [DataMember(Name = "startupFile", EmitDefaultValue = false)]
    public string StartupFile;

    [DataMember(Name = "startupVerb", EmitDefaultValue = false)]
    public string StartupVerb;

    [DataMember(Name = "cmdLineArgs", EmitDefaultValue = false)]
    public string CmdLineArgs;

    [DataMember(Name = "sync", EmitDefaultValue = false)]
    public bool Sync;

    [DataMember(Name = "syncUri", EmitDefaultValue = false)]
    public Uri SyncUri;

    [DataMember(Name = "enableRemoteCommands", EmitDefaultValue = false)]
    public bool EnableRemoteCommands;

    [DataMember(Name = "existingSessionPolicy")]
    public ExistingSessionPolicy ExistingSessionPolicy;

    [DataMember(Name = "hideDrive", EmitDefaultValue = false)]
    public string HideDrive;

    [DataMember(Name = "overrideUserDisplayName", EmitDefaultValue = false)]
    public string OverrideUserDisplayName;

    [DataMember(Name = "proxyServer", EmitDefaultValue = false)]
    public string ProxyServer;

    [DataMember(Name = "proxyUsername", EmitDefaultValue = false)]
    public string ProxyUsername;

    [DataMember(Name = "proxyPassword", EmitDefaultValue = false)]
    public string ProxyPassword;

    [DataMember(Name = "proxyTargets", EmitDefaultValue = false)]
    public string[] ProxyTargets;

    [DataMember(Name = "requireBraretroDrive", EmitDefaultValue = false)]
    public bool RequireBraretroDrive;

    [DataMember(Name = "showWindow", EmitDefaultValue = false)]
    public string ShowWindow;

    [DataMember(Name = "vm", EmitDefaultValue = false)]
    public string VM;

    [DataMember(Name = "persistSession", EmitDefaultValue = false)]
    public bool? PersistSession;
    
    /// <summary>
    /// Starts from the image parsed from RepoId and pins a release only when AppVersion parses
    /// successfully. An empty or unparsable AppVersion passes a null release to Update, so RepoId
    /// "a/b" with AppVersion "" gives Image.FromString("a/b").Update(release: null).
    /// </summary>
    public Image MainImage { get {
      var repoImage = Image.FromString(RepoId);
      Release storedRelease = null;

      if (!String.IsNullOrEmpty(AppVersion)) {
        var release = Release.Parse(AppVersion);
        if (release.IsSuccess) {
          storedRelease = release.Value;
        }
      }

      return repoImage.Update(release: storedRelease);
    } }

    /// <summary>
    /// Lists the extra images in order: every entry of Using first, then the RepoId of each enabled
    /// layer, skipping disabled ones. Using is copied, so AddRange never changes the config's own
    /// list. For example, Using ["x"] with Layers [{y, enabled}, {z, disabled}] yields images for
    /// "x" then "y".
    /// </summary>
    public List<Image> TempImages { get {
      var usedImages = new List<string>(Using ?? new List<string>());

      if (Layers != null) {
        var layerImages = from l in Layers where l.Enabled select l.RepoId;
        usedImages.AddRange(layerImages);
      }

      return (from img in usedImages select Image.FromString(img)).ToList();
    } }

    [DataMember(Name = "adConfig")]
    public ActiveDirectoryConfig ADConfig = new ActiveDirectoryConfig();

    public AppConfig(string repoId) {
      RepoId = repoId;
      Id = repoId; // Id == RepoId when instantiating from repo id
    }

    /// <summary>
    /// JsonConvert builds instances through this constructor, so ADConfig's initializer runs before
    /// the JSON values are applied.
    /// </summary>
    public AppConfig() {
    }

    /// <summary>
    /// Compares field by field rather than by serialized text, and other must be non-null because
    /// its members are read without a check. Value members use ==, where two nullables match only
    /// if both are null or both hold the same value, so PersistSession null against false is
    /// unequal. A member added to the class must be added here too, or changes to it go unnoticed.
    /// </summary>
    public bool EqualsConfig(AppConfig other) {
      var ret = string.Equals(Version, other.Version) &&
                string.Equals(Id, other.Id) &&
                string.Equals(RepoId, other.RepoId) &&
                string.Equals(AppVersion, other.AppVersion) &&
                string.Equals(AppTitle, other.AppTitle) &&
                string.Equals(ContainerName, other.ContainerName) &&
                string.Equals(Verb, other.Verb) &&
                string.Equals(Isolation, other.Isolation) &&
                MergeUser == other.MergeUser &&
                IsolateNetwork == other.IsolateNetwork &&
                string.Equals(StartupFile, other.StartupFile) &&
                string.Equals(CmdLineArgs, other.CmdLineArgs) &&
                EnableAssemblyCache == other.EnableAssemblyCache &&
                Sync == other.Sync &&
                EnableRemoteCommands == other.EnableRemoteCommands &&
                string.Equals(HideDrive, other.HideDrive) &&
                string.Equals(OverrideUserDisplayName, other.OverrideUserDisplayName) &&
                string.Equals(ShowWindow, other.ShowWindow) &&
                CheckForUpdatesBehavior == other.CheckForUpdatesBehavior &&
                string.Equals(VM, other.VM) &&
                string.Equals(AppId, other.AppId) &&
                IntegrationFlags == other.IntegrationFlags &&
                PersistSession == other.PersistSession &&
                ExistingSessionPolicy == other.ExistingSessionPolicy &&
                RequireBraretroDrive == other.RequireBraretroDrive &&
                string.Equals(StartupVerb, other.StartupVerb) &&
                string.Equals(ProxyServer, other.ProxyServer) &&
                string.Equals(ProxyUsername, other.ProxyUsername) &&
                string.Equals(ProxyPassword, other.ProxyPassword) &&
                EnableDiagnostics == other.EnableDiagnostics;

      // If this side is set and other's is null, ADConfig.Equals gets null and the sequences
      // compare unequal.
      if (ADConfig != null) { ret &= ADConfig.Equals(other.ADConfig); }
      else { ret &= ADConfig == other.ADConfig; }

      // Collections are compared in order with SequenceEqual and each element's Equals, so
      // reordered routes count as different. A null list never matches an empty one: Routes null
      // against [] makes ret false.
      if (Routes != null) { ret &= other.Routes != null && Routes.SequenceEqual(other.Routes); }
      else { ret &= Routes == other.Routes; }

      if (RedirectedDomains != null) { ret &= other.RedirectedDomains != null && RedirectedDomains.SequenceEqual(other.RedirectedDomains); }
      else { ret &= RedirectedDomains == other.RedirectedDomains; }

      if (Layers != null) { ret &= other.Layers != null && Layers.SequenceEqual(other.Layers); }
      else { ret &= Layers == other.Layers; }

      // A null Mounts on this side matches only a null Mounts on other.
      if (Mounts != null) { ret &= other.Mounts != null && Mounts.SequenceEqual(other.Mounts); }
      else { ret &= Mounts == other.Mounts; }

      if (ProxyTargets != null) { ret &= other.ProxyTargets != null && ProxyTargets.SequenceEqual(other.ProxyTargets); }
      else { ret &= ProxyTargets == other.ProxyTargets; }

      if (Using != null) { ret &= other.Using != null && Using.SequenceEqual(other.Using); }
      else { ret &= Using == other.Using; }

      // Uri.Equals returns false for a null argument, so a set SyncUri against a null one is
      // unequal, while two nulls match through the reference check.
      if (SyncUri != null) { ret &= SyncUri.Equals(other.SyncUri); }
      else { ret &= SyncUri == other.SyncUri; }

      return ret;
    }

    /// <summary>
    /// JsonConvert honours the DataContract and DataMember attributes, so the output uses the short
    /// names, drops EmitDefaultValue = false members that hold defaults, and leaves out MainImage
    /// and TempImages.
    /// </summary>
    public string ToJson() {
      return JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// Any difference in the JSON text, even in list order, gives Util.GetHashFromString a
    /// different input.
    /// </summary>
    public string GetHash() {
      return Util.GetHashFromString(ToJson());
    }
  }
}
