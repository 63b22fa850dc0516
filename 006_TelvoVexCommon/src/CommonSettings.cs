/*
 * Holds product and licensing settings behind a static facade: SetAppSettings registers one
 * instance, and each public static property forwards to a protected virtual Impl member on it,
 * which a subclass may override. Field values start at built-in defaults and are replaced as the
 * base reader hands XML elements to OnSetting, which only claims names that the base class did not
 * handle. After reading, OnFinishedReadingSettings lets non-empty developer settings replace the
 * shim assembly paths. Static properties that read through the registered instance throw
 * NullReferenceException until SetAppSettings has run.
 */
using PelvaZa.Config;

namespace TelvoVex.Common
{
   using System;
   using System.Reflection;
   using System.Xml;
   using Microsoft.Win32;
   using Braretro.Common.Utility;
   using PelvaZa.Core;

   /// <inheritdoc />
   public abstract class CommonSettings : ConfigSettings
   {
      /// <summary>
      /// Default value of _publicKey, used when the settings XML has no PublicKey element.
      /// </summary>
      public const string XenocodePublicKey = "0602000000a4000052534131000400000100010041879eac764e71ff69587787e85711f93660b40caead3afc3a1da0b36a83c8d0019f46cf2c5695d25fbd177c1eeb8925f4e1feb4f19fd44106a6042d34fa8f53dedf781e5cd0bf1663847521ac13c9d7f03a8304154aa483fe1b20adbf6170c49e2379cdfdf90162aac6cb3caa07d0dda29d7cc20f431bef24d2c0992e7474b8";

      /// <summary>
      /// Instance registered by SetAppSettings; every Impl-forwarding static property dereferences
      /// it, so reading any of them before registration throws NullReferenceException.
      /// </summary>
      private static CommonSettings _this;
      /// <summary>
      /// The fields from here to _shimAssemblyPathX64 hold built-in defaults: license and account
      /// required, -1 for both timebomb day counts and "ALL" as the product code. OnSetting
      /// overwrites each one when its element appears.
      /// </summary>
      private bool _requiresLicense = true;
      private bool _requiresAccount = true;
      private int _registryBasedTimebombDays = -1;
      private int _registryBasedTimebombWarningDays = -1;
      private string _productTimebombGuid = null;
      private string _productCode = "ALL";
      private string _edition = String.Empty;
      private string _defaultWebTimeUrl = String.Empty;
      private string _publicKey = XenocodePublicKey;
      private bool _fileCopyDefault;
      private bool _phoneHome;
      private bool _acceptProductCodeALL;
      private string _shimAssemblyPathX86 = String.Empty;
      private string _shimAssemblyPathX64 = String.Empty;
      
      /// <summary>
      /// Fixed to "en"; no setting changes it.
      /// </summary>
      public static string Culture { get { return "en"; } }

      /// <summary>
      /// Must run before the forwarding static properties are read; it stores the instance for this
      /// class's facade and also registers it with the base class.
      /// </summary>
      public static void SetAppSettings(CommonSettings ver)
      {
         _this = ver;
         ConfigSettings.SetAppSettings(_this);
      }

      public static string ProductNameFlavored
      {
         get
         {
            // For a trial license the evaluation postfix is appended after a space, so a product
            // name P becomes "P " plus the postfix; otherwise the bare product name is returned.
            if (LicenseManager.IsTrial)
            {
               return String.Format("{0} {1}", AppSettings.ProductName, Messages.EvaluationNamePostfix);
            }
            else
            {
               return AppSettings.ProductName;
            }
         }
      }

      public static string DebuggerProductName
      {
         get
         {
            // A product name P gives "P Debugger".
            return String.Format("{0} Debugger", AppSettings.ProductName);
         }
      }

      /// <inheritdoc />
      protected override void GetLicenseInfoImpl(out string account, out string licensee,
         out bool isTrial, out DateTime expiration, out int expirationWarningDays)
      {
         // Fills the base class's out parameters directly from LicenseManager's current state each
         // time it is called; nothing is cached here.
         account = LicenseManager.Account;
         licensee = LicenseManager.LicenseeName;
         isTrial = LicenseManager.IsTrial;
         expiration = LicenseManager.ExpirationDateOutputs;
         expirationWarningDays = LicenseManager.ExpirationDateOutputsWarningDays;
      }

      public static bool RequiresLicense
      {
         // The pairs below follow one pattern: the static property reads a virtual Impl member on
         // the registered instance, so a subclass can override a value in code instead of through
         // the settings file.
         get { return _this.RequiresLicenseImpl; }
      }
      protected virtual bool RequiresLicenseImpl
      {
         get { return _requiresLicense; }
      }

      public static bool RequiresAccount
      {
         get { return _this.RequiresAccountImpl; }
      }
      protected virtual bool RequiresAccountImpl
      {
         get { return _requiresAccount; }
      }

      public static int RegistryBasedTimebombDays
      {
         get { return _this.RegistryBasedTimebombDaysImpl; }
      }
      protected virtual int RegistryBasedTimebombDaysImpl
      {
         get { return _registryBasedTimebombDays; }
      }

      public static int RegistryBasedTimebombWarningDays
      {
         get { return _this.RegistryBasedTimebombWarningDaysImpl; }
      }
      protected virtual int RegistryBasedTimebombWarningDaysImpl
      {
         get { return _registryBasedTimebombWarningDays; }
      }

      public static string ProductTimebombGuid
      {
         get { return _this.ProductTimebombGuidImpl; }
      }
      protected virtual string ProductTimebombGuidImpl
      {
         get { return _productTimebombGuid; }
      }

      public static string ProductCode
      {
         get { return _this.ProductCodeImpl; }
      }
      protected virtual string ProductCodeImpl
      {
         get { return _productCode; }
      }

      public static string Edition
      {
         get { return _this.EditionImpl; }
      }
      protected virtual string EditionImpl
      {
         get { return _edition; }
      }

      public static string DefaultWebTimeUrl
      {
         get { return _this.DefaultWebTimeUrlImpl; }
      }
      protected virtual string DefaultWebTimeUrlImpl
      {
         get { return _defaultWebTimeUrl; }
      }

      public static string PublicKey
      {
         get { return _this.PublicKeyImpl; }
      }
      protected virtual string PublicKeyImpl
      {
         get { return _publicKey; }
      }

      public static string ShimAssemblyPathX86
      {
         get { return _this.ShimAssemblyPathImplX86; }
      }
      protected virtual string ShimAssemblyPathImplX86
      {
         get { return _shimAssemblyPathX86; }
      }

      public static string ShimAssemblyPathX64
      {
         get { return _this.ShimAssemblyPathImplX64; }
      }
      protected virtual string ShimAssemblyPathImplX64
      {
         get { return _shimAssemblyPathX64; }
      }

      public static bool FileCopyDefault
      {
         get { return _this.FileCopyDefaultImpl; }
      }
      protected virtual bool FileCopyDefaultImpl
      {
         get { return _fileCopyDefault; }
      }

      public static bool PhoneHome
      {
         get { return _this.PhoneHomeImpl; }
      }
      protected virtual bool PhoneHomeImpl
      {
         get { return _phoneHome; }
      }

      public static bool AcceptProductCodeALL
      {
         get { return _this.AcceptProductCodeALLImpl; }
      }
      /// <summary>
      /// Unlike the other Impl members this one is public, so callers holding an instance can read
      /// it directly.
      /// </summary>
      public virtual bool AcceptProductCodeALLImpl
      {
         get { return _acceptProductCodeALL; }
      }

      public static string TrueVersionStringWithBuild
      {
         get
         {
            // Computed on first use and cached in _trueVersionString; later calls return the
            // cached text.
            if (_trueVersionString == null)
            {
               Assembly mainAssembly = Assembly.GetEntryAssembly();
               // With no entry assembly, the fallback Version(1, 0, 0) formats as "1.0.0";
               // otherwise the entry assembly's full version text is used.
               _trueVersionString = (mainAssembly == null ?
                  new Version(1, 0, 0) :
                  mainAssembly.GetName().Version).ToString();
            }
            return _trueVersionString;
         }
      }
      private static string _trueVersionString = null;

      protected override void OnFinishedReadingSettings()
      {
         // Base processing runs first. Then any non-empty developer setting replaces the shim path
         // read from XML, with environment variables in it expanded.
         base.OnFinishedReadingSettings();

         if (!String.IsNullOrEmpty(DevSettings.Get("ShimAssemblyPathX86")))
         {
            _shimAssemblyPathX86 = Environment.ExpandEnvironmentVariables(DevSettings.Get("ShimAssemblyPathX86"));
         }
         if (!String.IsNullOrEmpty(DevSettings.Get("ShimAssemblyPathX64")))
         {
            _shimAssemblyPathX64 = Environment.ExpandEnvironmentVariables(DevSettings.Get("ShimAssemblyPathX64"));
         }
      }

      protected override bool OnSetting(XmlTextReader reader)
      {
         bool ret = true;
         // The base class gets first claim on every element; only names it rejects reach this
         // switch.
         if (!base.OnSetting(reader))
         {
            switch (reader.Name)
            {
               case "StringTable":
                  StringTable.Main.LoadStringTable(reader);
                  break;
               case "VmStringTable":
                  StringTable.Vm.LoadStringTable(reader);
                  break;
               case "RequiresLicense":
                  // Each ReadElementContentAs call consumes the whole element and leaves the
                  // reader past its end tag. Content that does not parse as the requested type
                  // throws out of OnSetting.
                  _requiresLicense = reader.ReadElementContentAsBoolean();
                  break;
               case "RequiresAccount":
                  _requiresAccount = reader.ReadElementContentAsBoolean();
                  break;
               case "RegistryBasedTimebombDays":
                  _registryBasedTimebombDays = reader.ReadElementContentAsInt();
                  break;
               case "RegistryBasedTimebombWarningDays":
                  _registryBasedTimebombWarningDays = reader.ReadElementContentAsInt();
                  break;
               case "ProductTimebombGuid":
                  // String settings are trimmed, so whitespace around the element text is dropped.
                  _productTimebombGuid = reader.ReadElementContentAsString().Trim();
                  break;
               case "ProductCode":
                  _productCode = reader.ReadElementContentAsString().Trim();
                  break;
               case "Edition":
                  _edition = reader.ReadElementContentAsString().Trim();
                  break;
               case "DefaultWebTimeUrl":
                  _defaultWebTimeUrl = reader.ReadElementContentAsString().Trim();
                  break;
               case "PublicKey":
                  // The key text is lower-cased before trimming, so later comparisons against it
                  // see only lower-case letters.
                  _publicKey = reader.ReadElementContentAsString().ToLower().Trim();
                  break;
               case "ShimAssemblyPathX86":
                  // Shim paths expand environment variables as soon as they are read;
                  // OnFinishedReadingSettings may replace them afterwards.
                  _shimAssemblyPathX86 = Environment.ExpandEnvironmentVariables(reader.ReadElementContentAsString());
                  break;
               case "ShimAssemblyPathX64":
                  _shimAssemblyPathX64 = Environment.ExpandEnvironmentVariables(reader.ReadElementContentAsString());
                  break;
               case "FileCopyDefault":
                  _fileCopyDefault = reader.ReadElementContentAsBoolean();
                  break;
               case "PhoneHome":
                  _phoneHome = reader.ReadElementContentAsBoolean();
                  break;
               case "AcceptProductCodeALL":
                  _acceptProductCodeALL = reader.ReadElementContentAsBoolean();
                  break;
               default:
                  // Returning false tells the caller that neither this class nor its base
                  // recognized the element.
                  ret = false;
                  break;
            }
         }
         return ret;
      }
   }
}
