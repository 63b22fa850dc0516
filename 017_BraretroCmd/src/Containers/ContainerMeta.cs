using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Xvm;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Output;
using Braretro.Cmd.Security;
using Braretro.Common.Utility;
using PelvaZa;
using PelvaZa.Config;

namespace Braretro.Cmd.Containers {

/// <summary>
/// A container's meta.json: its identity, the images it runs and the settings its next start uses.
/// Arrays and sub-objects read back from an older file may be missing, so their getters give empty
/// values in place of null.
/// </summary>
[DataContract]
public class ContainerMeta {

    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "name")] public string Name;
    [DataMember(Name = "appId")] public string AppId;
    [DataMember(Name = "created")] public DateTime Created;
    [DataMember(Name = "lastModified")] public DateTime LastModifiedTime;
    [DataMember(Name = "lastSaved")] public DateTime LastSavedTime;
    [DataMember(Name = "images")] public string[] ImageNames;
    [DataMember(Name = "inputImages")] public List<string> InputImageNames;
    [DataMember(Name = "xvm")] public string XvmName;
    [DataMember(Name = "isolation")] public IsolationLevel Isolation = IsolationLevel.Full;
    [DataMember(Name = "isolationOption")] public IsolationOption IsolationOption = IsolationOption.None;
    [DataMember(Name = "startupFile")] public string StartupFile;
    [DataMember(Name = "startupVerb")] public string StartupVerb;
    [DataMember(Name = "startupTrigger")] public string StartupTrigger;
    [DataMember(Name = "startupService")] public string StartupService;
    [DataMember(Name = "workingDir")] public string WorkingDir;
    [DataMember(Name = "networkName")] public string NetworkName;
    [DataMember(Name = "virtualUserName")] public string VirtualUserName;
    [DataMember(Name = "installName")] public string InstallName;
    [DataMember(Name = "installed")] public bool IsInstalled;
    [DataMember(Name = "attachConsole")] public bool AttachConsole;
    [DataMember(Name = "enableAssemblyCache")] public bool EnableAssemblyCache;
    [DataMember(Name = "skinColor")] public uint SkinColor;
    [DataMember(Name = "hiddenDrives")] public uint HiddenDrivesBitmap;
    [DataMember(Name = "enabledVmSettings")] public string[] EnabledVmSettings;
    [DataMember(Name = "disabledVmSettings")] public string[] DisabledVmSettings;
    [DataMember(Name = "forceDisabledVmSettings")] public string[] ForceDisabledVmSettings;
    [DataMember(Name = "additionalMergeFiles")] public string[] AdditionalMergeFiles;
    [DataMember(Name = "isolationOverrides")] private string[] _isolationOverrides;
    [DataMember(Name = "env")] private string[] _envVariables;
    [DataMember(Name = "portMaps")] private string[] _portMaps;
    [DataMember(Name = "objectMaps")] private string[] _objectMaps;
    [DataMember(Name = "hosts")] private string[] _hosts;
    [DataMember(Name = "links")] private string[] _links;
    [DataMember(Name = "shortcuts")] private HashSet<string> _registeredShortcuts;
    [DataMember(Name = "mounts")] public MountConfig MountConfig = new MountConfig();
    [DataMember(Name = "sync")] public ContainerSync ContainerSync;
    [DataMember(Name = "proxy")] public ProxySettings ProxySettings;
    [DataMember(Name = "ad")] private ActiveDirectoryConfig _adConfig;

    /// <summary>Used while a build script runs; not written to meta.json.</summary>
    public StandardMetadata Metadata { get; set; }
    public CustomMetadataCollection CustomMetadata { get; set; }

    public ContainerMeta() {
        Id = Guid.NewGuid().ToString("N");
        Created = DateTime.UtcNow;
    }

    public string[] IsolationOverrides { get { return _isolationOverrides ?? (_isolationOverrides = new string[0]); } set { _isolationOverrides = value; } }
    public string[] EnvVariables { get { return _envVariables ?? (_envVariables = new string[0]); } set { _envVariables = value; } }
    public string[] PortMaps { get { return _portMaps ?? (_portMaps = new string[0]); } set { _portMaps = value; } }
    public string[] ObjectMaps { get { return _objectMaps ?? (_objectMaps = new string[0]); } set { _objectMaps = value; } }
    public string[] Hosts { get { return _hosts ?? (_hosts = new string[0]); } set { _hosts = value; } }
    public string[] Links { get { return _links ?? (_links = new string[0]); } set { _links = value; } }
    public HashSet<string> RegisteredShortcuts { get { return _registeredShortcuts ?? (_registeredShortcuts = new HashSet<string>()); } set { _registeredShortcuts = value; } }
    public ActiveDirectoryConfig ADConfig { get { return _adConfig ?? (_adConfig = new ActiveDirectoryConfig()); } set { _adConfig = value; } }

    public XvmImage Xvm {
        get { return XvmName == null ? null : new XvmImage(Image.FromString(XvmName)); }
        set { XvmName = value == null ? null : value.ToString(); }
    }

    public IsolationSetting IsolationSetting { get { return new IsolationSetting(Isolation, IsolationOption); } }

    public static ContainerMeta Deserialize(Stream stream) {
        return (ContainerMeta)new DataContractJsonSerializer(typeof(ContainerMeta)).ReadObject(stream);
    }

    /// <summary>Name and id as "name#id"; the id alone when the container has no name.</summary>
    public string PrintId(bool shortId = false) {
        string id = Hash.FormatHash(Id, shortId);
        return string.IsNullOrEmpty(Name) ? id : Name + "#" + id;
    }

    /// <summary>The time of the last save; a file never saved through storage gives its write time.</summary>
    public DateTime LastModified(Paths paths = null) {
        if (LastModifiedTime != default(DateTime)) {
            return LastModifiedTime;
        }
        string path = (paths ?? Paths.Current).GetContainerMetaPath(Id);
        return LongFile.FileExists(path) ? File.GetLastWriteTimeUtc(path) : Created;
    }

    /// <summary>
    /// The images the container runs, with their hashes; base images only when asked for. With
    /// forceInputLock the images the user named are given instead, each pinned to the hash it ran
    /// with; with useXvmTag the VM runtime image follows when the container names one.
    /// </summary>
    public IEnumerable<Image> Images(bool includeBaseImages = false, bool useXvmTag = false, bool forceInputLock = false) {
        List<Image> layers = (ImageNames ?? new string[0]).Select(Image.FromString).ToList();
        List<Image> images = layers;
        if (forceInputLock && InputImageNames != null) {
            images = InputImages().Select(input => {
                Image ran = layers.FirstOrDefault(l => l.NamespaceAndName == input.NamespaceAndName);
                return ran == null || input.Hash.IsSpecified ? input : input.Update(hash: ran.Hash);
            }).ToList();
        }
        images = images.Where(i => includeBaseImages || !Braretro.Cmd.Images.Base.BaseImage.IsCleanOrBase(i)).ToList();
        if (useXvmTag && XvmName != null) {
            images.Add(Xvm);
        }
        return images;
    }

    /// <summary>The images as the user named them when the container was made.</summary>
    public IEnumerable<Image> InputImages() {
        return (InputImageNames ?? new List<string>()).Select(Image.FromString).ToList();
    }

    public void SetInputImages(IEnumerable<Image> images) {
        InputImageNames = images.Select(i => i.ToString()).ToList();
    }

    public void SetImages(IEnumerable<ResolvedImage> images, LineOutput lineOutput = null) {
        _SetImageNames(images.Select(i => i.Source.Update(hash: i.Hash)));
    }

    public void SetImages(IEnumerable<DownloadedImages> images, LineOutput lineOutput) {
        _SetImageNames(images.Select(i => i.Source.Update(hash: i.Hash)));
    }

    private void _SetImageNames(IEnumerable<Image> images) {
        ImageNames = images.Select(i => i.ToString()).ToArray();
    }

    public void SetIsolation(IsolationLevel level, IsolationOption option, LineOutput lineOutput) {
        Isolation = level;
        IsolationOption = option;
    }

    /// <summary>
    /// The settings the container turns on: its own list, write-copy isolation when it runs at that
    /// level, and the console when it attaches one.
    /// </summary>
    public List<VmSettings> GetEnabledSettings() {
        List<VmSettings> settings = _ParseSettings(EnabledVmSettings);
        if (Isolation == IsolationLevel.WriteCopy) {
            settings.Add(VmSettings.ForceWriteCopyIsolation);
        }
        if (AttachConsole) {
            settings.Add(VmSettings.AttachConsole);
        }
        return settings;
    }

    public List<VmSettings> GetDisabledSettings() {
        return _ParseSettings(DisabledVmSettings);
    }

    /// <summary>Settings kept off even where the container's images turn them on.</summary>
    public List<VmSettings> GetForceDisabledSettings() {
        return _ParseSettings(ForceDisabledVmSettings);
    }

    /// <summary>A shallow copy, for a launch that changes settings only for that run.</summary>
    public new ContainerMeta MemberwiseClone() {
        return (ContainerMeta)base.MemberwiseClone();
    }

    private static List<VmSettings> _ParseSettings(IEnumerable<string> names) {
        var settings = new List<VmSettings>();
        foreach (string name in names ?? new string[0]) {
            VmSettings s;
            if (Enum.TryParse(name, true, out s)) {
                settings.Add(s);
            }
        }
        return settings;
    }

    /// <summary>
    /// A copy of this container under a new id (and the given name, when one is given), created now;
    /// install state and registered shortcuts stay with the original.
    /// </summary>
    public ContainerMeta ForkNewContainer(string name = null) {
        var fork = MemberwiseClone();
        fork.Id = Guid.NewGuid().ToString("N");
        fork.Name = name ?? Name;
        fork.Created = DateTime.UtcNow;
        fork.LastModifiedTime = default(DateTime);
        fork.IsInstalled = false;
        fork.InstallName = null;
        fork._registeredShortcuts = null;
        fork.ADConfig = new ActiveDirectoryConfig { DomainPermissions = ADConfig.DomainPermissions, GroupPermissions = ADConfig.GroupPermissions };
        return fork;
    }
}
}
