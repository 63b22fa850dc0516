using System;
using System.Xml;
using Microsoft.Win32;
using Braretro.Common.Net;
using Braretro.Common.Shared.WebServices;

namespace Braretro.Common.Shared.Configuration
{
    /// <summary>
    /// Provides an interface for querying app configuration based on the host state.
    /// </summary>
    public class ConfigurationManager
    {
        #region Singleton

        /// <summary>
        /// Provides access to the app's singleton instance.
        /// </summary>
        public static ConfigurationManager Current
        {
            get
            {
                // The unlocked null check skips the lock once the instance exists; the second
                // check inside the lock stops two threads that both saw null from each building an
                // instance.
                if (s_Current == null)
                {
                    lock (s_Lock)
                    {
                        if (s_Current == null)
                            s_Current = new ConfigurationManager();
                    }
                }
                return s_Current;
            }
        }

        private static Object s_Lock = new Object();
        private static ConfigurationManager s_Current = null;

        #endregion

        #region registry key enums & constants

        private const string c_ModeRegValueName = "Mode";
        private enum Mode
        {
            Normal = 0,       // Mode = 0
            Standalone        // Mode = 1
        }

        #endregion

        #region Public members

        /// <summary>
        /// Indicates whether the Spoon system is running normally or in standalone mode.
        /// </summary>
        public bool IsStandalone
        {
            get
            {
                Int32 nModeRegValue;
                // The current user's value wins; the local machine is read only when the current
                // user has none. If neither can be read, mode falls back to Normal.
                if (!Util.GetIntValueFromStartRegistry(Registry.CurrentUser, c_ModeRegValueName, out nModeRegValue) &&
                    !Util.GetIntValueFromStartRegistry(Registry.LocalMachine, c_ModeRegValueName, out nModeRegValue))
                {
                    nModeRegValue = (Int32)Mode.Normal;
                }

                // Only a value of exactly 1 counts as standalone, so any other number, such as 2,
                // is treated as normal mode.
                return nModeRegValue == (Int32)Mode.Standalone;
            }
        }

        /// <summary>
        /// Gets the plugin configuration settings.
        /// </summary>
        /// <returns>The configuration settings.</returns> 
        public PluginConfiguration2 GetPluginSettings(Version verPlugin, string sku)
        {
            // Standalone mode never calls the web service and returns fixed defaults, which have
            // no hosts and no upgrade source.
            if (IsStandalone)
                return new StandalonePluginConfiguration();

            // get the plugin configuration
            XmlNode node = null;
            using (StartService ws = StartService.Create())
            {
                ProxyHelper.CallWebService(ws, delegate(System.Web.Services.Protocols.SoapHttpClientProtocol service)
                {
                    node = ws.RetrievePluginSettings2(verPlugin.ToString(), sku);
                });
            }
            // The returned node belongs to the service response's document, so it is imported into
            // a fresh document before becoming its root element.
            XmlDocument oSource = new XmlDocument();
            oSource.AppendChild(oSource.ImportNode(node, true));

            return new PluginConfiguration2(oSource);
        }

        #endregion
    }
}
