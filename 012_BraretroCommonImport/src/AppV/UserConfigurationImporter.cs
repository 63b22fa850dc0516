/*
 * Applies an App-V user configuration XML file to a Configuration. Load checks that the root
 * element is UserConfiguration in the App-V user configuration namespace; if either check fails it
 * returns false and changes nothing. Otherwise Import walks the top-level elements. Application
 * entries found in the caller's appCache become startup files, and each enabled subsystem is
 * handed to ConfigurationImporter or DynamicConfigurationImporter. XmlUtil supplies helpers that
 * look up an element or an attribute and return false when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IWshRuntimeLibrary;

using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Utility;

using File = System.IO.File;
using Path = System.IO.Path;

using Icon = PelvaZa.Core.Images.Icon.Icon;

using XElement = System.Xml.Linq.XElement;
using XNamespace = System.Xml.Linq.XNamespace;
using XName = System.Xml.Linq.XName;
using XAttribute = System.Xml.Linq.XAttribute;

namespace Braretro.Common.Import.AppV
{
	public class UserConfigurationImporter
	{
		/// <summary>
		/// XElement.Load is not guarded, so a missing or malformed file throws to the caller.
		/// </summary>
		public static bool Load(string xmlPath, Configuration config, VirtualNodeIsolation isolation, Dictionary<string, Application> appCache, Dictionary<string, ResourceIcon> iconCache)
		{
			var rootNode = XElement.Load(xmlPath);
			var ns = rootNode.GetDefaultNamespace();

			// Both the root name and the namespace are compared ignoring case.
			if (!string.Equals(rootNode.Name.LocalName, "UserConfiguration", StringComparison.OrdinalIgnoreCase) ||
				!string.Equals(ns.NamespaceName, "http://schemas.microsoft.com/appv/2010/userconfiguration", StringComparison.OrdinalIgnoreCase))
				return false;

			ImportLog.LogInfo(ImportResources.ImportUserConfigurationFormat, xmlPath);

			Import(rootNode, ns, config, isolation, appCache, iconCache);
			return true;
		}

		public static void Import(XElement xml, XNamespace ns, Configuration config, VirtualNodeIsolation isolation, Dictionary<string, Application> appCache, Dictionary<string, ResourceIcon> iconCache)
		{
			var subElements = xml.Elements();
			foreach (var se in subElements)
			{
				var seName = se.Name.LocalName;
				if (seName == "Applications")
				{
					// Only Application elements in the document's default namespace are read.
					var appIDs = se.Elements(ns + "Application");
					foreach (var appID in appIDs)
					{
						string appIDValue;
						XmlUtil.TryGetXElementAttribute(appID, "Id", out appIDValue);
						Application app;
						appCache.TryGetValue(appIDValue, out app);
						// Ids missing from the cache, and applications with an empty Target, are
						// passed over without logging.
						if (app != null && !string.IsNullOrEmpty(app.Target))
						{
							StartupFile sf = new StartupFile(config, Pathing.ReplacePathTokens(app.Target), app.Name, null, false, TargetArchitecture.AnyCpu);
							config.StartupFiles.Add(sf);
						}
					}
				}
				else if (seName == "Subsystems")
				{
					var subsystems = se.Elements();

					foreach (var siSub in subsystems)
					{
						// With no Enabled attribute the subsystem is processed. bool.TryParse
						// ignores case, so "True" passes, while "1" or any other unparseable text
						// counts as false and the subsystem is skipped.
						var enabled = siSub.Attribute("Enabled");
						if (enabled != null)
						{
							bool tmpEnabled;
							bool.TryParse(enabled.Value, out tmpEnabled);

							//If not enabled, skip this node
							if (!tmpEnabled)
								continue;
						}

						var siSubName = siSub.Name.LocalName;
						switch (siSubName)
						{
							// Both subsystems import only their Extensions child; without one they
							// do nothing.
							case "Shortcuts":
							case "FileTypeAssociations":
								var oldExt = siSub.Element(ns + "Extensions");
								if (oldExt != null)
									ConfigurationImporter.ImportExtensions(oldExt, config, iconCache);
								break;
							case "Registry":
								DynamicConfigurationImporter.ImportRegistryUpdates(siSub, ns, config, isolation);
								break;
							case "EnvironmentVariables":
								DynamicConfigurationImporter.ImportEnvironmentVariableUpdates(siSub, ns, config);
								break;
							default:
								ImportLog.LogInfo("Skipping user configuration subsystem: {0}", siSubName);
								break;
						}
					}
				}
				else
				{
					ImportLog.LogInfo("Skipping user configuration: {0}", seName);
				}
			}
		}
	}

	public class XmlUtil
	{
		/// <summary>
		/// Looks the child up in the given namespace. XElement.Value is the combined text of all
		/// descendant text nodes.
		/// </summary>
		public static bool TryGetXElementValue(XElement parent, XNamespace ns, string name, out string value)
		{
			value = null;
			var element = parent.Element(ns + name);
			if (element != null)
			{
				value = element.Value;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The attribute name has no namespace, so only unqualified attributes match. When the
		/// attribute is missing, value is null and the method returns false.
		/// </summary>
		public static bool TryGetXElementAttribute(XElement parent, string name, out string value)
		{
			value = null;
			var attribute = parent.Attribute(name);
			if (attribute != null)
			{
				value = attribute.Value;
				return true;
			}
			return false;
		}
	}
}
