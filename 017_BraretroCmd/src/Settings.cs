using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Authentication;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using LogManager = Braretro.Common.Logging.LogManager;

namespace Braretro.Cmd
{
  public class Settings
  {
    // Version 0 didn't have schema version stored. Version 1 was possibly buggy, forcing the hub to a legacy host
    private const int LatestSettingsVersion = 3;

    private const int DefaultGciExpirationDays = 90;
    private const bool DefaultRdpGateway = true;

    private SettingsJson _settings;

    private bool _DefaultDisableBraretroDriveValue;

    private ServiceTopology _serviceTopology;

    public static Settings Current
    {
      get
      {
        return Paths.Current.Settings;
      }
    }

    public Settings AsAllUsers()
    {
      if (_parentSettings == null)
      {
        return null;
      }
      return new Settings
      {
        _settings = _parentSettings
      };
    }

    // properties with _ComposeProperty should be updated in _PrintProperty as well

    public CompositionMode Mode
    {
      get
      {
        // Mode is read from this file, with the parent file's mode as fallback, while every other
        // property composes using only the parent file's Mode. A user-level Mode therefore never
        // decides whether the parent's values win.
        return _settings.Mode ?? _parentSettings.Mode ?? CompositionMode.Inherit;
      }
      set
      {
        _settings.Mode = value;
      }
    }

    // Path to debug, used only when the package is not Xenocode
    public string DebugXvmPath
    {
      get
      {
        return _ComposeProperty(_settings.DebugXvmPath, _parentSettings.DebugXvmPath, _parentSettings.Mode);
      }
      set
      {
        _settings.DebugXvmPath = value;
      }
    }

    public string Using
    {
      get
      {
        return _ComposeProperty(_settings.Using, _parentSettings.Using, _parentSettings.Mode);
      }
      set
      {
        _settings.Using = value;
      }
    }

    // Path for storing files downloaded during execution of any package
    public string StoragePath
    {
      get
      {
        return _ComposeProperty(_settings.StoragePath, _parentSettings.StoragePath, _parentSettings.Mode);
      }
      set
      {
        _settings.StoragePath = value;
      }
    }

    public string SandboxPath
    {
      get
      {
        return _ComposeProperty(_settings.SandboxPath, _parentSettings.SandboxPath, _parentSettings.Mode);
      }
      set
      {
        _settings.SandboxPath = value;
      }
    }

    // Path for storing svm downloaded during execution of any package
    public string ImagePath
    {
      get
      {
        return _ComposeProperty(_settings.ImagePath, _parentSettings.ImagePath, _parentSettings.Mode);
      }
      set
      {
        _settings.ImagePath = value;
      }
    }

    // Whether or not to periodically index and catalog images during cleanup
    public bool EnableImageIndexing
    {
      get
      {
        bool? result = _ComposeProperty(_settings.EnableImageIndexing, _parentSettings.EnableImageIndexing, _parentSettings.Mode);
        return result ?? true;
      }
      set
      {
        _settings.EnableImageIndexing = value;
      }
    }

    // Whether or not to download image directly from source, rather than using opportunistic transfer protocol (P2P)
    public bool EnableDirectImageDownload
    {
      get
      {
        bool? result = _ComposeProperty(_settings.EnableDirectImageDownload, _parentSettings.EnableDirectImageDownload, _parentSettings.Mode);
        return result ?? true;
      }
      set
      {
        _settings.EnableDirectImageDownload = value;
      }
    }

    // Whether or not to log DRM behavior to server/local logs
    public bool EnableDrmLogging
    {
      get
      {
        bool? result = _ComposeProperty(_settings.EnableDrmLogging, _parentSettings.EnableDrmLogging, _parentSettings.Mode);
        return result ?? true;
      }
      set
      {
        _settings.EnableDrmLogging = value;
      }
    }

    // Whether or not to use the merging file system (as opposed to CoW)
    public bool EnableMergeIsolation
    {
      get
      {
        bool? result = _ComposeProperty(_settings.EnableMergeIsolation, _parentSettings.EnableMergeIsolation, _parentSettings.Mode);
        return result ?? true;
      }
      set
      {
        _settings.EnableMergeIsolation = value;
      }
    }

    // Whether or not to use local network of host (xvm will not be able to run securely)
    public bool EnableLocalNetworkAccess
    {
      get
      {
        bool? result = _ComposeProperty(_settings.EnableLocalNetworkAccess, _parentSettings.EnableLocalNetworkAccess, _parentSettings.Mode);
        return result ?? false;
      }
      set
      {
        _settings.EnableLocalNetworkAccess = value;
      }
    }

    // Whether or not to keep a cache of the images' assemblies
    public bool EnableAssemblyCache
    {
      get
      {
        bool? result = _ComposeProperty(_settings.EnableAssemblyCache, _parentSettings.EnableAssemblyCache, _parentSettings.Mode);
        return result ?? false;
      }
      set
      {
        _settings.EnableAssemblyCache = value;
      }
    }

    // Whether or not to use local RDP gateway server for -rdp sessions
    public bool EnableRdpGateway
    {
      get
      {
        bool? result = _ComposeProperty(_settings.EnableRdpGateway, _parentSettings.EnableRdpGateway, _parentSettings.Mode);
        return result ?? DefaultRdpGateway;
      }
      set
      {
        _settings.EnableRdpGateway = value;
      }
    }

    // Property exposed thru cmdlets is the opposite of the settings because we don't want users to have to do a double negative to disable.
    public bool EnableBraretroDrive
    {
      get
      {
        // The stored value is a "disable" flag, so the getter negates the composed result. When
        // neither file sets it, it falls back to _DefaultDisableBraretroDriveValue, which is never
        // assigned here and so stays false, making the drive enabled.
        return !(_ComposeProperty(_settings.DisableBraretroDrive, _parentSettings.DisableBraretroDrive, _parentSettings.Mode) ?? _DefaultDisableBraretroDriveValue);
      }
      set
      {
        // Setting Enable to true stores DisableBraretroDrive = false, an explicit value in the
        // user file. Under Inherit that explicit value blocks the parent's value from being
        // inherited.
        _settings.DisableBraretroDrive = !value;
      }
    }

    public string BraretroDriveVersion
    {
      get
      {
        return _ComposeProperty(_settings.BraretroDriveVersion, _parentSettings.BraretroDriveVersion, _parentSettings.Mode);
      }
      set
      {
        _settings.BraretroDriveVersion = value;
      }
    }

    // Limit on the amount of data used by the application image cache in megabytes. A value of 0 means unlimited
    public long ImageCacheSizeLimit
    {
      get
      {
        // ImageCacheSizeLimit is a non-nullable long, so the user's value is never null. Under
        // Inherit the parent is therefore never used; only Override with a parent value, or a
        // parent value of 0, changes the result.
        return _ComposeProperty(_settings.ImageCacheSizeLimit, _parentSettings.ImageCacheSizeLimit, _parentSettings.Mode);
      }
      set
      {
        _settings.ImageCacheSizeLimit = value;
      }
    }

    // If set and non-zero, gc interval in minutes for background braretro.exe gci run
    public int AutoGciInterval
    {
      get
      {
        // GciInterval is a non-nullable int, so an absent value reads as 0 and the user's value
        // always wins under Inherit. A result of 0 is treated as never.
        return _ComposeProperty(_settings.GciInterval, _parentSettings.GciInterval, _parentSettings.Mode);
      }
      set
      {
        _settings.GciInterval = value;
      }
    }

    // If set and non-zero, gc expiration after idle, in days
    public int GciExpiration
    {
      get
      {
        int? result = _ComposeProperty(_settings.GciExpiration, _parentSettings.GciExpiration, _parentSettings.Mode);
        // GciExpiration is nullable, so "absent" falls back to 90 days while an explicit 0 is kept
        // and means no expiration.
        return result ?? DefaultGciExpirationDays;
      }
      set
      {
        _settings.GciExpiration = value;
      }
    }

    public ServiceTopology ServiceTopology
    {
      get
      {
        // The composed topology is cached on first read. Only the setter clears the cache, so
        // changes made to the underlying JSON by other means are not seen afterwards.
        if (_serviceTopology == null)
        {
          ServiceTopologyJson topology = _ComposeProperty(_settings.ServiceTopology, _parentSettings.ServiceTopology, _parentSettings.Mode);
          // if we have info, it must be resolved
          if (topology != null)
          {
            // can't return null since have cached a null value (potentially invalidating subsequent non-nulls)
            _serviceTopology = ServiceTopology.FromJson(topology);
          }
          // overriding from an environment variable
          string domainOverrideStr = EnvVars.GetEnvVar(EnvVars.TURBODOMAIN);
          // The environment domain replaces the configured topology only when that topology does
          // not already contain this host. When it does contain the host, the richer resolved
          // topology is kept.
          if (!string.IsNullOrEmpty(domainOverrideStr))
          {
            // A value that is not an absolute URI makes this constructor throw, which escapes the
            // getter.
            var domainOverride = new Uri(domainOverrideStr);

            if (_serviceTopology == null || !_serviceTopology.ContainsHost(domainOverride))
            {
              LogManager.Current.Trace(LogManager.TraceLevel.Info, "Domain overriden, may need to be resolved: {0}", domainOverride);

              _serviceTopology = new ServiceTopology(domainOverride);
            }
          }

          if (_serviceTopology == null)
          {
            // default topology
            _serviceTopology = new ServiceTopology(DefaultPortalServer);
          }
        }
        return _serviceTopology;
      }
      set
      {
        // The cache is cleared before storing the JSON so the next read recomposes from the new
        // value together with the environment override. A null value throws on ToJson.
        _serviceTopology = null;
        _settings.ServiceTopology = value.ToJson();
      }
    }

    public ProviderInfo ProviderInfo
    {
      get
      {
        return _ComposeProperty(_settings.ProviderInfo, _parentSettings.ProviderInfo, _parentSettings.Mode);
      }
      set
      {
        _settings.ProviderInfo = value;
      }
    }

    private SettingsJson _parentSettings = new SettingsJson();

    public Settings()
    {
      _settings = new SettingsJson();
    }

    // If parent path is provided, and the file exists, load custom settings on top of global
    public static Settings Load(string path, string parentPath)
    {
      // LoadSettingsFile never returns null, so _settings always holds an object. A missing or
      // unreadable user file yields defaults and is written back.
      Settings settings = new Settings { _settings = LoadSettingsFile(path) };

      if (!string.IsNullOrEmpty(parentPath) && LongFile.FileExists(parentPath))
      {
        // The parent file is loaded with saveOnChange false, so it is migrated in memory but never
        // rewritten. When no parent file exists, _parentSettings stays an empty SettingsJson,
        // never null, which the property getters rely on.
        settings._parentSettings = Settings.LoadSettingsFile(parentPath, false);
      }
      return settings;
    }

    /// <summary>
    /// Returns the parsed settings, or new defaults when the file is missing or unreadable. Any
    /// schema older than LatestSettingsVersion is upgraded in order: step 1 must run before step 2
    /// so the replaced hub is the one converted.
    /// </summary>
    private static SettingsJson LoadSettingsFile(string path, bool saveOnChange = true)
    {
      SettingsJson settingsJson = SettingsJson.Load(path);
      bool needsSave = false;
      if (settingsJson == null)
      {
        settingsJson = new SettingsJson();
        // A corrupt or absent file is replaced with defaults on disk when saving is allowed, so
        // its earlier content is overwritten.
        needsSave = true;
      }
      else if (settingsJson.SettingsVersion != LatestSettingsVersion)
      {
        // fix up schema from previous versions

        // 1) Fixup default HubServer from invalid legacy hub
        if (settingsJson.SettingsVersion < 2 && settingsJson.HubServer != null && settingsJson.HubServer.Host.CaseInsensitiveEquals("legacy-hub.example"))
        {
          settingsJson.HubServer = DefaultPortalServer;
        }
        // 2) Upgrade hubserver to services topology
        if (settingsJson.SettingsVersion < 3 && settingsJson.HubServer != null)
        {
          settingsJson.ServiceTopology = new ServiceTopology(settingsJson.HubServer).ToJson();
          settingsJson.HubServer = null;
        }

        // The version is stamped even when neither migration step applied, including a file with a
        // version newer than 3, which is thereby lowered to 3.
        settingsJson.SettingsVersion = LatestSettingsVersion;
        needsSave = true;
      }

      // A non-short-circuit & is used; both operands are plain bools, so the result is the same as
      // &&.
      if (saveOnChange & needsSave)
      {
        try
        {
          // Failing to persist the migration is only logged. The in-memory settings are still
          // returned and the migration will run again on the next load.
          settingsJson.Save(path);
        }
        catch (Exception e)
        {
          LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Exception saving settings on load: {0}", e);
        }
      }

      return settingsJson;
    }

    // Get the correct composition of properties depending on the mode
    private T _ComposeProperty<T>(T prop1, T prop2, CompositionMode? mode)
    {
      bool foo;
      return _ComposeProperty(prop1, prop2, mode, out foo);
    }
    /// <summary>
    /// Inherit (or no mode): the child value wins and the parent only fills a null. Override: a
    /// non-null parent value always wins. The changed output reports whether the parent supplied
    /// the result. For non-nullable value types the null checks never hold, so the child value is
    /// always returned.
    /// </summary>
    private T _ComposeProperty<T>(T prop1, T prop2, CompositionMode? mode, out bool changed)
    {
      changed = false;
      if (mode == null || mode == CompositionMode.Inherit)
      {
        if (prop1 == null && prop2 != null)
        {
          // inherit from parent
          prop1 = prop2;
          changed = true;
        }
      }
      else if (mode == CompositionMode.Override)
      {
        if (prop2 != null)
        {
          // override with parent
          prop1 = prop2;
          changed = true;
        }
      }
      return prop1;
    }

    public void Save(string path)
    {
      _settings.Save(path);
    }

    public void SaveForUser()
    {
      Save(Paths.Current.SettingsFile(false));
    }

    /// <summary>
    /// Tries https first, then falls back to http. With verify false, an unreachable domain is
    /// still stored, using the https URI, and ProviderInfo is left unchanged.
    /// </summary>
    public Return SetDomain(string newDomain, bool verify = true)
    {
      // Reading ServiceTopology here forces the cache to be populated; oldDomain itself is not
      // used afterwards.
      var oldDomain = ServiceTopology.Domain;

      Return<Uri> uriResult = Util.StringToHttpUri(newDomain, Uri.UriSchemeHttps);
      if (uriResult.IsFailure)
      {
        return Return.Failed(uriResult.ErrorMsg);
      }

      // This passes the Return<Uri> object where GetServiceSettings expects a Uri, while the http
      // path passes .Value explicitly.
      Return<ServiceSettings> settingsResult = GetServiceSettings(uriResult);
      if (settingsResult.IsFailure)
      {
        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unable to find services under domain url {0}, trying http", uriResult.Value.ToString());
        Return<Uri> uriHttpResult = Util.StringToHttpUri(newDomain, Uri.UriSchemeHttp);
        if (uriHttpResult.IsFailure)
        {
          return Return.Failed(uriHttpResult.ErrorMsg);
        }
        settingsResult = GetServiceSettings(uriHttpResult.Value);
        if (settingsResult.IsFailure)
        {
          LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unable to find services under domain url {0}", uriHttpResult.Value.ToString());
          if (verify)
          {
            return Return.Failed(Resources.Config_InvalidDomain);
          }
          ServiceTopology = new ServiceTopology(uriResult.Value);
          return Return.Success();
        }
      }

      // The whole topology is replaced through the setter so the cache is rebuilt, and the
      // server's auth info is stored alongside it.
      ServiceTopology = settingsResult.Value.Topology;
      ProviderInfo = settingsResult.Value.Auth;

      return Return.Success();
    }

    private static Return<ServiceSettings> GetServiceSettings(Uri domain)
    {
      try
      {
        var serviceSettings = ServiceSettings.Get(domain);
        return Return.Success(serviceSettings);
      }
      catch (Exception e)
      {
        return Return.Failed(e.Message);
      }
    }

    public void PrintValues(LineOutput lineOutput)
    {
      // summary

      if (_settings.Mode != null)
      {
        if (Mode == CompositionMode.Inherit)
        {
          lineOutput.OutputLine(Resources.Settings_AppliedAsDefault);
        }
        else if (Mode == CompositionMode.Override)
        {
          lineOutput.OutputLine(Resources.Settings_AppliedAsOverride);
        }
      }

      // isInherit decides whether built-in defaults are shown. Under a user-level Override,
      // properties with no value print nothing instead of the default.
      bool isInherit = (_settings.Mode ?? CompositionMode.Inherit) == CompositionMode.Inherit;

      // _ComposeProperty should match this
      _PrintProperty(lineOutput, _settings.ServiceTopology, _parentSettings.ServiceTopology, _parentSettings.Mode, Resources.Settings_DomainFormat1, isInherit);
      _PrintProperty(lineOutput, _settings.DebugXvmPath, _parentSettings.DebugXvmPath, _parentSettings.Mode, Resources.Settings_DebugVmFormat1);
      _PrintProperty(lineOutput, _settings.Using, _parentSettings.Using, _parentSettings.Mode, Resources.Settings_UsingFormat1);
      _PrintProperty(lineOutput, _settings.StoragePath, _parentSettings.StoragePath, _parentSettings.Mode, Resources.Settings_StoragePathFormat1);
      _PrintProperty(lineOutput, _settings.SandboxPath, _parentSettings.SandboxPath, _parentSettings.Mode, Resources.Settings_ContainerPathFormat1);
      _PrintProperty(lineOutput, _settings.ImagePath, _parentSettings.ImagePath, _parentSettings.Mode, Resources.Settings_ImagePathFormat1);
      // negate negations for consistency with the >/< setters
      _PrintPropertyEnabled(lineOutput, !_settings.DisableBraretroDrive, !_parentSettings.DisableBraretroDrive, _parentSettings.Mode, Resources.Settings_BraretroDriveFormat1, defaultValueToShow: isInherit ? !_DefaultDisableBraretroDriveValue : (bool?)null);
      _PrintPropertyEnabled(lineOutput, _settings.EnableImageIndexing, _parentSettings.EnableImageIndexing, _parentSettings.Mode, Resources.Settings_ImageIndexingFormat1);
      _PrintPropertyEnabled(lineOutput, _settings.EnableMergeIsolation, _parentSettings.EnableMergeIsolation, _parentSettings.Mode, Resources.Settings_MergeIsolationFormat1);
      _PrintPropertyEnabled(lineOutput, _settings.EnableLocalNetworkAccess, _parentSettings.EnableLocalNetworkAccess, _parentSettings.Mode, Resources.Settings_LocalNetworkAccessFormat1);
      _PrintPropertyEnabled(lineOutput, _settings.EnableAssemblyCache, _parentSettings.EnableAssemblyCache, _parentSettings.Mode, Resources.Settings_AssemblyCacheFormat1);
      _PrintPropertyEnabled(lineOutput, _settings.EnableDirectImageDownload, _parentSettings.EnableDirectImageDownload, _parentSettings.Mode, Resources.Settings_DirectImageDownloadFormat1);
      _PrintPropertyEnabled(lineOutput, _settings.EnableRdpGateway, _parentSettings.EnableRdpGateway, _parentSettings.Mode, Resources.Settings_RdpGatewayFormat1, defaultValueToShow: isInherit ? DefaultRdpGateway : (bool?)null);
      _PrintSizeProperty(lineOutput, _settings.ImageCacheSizeLimit, _parentSettings.ImageCacheSizeLimit, _parentSettings.Mode, Resources.Settings_ImageCacheSizeFormat1);
      _PrintIntervalProperty(lineOutput, _settings.GciInterval, _parentSettings.GciInterval, _parentSettings.Mode, Resources.Settings_GciIntervalFormat1);
      // gciExpiration is stored in days; 1440 converts it to minutes so the same interval
      // formatting can be reused. For example, 90 becomes 129600 minutes, which prints "90 days".
      _PrintIntervalProperty(lineOutput, _settings.GciExpiration, _parentSettings.GciExpiration, _parentSettings.Mode, Resources.Settings_GciExpirationFormat1, 1440, isInherit ? DefaultGciExpirationDays : (int?)null);
    }

    private void _PrintPropertyEnabled(LineOutput lineOutput, bool? prop, bool? parentProp, CompositionMode? mode, string outputFormatString, bool? defaultValueToShow = null)
    {
      bool isChanged = false;
      bool? result = _ComposeProperty(prop, parentProp, mode, out isChanged);
      // if no value, use defaultValueToShow instead
      if (result == null)
      {
        result = defaultValueToShow;
      }
      // if we have a value to show, print.
      if (result != null)
      {
        var changedStr = _GetChangedString(mode, isChanged);
        var enabledString = result.Value ? "Enabled" : "Disabled";
        lineOutput.OutputLine(string.Format(outputFormatString, enabledString) + changedStr);
      }
    }

    private void _PrintProperty(LineOutput lineOutput, string prop, string parentProp, CompositionMode? mode, string outputFormatString)
    {
      bool isChanged = false;
      string result = _ComposeProperty(prop, parentProp, mode, out isChanged);
      if (!string.IsNullOrEmpty(result))
      {
        var changedStr = _GetChangedString(mode, isChanged);
        lineOutput.OutputLine(string.Format(outputFormatString, result) + changedStr);
      }
    }

    /// <summary>
    /// The composed JSON only decides whether to print. The printed domain comes from the resolved
    /// ServiceTopology property, so the environment override and the default portal are reflected.
    /// </summary>
    private void _PrintProperty(LineOutput lineOutput, ServiceTopologyJson prop, ServiceTopologyJson parentProp, CompositionMode? mode, string outputFormatString, bool showDefault)
    {
      bool isChanged = false;
      ServiceTopologyJson result = _ComposeProperty(prop, parentProp, mode, out isChanged);
      if ((result != null || showDefault))
      {
        // need to resolve json so it can automatically expand with defaults
        var changedStr = _GetChangedString(mode, isChanged);
        lineOutput.OutputLine(string.Format(outputFormatString, this.ServiceTopology.Domain.ToString()) + changedStr);
      }
    }

    private void _PrintIntervalProperty(LineOutput lineOutput, int? intervalMinutes, int? parentIntervalMinutes, CompositionMode? mode, string outputFormatString, int conversionToMinutesMultiplier = 1, int? defaultValueToShow = null)
    {
      bool isChanged = false;
      int? result = _ComposeProperty(intervalMinutes, parentIntervalMinutes, mode, out isChanged);
      // if no value, use defaultValueToShow instead
      if (result == null)
      {
        result = defaultValueToShow;
      }
      // if we have a value to show, print.
      if (result != null)
      {
        var changedStr = _GetChangedString(mode, isChanged);
        string intervalString = result.ToString();
        // Zero or negative means the schedule is disabled, so the word is printed instead of a
        // duration.
        if (result <= 0)
        {
          intervalString = "never";
        }
        else
        {
          // This can overflow int when the result times the multiplier exceeds int range, for
          // example more than about 1.49 million days.
          var interval = TimeSpan.FromMinutes(result.Value * conversionToMinutesMultiplier);
          if (interval.TotalHours < 1)
          {
            intervalString = interval.TotalMinutes.ToString() + " " + _AddPluralUnitIf(interval.TotalMinutes, "minute");
          }
          else if (interval.TotalDays < 1)
          {
            // The ".##" format drops a leading zero and trailing zeros. For example, 90 minutes
            // prints "1.5 hours" and 120 minutes prints "2 hours".
            intervalString = interval.TotalHours.ToString(".##") + " " + _AddPluralUnitIf(interval.TotalHours, "hour");
          }
          else
          {
            intervalString = interval.TotalDays.ToString(".##") + " " + _AddPluralUnitIf(interval.TotalDays, "day");
          }
        }
        
        lineOutput.OutputLine(string.Format(outputFormatString, intervalString) + changedStr);
      }
    }

    private static string _AddPluralUnitIf(double val, string unit)
    {
      // The pluralising comparison is exact, so 1.5 gets a plural unit and only exactly 1 is
      // singular.
      return val == 1 ? unit : (unit + "s");
    }

    private void _PrintSizeProperty(LineOutput lineOutput, long size, long parentSize, CompositionMode? mode, string outputFormatString)
    {
      bool isChanged = false;
      long result = _ComposeProperty(size, parentSize, mode, out isChanged);
      var changedStr = _GetChangedString(mode, isChanged);

      string sizeString = result.ToString();
      // The size is stored in megabytes. For example, 2048 prints "2 GB" and 1572864 prints "1.5
      // TB"; zero or negative prints "unlimited". This line always prints, even when unset,
      // because 0 is a value.
      if (result <= 0)
      {
        sizeString = "unlimited";
      }
      else if (result < 1024d)
      {
        sizeString = result.ToString() + " MB";
      }
      else if (result < 1024d * 1024)
      {
        sizeString = (result / 1024d).ToString(".##") + " GB";
      }
      else
      {
        sizeString = (result / (1024d * 1024)).ToString(".##") + " TB";
      }

      lineOutput.OutputLine(string.Format(outputFormatString, sizeString) + changedStr);
    }

    private static string _GetChangedString(CompositionMode? mode, bool changed)
    {
      if (!changed)
      {
        return string.Empty;
      }
      else if (mode == null || mode == CompositionMode.Inherit)
      {
        // The mode here is the parent file's mode, so the suffix describes how the administrator's
        // value was applied.
        return " (inherited by administrator)";
      }
      else
      {
        return " (overridden by administrator)";
      }
    }

    private static readonly Uri DefaultPortalServer = new Uri("https://portal.example");

    // Settings saved to and loaded from json file
    [DataContract]
    private class SettingsJson
    {
      [DataMember(Name = "mode", EmitDefaultValue = false)]
      public CompositionMode? Mode;

      [DataMember(Name = "hub", EmitDefaultValue = false)]
      public Uri HubServer;

      [DataMember(Name = "debugXvmPath", EmitDefaultValue = false)]
      public string DebugXvmPath;

      /// <summary>
      /// EmitDefaultValue false omits a version of 0, so files written with version 0 read back as
      /// 0 and are migrated.
      /// </summary>
      [DataMember(Name = "settingsVersion", EmitDefaultValue = false)]
      public int SettingsVersion;

      [DataMember(Name = "using", EmitDefaultValue = false)]
      public string Using;

      [DataMember(Name = "storagePath", EmitDefaultValue = false)]
      public string StoragePath;

      [DataMember(Name = "containerPath", EmitDefaultValue = false)]
      public string SandboxPath;

      [DataMember(Name = "imagePath", EmitDefaultValue = false)]
      public string ImagePath;

      // json name will be "enableImageIndexing"
      [DataMember(Name = "enableImageIndexing", EmitDefaultValue = false)]
      public bool? EnableImageIndexing;

      // json name will be "enableDirectImageDownload"
      [DataMember(Name = "enableDirectImageDownload", EmitDefaultValue = false)]
      public bool? EnableDirectImageDownload;

      [DataMember(Name = "logging", EmitDefaultValue = false)]
      public bool? EnableDrmLogging;

      // json name will be "enableMergeIsolation"
      [DataMember(Name = "enableMergeIsolation", EmitDefaultValue = false)]
      public bool? EnableMergeIsolation;

      // json name will be "enableLocalNetworkAccess"
      [DataMember(Name = "enableLocalNetworkAccess", EmitDefaultValue = false)]
      public bool? EnableLocalNetworkAccess;

      // json name will be "enableAssemblyCache"
      [DataMember(Name = "enableAssemblyCache", EmitDefaultValue = false)]
      public bool? EnableAssemblyCache;

      // json name will be "enableRdpGateway"
      [DataMember(Name = "enableRdpGateway", EmitDefaultValue = false)]
      public bool? EnableRdpGateway;

      /// <summary>
      /// The JSON name is kept as "braretro-drive-disabled" so existing files keep loading;
      /// renaming it silently drops stored values.
      /// </summary>
      [DataMember(Name = "braretro-drive-disabled", EmitDefaultValue = false)]
      public bool? DisableBraretroDrive;

      [DataMember(Name = "braretroDriveVersion", EmitDefaultValue = false)]
      public string BraretroDriveVersion;

      // json name will be serviceTopology
      [DataMember(Name = "serviceTopology", EmitDefaultValue = false)]
      public ServiceTopologyJson ServiceTopology;

      [DataMember(Name = "imageCacheSizeLimit", EmitDefaultValue = false)]
      public long ImageCacheSizeLimit;

      // Period in minutes to automatically gc. 0 means never.
      [DataMember(Name = "gciInterval", EmitDefaultValue = false)]
      public int GciInterval;

      // Time after having been idle(not in use) after which an container/application image should be deleted. 0 is no expiration.
      // this nullable type distinguishes a missing value from an explicit one
      [DataMember(Name = "gciExpiration", EmitDefaultValue = false)]
      public int? GciExpiration;

      [DataMember(Name = "providerInfo", EmitDefaultValue = false)]
      public ProviderInfo ProviderInfo;

      public SettingsJson()
      {
        // This constructor runs only when creating new settings. The data-contract serializer does
        // not call constructors, so a loaded file without a version has 0.
        SettingsVersion = LatestSettingsVersion;
      }

      public static SettingsJson Load(string path)
      {
        if (LongFile.FileExists(path))
        {
          var serializer = new DataContractJsonSerializer(typeof(SettingsJson));
          try
          {
            using (FileStream pathStream = FileExt.RetryingOpenRead(path))
            {
              return (SettingsJson)serializer.ReadObject(pathStream);
            }
          }
          catch (Exception e)
          {
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while reading settings file {0}: {1}", path, e);
          }
        }
        return null;
      }

      public void Save(string path)
      {
        // ensure directories exist
        LongFile.CreateDirectory(LongFile.GetDirectoryName(path), true);

        var serializer = new DataContractJsonSerializer(typeof(SettingsJson));
        using (FileStream stream = FileExt.RetryingCreate(path))
        {
          serializer.WriteObject(stream, this);
        }
      }
    }

    public enum CompositionMode
    {
      Inherit,
      Override
    }
  }

}
