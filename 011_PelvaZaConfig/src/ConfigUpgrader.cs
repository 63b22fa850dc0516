/*
 * Upgrades a saved configuration stream to the newest XML layout this code knows by running a
 * fixed chain of migration steps in ascending version order. UpgradeIf reads the root's version
 * and refuses files whose first version component is above Configuration.MajorVersion. For each
 * step whose threshold the file version compares below, it parses the stream once through _LoadIf
 * and lets the step rewrite the shared XmlDocument in place. Each step assumes the shape left by
 * the steps before it: the root becomes Configuration in the 6.1.315 step, and attribute names
 * turn camelCase in the 6.2.385 step. If any step ran, the document is saved to a new
 * MemoryStream; otherwise the caller's stream comes back rewound.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Braretro.Common.Utility;

namespace PelvaZa.Config
{
    /// <summary>
    /// Has only static members and no fields. Callers use UpgradeIf; every other member is a
    /// private step or helper, and they share state only through the one XmlDocument passed between
    /// them.
    /// </summary>
    public class ConfigUpgrader
    {
        /// <summary>
        /// Returns a stream at position 0 that holds the configuration in the newest layout. The
        /// input must be seekable, because its Position is reset after the version is read and
        /// XmlDocument.Load then reads it from the start. When no step applies, the same stream
        /// object comes back. Otherwise a new MemoryStream is returned, and the input is not closed
        /// here.
        /// </summary>
        public static Stream UpgradeIf( Stream stm )
        {
            // The reader is used only to reach the root element and read its version attribute;
            // the full parse happens later in _LoadIf on the same stream.
            XmlTextReader xtr = new XmlTextReader(stm);
            xtr.MoveToContent();
            // Both spellings are tried because the attribute's case depends on the layout. Older
            // roots carry Version, while the Configuration root written by
            // _Upgrade_6_0_252_TO_6_1_315 carries version.
            string version = xtr.GetAttribute("version");
            if( string.IsNullOrEmpty(version) )
                version = xtr.GetAttribute("Version");

            // inVersion is never updated as steps run. Each threshold is compared with the file's
            // own version, so a file runs every step whose threshold it compares below, in the
            // order written here.
            GenericVersion inVersion = new GenericVersion(version);
            // Rewinds past whatever the reader consumed, so _LoadIf, or the caller when nothing is
            // upgraded, reads from the first byte.
            stm.Position = 0;

            // Only the first version component is compared. For example, if
            // Configuration.MajorVersion were 10, a file marked 11.0 would be refused here, while
            // any file whose first component is 10 or less passes. The Cardinality test keeps the
            // indexer from being read on a version with no components.
            if (inVersion.Cardinality > 0 && inVersion[0] > Configuration.MajorVersion)
                throw new InvalidConfigException(string.Format("This xappl was saved by a newer version (format {0}); this version reads format {1} and older.", version, Configuration.MajorVersion));

            // Stays null until the first applicable step. _LoadIf fills it once, and every later
            // step edits the same instance. Whether it is still null at the end decides if a new
            // stream is produced.
            XmlDocument xmlDoc = null;

            // Every block below follows one pattern: build the step's threshold, and if the file
            // is older, load the document when needed and run the step. A new step belongs at the
            // end with a higher threshold, and its body may assume the layout produced by the
            // steps above it.
            GenericVersion migrator = new GenericVersion("6.0.101");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_5_2_TO_6_0_101(xmlDoc);
            }

            migrator = new GenericVersion("6.0.112");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_101_TO_6_0_112(xmlDoc);
            }

            // This step turns a GarraRio root into Garrario. The steps after it, up to the 6.1.315
            // one, look up the root only as Garrario.
            migrator = new GenericVersion("6.0.127");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_112_TO_6_0_127(xmlDoc);
            }

            migrator = new GenericVersion("6.0.185");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_127_TO_6_0_185(xmlDoc);
            }

            migrator = new GenericVersion("6.0.200");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_185_TO_6_0_200(xmlDoc);
            }

            migrator = new GenericVersion("6.0.203");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_200_TO_6_0_203(xmlDoc);
            }

            migrator = new GenericVersion("6.0.252");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_203_TO_6_0_252(xmlDoc);
            }

            // From this step on the root element is Configuration rather than Garrario, so every
            // later step looks up //Configuration.
            migrator = new GenericVersion("6.1.315");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_252_TO_6_1_315(xmlDoc);
            }

            // Runs after the root rename and before the camelCase pass. It turns Behavior
            // attributes into Isolation while attribute names are still PascalCase.
            migrator = new GenericVersion("6.2.339");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_0_315_TO_6_2_339(xmlDoc);
            }

            migrator = new GenericVersion("6.2.354");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_2_339_TO_6_2_354(xmlDoc);
            }

            // This step changes every attribute name in the document to camelCase. Steps above it
            // read names such as Name and Value; steps below it read name, version and the like.
            migrator = new GenericVersion("6.2.385");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_2_354_TO_6_2_385(xmlDoc);
            }

            migrator = new GenericVersion("7.0.93");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_6_2_385_TO_7_0_93(xmlDoc);
            }

            migrator = new GenericVersion("7.0.110");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_7_0_93_TO_7_0_110(xmlDoc);
            }

            migrator = new GenericVersion("7.0.154");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_7_0_110_TO_7_0_154(xmlDoc);
            }

            migrator = new GenericVersion("8.0.1101");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_7_0_154_TO_8_0_1101(xmlDoc);
            }

            migrator = new GenericVersion("8.0.1258");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_8_0_1101_TO_8_0_1258(xmlDoc);
            }

            migrator = new GenericVersion("8.1.1306");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_8_0_1258_TO_8_1_1306(xmlDoc);
            }

            migrator = new GenericVersion("9.1.1439");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_8_1_1306_TO_9_1_1438(xmlDoc);
            }

            migrator = new GenericVersion("9.1.1466");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_9_1_1438_TO_9_1_1466(xmlDoc);
            }

            // From here on the thresholds have two components. How a three-component file version
            // compares with them is decided by GenericVersion.
            migrator = new GenericVersion("10.2");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_9_1_1466_TO_10_2(xmlDoc);
            }

            migrator = new GenericVersion("10.4");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_2_TO_10_4(xmlDoc);
            }

            migrator = new GenericVersion("10.5");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_4_TO_10_5(xmlDoc);
            }

            migrator = new GenericVersion("10.6");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_5_TO_10_6(xmlDoc);
            }

            migrator = new GenericVersion("10.7");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_6_TO_10_7(xmlDoc);
            }

            migrator = new GenericVersion("10.8");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_7_TO_10_8(xmlDoc);
            }

            migrator = new GenericVersion("10.9");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_8_TO_10_9(xmlDoc);
            }

            migrator = new GenericVersion("10.10");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_9_TO_10_10(xmlDoc);
            }

            migrator = new GenericVersion("10.11");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_10_TO_10_11(xmlDoc);
            }

            migrator = new GenericVersion("10.12");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_11_TO_10_12(xmlDoc);
            }

            migrator = new GenericVersion("10.13");
            if (inVersion < migrator)
            {
                _LoadIf(stm, ref xmlDoc);
                _Upgrade_10_12_TO_10_13(xmlDoc);
            }

            // xmlDoc is non-null only if at least one step ran. A file that needs no step is
            // therefore passed back without being reparsed or reserialized.
            if (xmlDoc != null)
            {
                // The upgraded XML goes into a fresh stream, which leaves the caller's stream as
                // it was. Rewinding to 0 lets the caller read the result from the start.
                stm = new MemoryStream();
                xmlDoc.Save(stm);
                stm.Flush();
                stm.Position = 0;
            }

            return stm;
        }

        /// <summary>
        /// Moves a 5.2 layout toward 6.0.101. It puts the file system, registry, environment and
        /// services under one new layer named "Default". The root may still be spelled "GarraRio"
        /// here, because that name is only fixed by a later step.
        /// </summary>
        private static void _Upgrade_5_2_TO_6_0_101(XmlDocument xmlDoc)
        {
            // The descendant search finds the root under either spelling. The document must have
            // one of the two names, because every later statement here dereferences xmlRoot.
            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Garrario");
            if (xmlRoot == null)
                xmlRoot = xmlDoc.SelectSingleNode("//GarraRio");

            // always get rid of Proxy
            XmlNode xmlProxy = xmlRoot.SelectSingleNode("Proxy");
            if (xmlProxy != null)
                xmlRoot.RemoveChild(xmlProxy);

            // fix up ProjectType
            XmlNode xmlProject = xmlRoot.SelectSingleNode("ProjectType");
            if (xmlProject != null)
            {
                // Only the exact value Appliance is rewritten. Any other ProjectType value,
                // including the same word in a different case, is left alone.
                XmlAttribute xmlProjType = xmlProject.Attributes["Value"];
                if (xmlProjType != null && xmlProjType.Value == "Appliance")
                    xmlProjType.Value = "Application";
            }

            // get the assemblies node
            XmlNode xmlAssemblies = xmlRoot.SelectSingleNode("ProcessedFiles");
            // Either container name counts: ProcessedFiles is tried first, then Assemblies. The
            // result is used only for the presence check below.
            if (xmlAssemblies == null)
                xmlAssemblies = xmlRoot.SelectSingleNode("Assemblies");

            // True when the root has neither ProcessedFiles nor Assemblies. In that case an
            // Enabled attribute already on VirtualMachine is set to True below.
            bool bProxyDidnExist = (xmlAssemblies == null);


            // per-component -- all 5.2.x builds are DX9a /  x86 only, so hardcode that
            //                  also put all services in Default layer
            //                  and enable if it's compat mode

            XmlNode xmlVM = xmlRoot.SelectSingleNode("VirtualMachine");
            if (xmlVM != null)
            {
                if (bProxyDidnExist)
                {
                    // Only an Enabled attribute that already exists is changed; none is created
                    // when it is missing. bool.TrueString writes the text True.
                    XmlAttribute enabled = xmlVM.Attributes["Enabled"];
                    if (enabled != null)
                        enabled.Value = bool.TrueString;
                }

                // per layer stuff
                XmlElement xmlVirtualLayers = xmlDoc.CreateElement("VirtualLayers");
                // VirtualLayers is attached to VirtualMachine at once. The Default layer is
                // attached only at the end of this block, after its sections have been moved into
                // it.
                xmlVM.AppendChild(xmlVirtualLayers);
                // The attribute is written as Name with a capital N because attribute names stay
                // PascalCase until _Upgrade_6_2_354_TO_6_2_385. Later steps find this layer
                // through that attribute and the value Default.
                XmlElement xmlDefaultLayer = xmlDoc.CreateElement("VirtualLayer");
                XmlAttribute name = xmlDoc.CreateAttribute("Name");
                name.Value = "Default";
                xmlDefaultLayer.Attributes.Append(name);


                // VFS
                XmlNode xmlVFS = xmlVM.SelectSingleNode("VirtualFilesystem");
                if (xmlVFS != null)
                {
                    // Each section is detached from VirtualMachine and then appended to the layer.
                    // Whatever order the sections had before, the layer ends up with filesystem,
                    // registry, environment and services in that order.
                    xmlVM.RemoveChild(xmlVFS);
                    xmlDefaultLayer.AppendChild(xmlVFS);
                }
                // VR
                XmlNode xmlVR = xmlVM.SelectSingleNode("VirtualRegistry");
                if (xmlVR != null)
                {
                    xmlVM.RemoveChild(xmlVR);
                    xmlDefaultLayer.AppendChild(xmlVR);
                }
                // ENV
                XmlNode xmlEnv = xmlVM.SelectSingleNode("EnvironmentVariables");
                if (xmlEnv != null)
                {
                    xmlVM.RemoveChild(xmlEnv);
                    xmlDefaultLayer.AppendChild(xmlEnv);
                }
                // services
                XmlNode xmlVirtualServices = xmlVM.SelectSingleNode("VirtualServices");
                if (xmlVirtualServices != null)
                {
                    xmlVM.RemoveChild(xmlVirtualServices);
                    xmlDefaultLayer.AppendChild(xmlVirtualServices);
                }

                xmlVirtualLayers.AppendChild(xmlDefaultLayer);
            }
        }

        /// <summary>
        /// Moves descriptive attributes of VirtualMachine into a StandardMetadata element and turns
        /// service keys in the Default layer's registry into VirtualService elements. It also
        /// rewrites the Msi ApplicationFolder. Layers not named Default are not converted.
        /// </summary>
        private static void _Upgrade_6_0_101_TO_6_0_112(XmlDocument xmlDoc)
        {
            // The root may still have either spelling here, because the rename to Garrario happens
            // one step later.
            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Garrario");
            if (xmlRoot == null)
                xmlRoot = xmlDoc.SelectSingleNode("//GarraRio");


            XmlNode xmlVM = xmlRoot.SelectSingleNode("VirtualMachine");
            if (xmlVM != null)
            {
                // add the standardMetadata element
                XmlElement xmlStandardMetadata = xmlDoc.CreateElement("StandardMetadata");
                // StandardMetadata is added to the root, not to VirtualMachine, and only when
                // VirtualMachine exists.
                xmlRoot.AppendChild(xmlStandardMetadata);

                // All five attributes are read here and turned into metadata items below. They are
                // then removed from VirtualMachine whether or not they produced an item, so an
                // @INHERIT@ value is dropped rather than carried over.
                XmlAttribute xmlTitle = xmlVM.Attributes["Title"];
                XmlAttribute xmlPublisher = xmlVM.Attributes["Publisher"];
                XmlAttribute xmlDesc = xmlVM.Attributes["Description"];
                XmlAttribute xmlWeb = xmlVM.Attributes["Website"];
                XmlAttribute xmlVersion = xmlVM.Attributes["Version"];
                // _AddMetadata skips attributes that are missing or hold @INHERIT@, so
                // StandardMetadata can end up with fewer than five items, or none. Items appear in
                // the order title, publisher, description, website, version.
                _AddMetadata(xmlDoc, xmlStandardMetadata, xmlTitle);
                _AddMetadata(xmlDoc, xmlStandardMetadata, xmlPublisher);
                _AddMetadata(xmlDoc, xmlStandardMetadata, xmlDesc);
                _AddMetadata(xmlDoc, xmlStandardMetadata, xmlWeb);
                _AddMetadata(xmlDoc, xmlStandardMetadata, xmlVersion);
                // remove old metadata
                xmlVM.Attributes.Remove(xmlTitle);
                xmlVM.Attributes.Remove(xmlPublisher);
                xmlVM.Attributes.Remove(xmlDesc);
                xmlVM.Attributes.Remove(xmlWeb);
                xmlVM.Attributes.Remove(xmlVersion);


                // per-layer we need to convert registry service entries to the new services entries and throwout the old ones
                XmlNode xmlVirtualLayers = xmlVM.SelectSingleNode("VirtualLayers");
                if (xmlVirtualLayers != null)
                {
                    // Only a layer whose Name is exactly Default is converted. For files that
                    // passed through the 5.2 step, that is the only layer there is.
                    foreach (XmlNode xmlLayer in xmlVirtualLayers.ChildNodes)
                    {
                        if (_AttribCompare(xmlLayer, "Name", "Default"))
                        {
                            if (xmlLayer != null)
                            {
                                //look thru the registry to see if there are any Services to convert and convert them
                                List<Service> serviceList = new List<Service>();
                                // serviceList collects the converted services while the registry
                                // is walked. They are written out only after the walk, when the
                                // VirtualServices section is rebuilt in one go.
                                XmlNode xmlReg = xmlLayer.SelectSingleNode("VirtualRegistry");
                                if (xmlReg != null)
                                {
                                    // The nested loops descend through LocalMachine, SYSTEM,
                                    // CurrentControlSet and Services by the RootType or Name of
                                    // each level. Each level breaks after its first match, so only
                                    // the first branch with a given name is searched.
                                    foreach (XmlNode xmlRegRoot in xmlReg)
                                    {
                                        if (_AttribCompare(xmlRegRoot, "RootType", "LocalMachine"))
                                        {
                                            foreach (XmlNode xmlRoot1 in xmlRegRoot)
                                            {
                                                if (_AttribCompare(xmlRoot1, "Name", "SYSTEM"))
                                                {
                                                    foreach (XmlNode xmlRoot2 in xmlRoot1)
                                                    {
                                                        if (_AttribCompare(xmlRoot2, "Name", "CurrentControlSet"))
                                                        {
                                                            foreach (XmlNode xmlRoot3 in xmlRoot2)
                                                            {
                                                                if (_AttribCompare(xmlRoot3, "Name", "Services"))
                                                                {
                                                                    foreach (XmlNode xmlService in xmlRoot3)
                                                                    {
                                                                        // filter out unwanted entries i.e. keys that are not "Override" keys
                                                                        XmlAttribute xmlBehavior = xmlService.Attributes["Behavior"];
                                                                        // Only keys marked Behavior Override become
                                                                        // services. Merge keys and keys without Behavior are
                                                                        // skipped, yet they are still deleted when the whole
                                                                        // Services key is removed below.
                                                                        if (xmlBehavior != null && xmlBehavior.Value == "Override")
                                                                        {
                                                                            // find out in is a service entry or another key and only process services
                                                                            XmlAttribute xmlName = xmlService.Attributes["Name"];
                                                                            if (xmlName != null && !string.IsNullOrEmpty(xmlName.Value))
                                                                            {
                                                                                // Each field keeps its default, null or 0, unless a
                                                                                // child with the matching Name has a non-empty
                                                                                // Value.
                                                                                string serviceName = xmlName.Value;
                                                                                string displayName = null;
                                                                                int startType = 0;
                                                                                int svcType = 0;
                                                                                int errorControl = 0;
                                                                                string imagePath = null;
                                                                                string description = null;
                                                                                string serviceUser = null;
                                                                                // ValueCount counts successful reads of the five
                                                                                // required properties: DisplayName, Start, Type,
                                                                                // ErrorControl and ImagePath. Description and
                                                                                // ObjectName are read when present but never
                                                                                // counted.
                                                                                int ValueCount = 0;

                                                                                // Children without a Name, or with names outside the
                                                                                // switch, are ignored. The count is per child node,
                                                                                // so a property listed twice counts twice.
                                                                                foreach (XmlNode xmlProperty in xmlService.ChildNodes)
                                                                                {
                                                                                    XmlAttribute xmlPropertyName = xmlProperty.Attributes["Name"];
                                                                                    if (xmlPropertyName != null && !string.IsNullOrEmpty(xmlPropertyName.Value))
                                                                                    {
                                                                                        switch (xmlPropertyName.Value)
                                                                                        {
                                                                                            case "DisplayName":
                                                                                                {
                                                                                                    // _GetValue leaves the field unchanged and returns
                                                                                                    // false when Value is missing or empty. The int
                                                                                                    // overload also returns false when the text does not
                                                                                                    // parse as an integer.
                                                                                                    if (_GetValue(xmlProperty, ref displayName))
                                                                                                        ValueCount++;
                                                                                                    break;
                                                                                                }
                                                                                            case "Start":
                                                                                                {
                                                                                                    if (_GetValue(xmlProperty, ref startType))
                                                                                                        ValueCount++;
                                                                                                    break;
                                                                                                }
                                                                                            case "Type":
                                                                                                {
                                                                                                    if (_GetValue(xmlProperty, ref svcType))
                                                                                                        ValueCount++;
                                                                                                    break;
                                                                                                }
                                                                                            case "ErrorControl":
                                                                                                {
                                                                                                    if (_GetValue(xmlProperty, ref errorControl))
                                                                                                        ValueCount++;
                                                                                                    break;
                                                                                                }
                                                                                            case "ImagePath":
                                                                                                {
                                                                                                    if (_GetValue(xmlProperty, ref imagePath))
                                                                                                        ValueCount++;
                                                                                                    break;
                                                                                                }
                                                                                            case "Description":
                                                                                                {
                                                                                                    _GetValue(xmlProperty, ref description);
                                                                                                    break;
                                                                                                }
                                                                                            case "ObjectName":
                                                                                                {
                                                                                                    _GetValue(xmlProperty, ref serviceUser);
                                                                                                    break;
                                                                                                }
                                                                                        }
                                                                                    }
                                                                                }
                                                                                // Five is reached when every required property was
                                                                                // read once. For example, a key with DisplayName,
                                                                                // Start 2, Type 16, ErrorControl 1 and ImagePath
                                                                                // gives 5 and is converted; without ImagePath it
                                                                                // gives 4, and the key yields no service.
                                                                                if (ValueCount >= 5)
                                                                                {
                                                                                    //convert to new Service format
                                                                                    Service service = new Service(serviceName, imagePath, displayName, description, serviceUser, false,
                                                                                        VirtualServiceStartType.Parse(startType), svcType, errorControl, false, 0, string.Empty, null, null, null);
                                                                                    // Only services that passed the count join
                                                                                    // serviceList. VirtualServiceStartType.Parse above
                                                                                    // turned the numeric Start into the object whose
                                                                                    // Code is written back below.
                                                                                    serviceList.Add(service);
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    // blow away the old service entries
                                                                    xmlRoot3.ParentNode.RemoveChild(xmlRoot3);
                                                                    // The whole Services key, with every subkey, has
                                                                    // just been removed. This break leaves the loop over
                                                                    // its parent's children right after the removal, and
                                                                    // the breaks that follow end the outer levels the
                                                                    // same way.
                                                                    break;
                                                                }
                                                            }
                                                            break;
                                                        }
                                                    }
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                } //end of converting registry entries

                                //Add all of the services to the new Element
                                XmlNode xmlVirtualServices = xmlLayer.SelectSingleNode("VirtualServices");
                                // A new VirtualServices element is added when the layer has none.
                                // An existing one is cleared with RemoveAll, which drops its
                                // attributes as well as its children. The converted services
                                // therefore replace whatever it held, even when serviceList is
                                // empty.
                                if (xmlVirtualServices == null)
                                {
                                    xmlVirtualServices = xmlDoc.CreateElement("VirtualServices");
                                    xmlLayer.AppendChild(xmlVirtualServices);
                                }
                                else
                                    xmlVirtualServices.RemoveAll();

                                foreach (Service service in serviceList)
                                {
                                    {
                                        // Each service becomes one VirtualService element with ten
                                        // attributes read from the Service object.
                                        // XmlConvert.ToString writes booleans as true or false and
                                        // integers in invariant form, so the text does not depend
                                        // on the current culture.
                                        XmlElement xmlServiceNode = xmlDoc.CreateElement("VirtualService");
                                        XmlAttribute xmlServiceName = xmlDoc.CreateAttribute("Name");
                                        xmlServiceName.Value = service.Name;
                                        xmlServiceNode.Attributes.Append(xmlServiceName);
                                        XmlAttribute xmlAutoStart = xmlDoc.CreateAttribute("AutoStart");
                                        xmlAutoStart.Value = XmlConvert.ToString(service.AutoStart);
                                        xmlServiceNode.Attributes.Append(xmlAutoStart);
                                        XmlAttribute xmlCmdLine = xmlDoc.CreateAttribute("CommandLine");
                                        xmlCmdLine.Value = service.CommandLine;
                                        xmlServiceNode.Attributes.Append(xmlCmdLine);
                                        XmlAttribute xmlFriendlyName = xmlDoc.CreateAttribute("FriendlyName");
                                        xmlFriendlyName.Value = service.FriendlyName;
                                        xmlServiceNode.Attributes.Append(xmlFriendlyName);
                                        XmlAttribute xmlDescription = xmlDoc.CreateAttribute("Description");
                                        xmlDescription.Value = service.Description;
                                        xmlServiceNode.Attributes.Append(xmlDescription);
                                        XmlAttribute xmlObjectName = xmlDoc.CreateAttribute("ObjectName");
                                        xmlObjectName.Value = service.ObjectName;
                                        xmlServiceNode.Attributes.Append(xmlObjectName);
                                        XmlAttribute xmlKeepAlive = xmlDoc.CreateAttribute("KeepAlive");
                                        xmlKeepAlive.Value = XmlConvert.ToString(service.KeepAlive);
                                        xmlServiceNode.Attributes.Append(xmlKeepAlive);
                                        XmlAttribute xmlStart = xmlDoc.CreateAttribute("Start");
                                        xmlStart.Value = XmlConvert.ToString(service.Start.Code);
                                        xmlServiceNode.Attributes.Append(xmlStart);
                                        XmlAttribute xmlSvcType = xmlDoc.CreateAttribute("Type");
                                        xmlSvcType.Value = XmlConvert.ToString(service.Type);
                                        xmlServiceNode.Attributes.Append(xmlSvcType);
                                        XmlAttribute xmlErrorControl = xmlDoc.CreateAttribute("ErrorControl");
                                        xmlErrorControl.Value = XmlConvert.ToString(service.ErrorControl);
                                        xmlServiceNode.Attributes.Append(xmlErrorControl);

                                        xmlVirtualServices.AppendChild(xmlServiceNode);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // now fix up the ApplicationFolder for the MSI
            XmlNode xmlMSI = xmlRoot.SelectSingleNode("Msi");
            // The Msi changes run even when the file has no VirtualMachine, but only when Msi has
            // an ApplicationFolder attribute.
            if (xmlMSI != null)
            {
                XmlAttribute xmlAppFolder = xmlMSI.Attributes["ApplicationFolder"];
                if (xmlAppFolder != null)
                {
                    string appFolderValue = xmlAppFolder.Value;
                    //set IsolatePerUser to False
                    XmlAttribute xmlIsolatePerUser = xmlDoc.CreateAttribute("IsolatePerUser");
                    // Every Msi that has an ApplicationFolder gets IsolatePerUser set to false.
                    // Appending replaces any IsolatePerUser already present.
                    xmlIsolatePerUser.Value = XmlConvert.ToString(false);
                    xmlMSI.Attributes.Append(xmlIsolatePerUser);

                    //create ApplicationFolder for only some of the 5.2.x defaults -- unsupported variants revert to defaults
                    XmlAttribute xmlManuf = xmlMSI.Attributes["Manufacturer"];
                    // A missing Manufacturer or ProductName falls back to the placeholder texts
                    // Company Name and Product Name.
                    string manuf = xmlManuf == null ? "Company Name" : xmlManuf.Value;
                    XmlAttribute xmlProdName = xmlMSI.Attributes["ProductName"];
                    string prod = xmlProdName == null ? "Product Name" : xmlProdName.Value;

                    // Only the two exact template strings are rewritten. For example, with
                    // Manufacturer Maker and ProductName Tool, the first template becomes
                    // Maker\Tool and the second becomes Tool. Any other value, including a
                    // different case, is kept as it is.
                    if (appFolderValue == "[ProgramFilesFolder][Manufacturer]\\[ProductName]")
                        xmlAppFolder.Value = manuf + "\\" + prod;
                    else if (appFolderValue == "[ProgramFilesFolder][ProductName]")
                        xmlAppFolder.Value = prod;
                    else
                    {
                        //simply do nothing as then we will revert to default.
                        //This reverts to default Company/Product Name for the rest of the 5.2.x builds
                    }
                }

            }

        }

        /// <summary>
        /// Moves a 6.0.112 layout toward 6.0.127. It renames the root to "Garrario", makes sure a
        /// VirtualMachine exists, and adds a Version to each package and runtime, splitting names
        /// such as "MSNet20" into name "MSNet" and version "2.0.50727".
        /// </summary>
        private static void _Upgrade_6_0_112_TO_6_0_127( XmlDocument xmlDoc )
        {
            // fix up the Xmlns root, change from [GarraRio to [Garrario]
            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Garrario");
            // Only a root spelled GarraRio is rebuilt; a Garrario root is used as it is. The
            // document must have one of the two spellings.
            if (xmlRoot == null)
            {
                XmlNode xmlBadRoot = xmlDoc.SelectSingleNode("//GarraRio");
                if (xmlBadRoot != null)
                {
                    xmlRoot = xmlDoc.CreateElement("Garrario");
                    // Children are copied to a list first. AppendChild moves each node out of
                    // xmlBadRoot, which would shift the live ChildNodes list while it is being
                    // walked.
                    List<XmlNode> xmlRootChildren = new List<XmlNode>();
                    foreach (XmlNode childNode in xmlBadRoot.ChildNodes)
                        xmlRootChildren.Add(childNode);

                    foreach (XmlNode childElement in xmlRootChildren)
                        xmlRoot.AppendChild(childElement);

                    // Attributes are listed, removed from the old root and appended to the new
                    // one. The new root thus keeps every old attribute, including Version, which
                    // _Upgrade_6_0_252_TO_6_1_315 reads later.
                    List<XmlAttribute> xmlRootAttributes = new List<XmlAttribute>();
                    foreach (XmlAttribute xmlRootAttrib in xmlBadRoot.Attributes)
                        xmlRootAttributes.Add(xmlRootAttrib);

                    xmlBadRoot.Attributes.RemoveAll();
                    foreach (XmlAttribute xmlRootAttrib in xmlRootAttributes)
                        xmlRoot.Attributes.Append(xmlRootAttrib);

                    // ReplaceChild puts the new root in the old one's place among the document's
                    // children, so nodes before the root keep their position.
                    xmlDoc.ReplaceChild(xmlRoot, xmlBadRoot);
                }
            }

            // make sure a <VirtualMachine> exists - older format packages might not have one
            XmlNode xmlVM = xmlRoot.SelectSingleNode("VirtualMachine");
            if (xmlVM == null)
            {
                // Later steps such as _Upgrade_6_0_315_TO_6_2_339 and _Upgrade_6_2_354_TO_6_2_385
                // read VirtualMachine without a null check, so it is created here for files that
                // lack it.
                xmlVM = xmlDoc.CreateElement("VirtualMachine");

                xmlRoot.AppendChild(xmlVM);
            }

            // VirtualPackages - NET, Java, DX, Shockwave, Flash, Acrobat, and custom packages
            XmlNode xmlPackages = xmlVM.SelectSingleNode("VirtualPackages");
            if (xmlPackages != null)
            {
                foreach (XmlNode xmlPackage in xmlPackages.ChildNodes)
                {
                    // All the built-in packages have Name, Version, and Platform attributes
                    XmlAttribute xmlPackageName = xmlPackage.Attributes["Name"];
                    if (xmlPackageName != null)
                    {
                        // A Version attribute is created for every package that has a Name. It is
                        // appended after the switch even when no case set its value.
                        XmlAttribute xmlPackageVersion = xmlDoc.CreateAttribute("Version");

                        switch (xmlPackageName.Value)
                        {
                            // were: separate package names, one per version
                            case "MSNet11":
                                xmlPackageName.Value = "MSNet";
                                xmlPackageVersion.Value = "1.1.4322";
                                break;
                            case "MSNet20":
                                xmlPackageName.Value = "MSNet";
                                xmlPackageVersion.Value = "2.0.50727";
                                break;
                            case "MSNet30":
                                xmlPackageName.Value = "MSNet";
                                xmlPackageVersion.Value = "3.0";
                                break;
                            case "MSNet35":
                                xmlPackageName.Value = "MSNet";
                                xmlPackageVersion.Value = "3.5";
                                break;
                            case "Shockwave":
                                xmlPackageName.Value = "Shockwave";
                                xmlPackageVersion.Value = "10.1.4";
                                break;
                            case "Flash9":
                                xmlPackageName.Value = "Flash";
                                xmlPackageVersion.Value = "9.0.115.0";
                                break;
                            case "Acrobat8":
                                xmlPackageName.Value = "AdobeReader";
                                xmlPackageVersion.Value = "8.1.2";
                                break;
                            // Any other name is looked up by Name and Platform in the list from
                            // CustomPackages.GetCustomPackages, and the first match supplies the
                            // version. Enum.Parse reads Platform ignoring case and throws
                            // ArgumentException for text that names no PackagePlatform member and
                            // is not a number.
                            default:
                                // were: external packages that were in a separate structure with platform and version properties
                                XmlAttribute xmlPackagePlatform = xmlPackage.Attributes["Platform"];
                                if (xmlPackagePlatform != null)
                                {
                                    PackagePlatform package = (PackagePlatform)Enum.Parse(typeof(PackagePlatform), xmlPackagePlatform.Value, true);

                                    IList<PackageDescription> customPackages = CustomPackages.GetCustomPackages("Garrario");
                                    foreach (PackageDescription customPackage in customPackages)
                                    {
                                        if ((customPackage.Name == xmlPackageName.Value) && (customPackage.Platform == package))
                                        {
                                            xmlPackageVersion.Value = customPackage.Version;
                                            break;
                                        }
                                    }
                                }
                                break;
                        }
                        xmlPackage.Attributes.Append(xmlPackageVersion);
                    }
                }
            }

            // Java runtime specifier was part of VirtualJava element
            XmlNode xmlJava = xmlVM.SelectSingleNode("VirtualJava");
            if (xmlJava != null)
            {
                XmlNode xmlJavaRuntime = xmlJava.SelectSingleNode("Runtime");
                if (xmlJavaRuntime != null)
                {
                    XmlAttribute xmlJavaRuntimeName = xmlJavaRuntime.Attributes["Name"];
                    if (xmlJavaRuntimeName != null)
                    {
                        // As with packages, Version is appended to every named runtime under
                        // VirtualJava. Only the two names in the switch get a value, and they are
                        // renamed to a common name.
                        XmlAttribute xmlJavaRuntimeVersion = xmlDoc.CreateAttribute("Version");

                        switch (xmlJavaRuntimeName.Value)
                        {
                            // change: each supported version has its own version number
                            case "Java5":
                                xmlJavaRuntimeName.Value = "Java";
                                xmlJavaRuntimeVersion.Value = "1.5.0.140";
                                break;
                            case "Java6":
                                xmlJavaRuntimeName.Value = "Java";
                                xmlJavaRuntimeVersion.Value = "1.6.0.30";
                                break;
                        }
                        xmlJavaRuntime.Attributes.Append(xmlJavaRuntimeVersion);
                    }
                }
            }

            // CLR Runtime Type was moved to NewClrNode element as an attribute named "Value"
            XmlNode xmlNewClr = xmlVM.SelectSingleNode("VirtualClr");
            // VirtualClr is created when missing, so the root-level Runtime below has somewhere to
            // go and the normalisation after it has a parent to search.
            if (xmlNewClr == null)
            {
                xmlNewClr = xmlDoc.CreateElement("VirtualClr");
                xmlVM.AppendChild(xmlNewClr);
            }

            // In this layout the runtime sat directly under the root, with its choice held in a
            // Value attribute.
            XmlNode xmlOldCLR = xmlRoot.SelectSingleNode("Runtime");
            if (xmlOldCLR != null)
            {
                XmlAttribute xmlOldCLRRuntime = xmlOldCLR.Attributes["Value"];

                // ignore unknown runtime options
                if ((xmlOldCLRRuntime != null) && (!string.IsNullOrEmpty(xmlOldCLRRuntime.Value)))
                {
                    // Moving a runtime also sets Enabled on VirtualMachine to true, creating the
                    // attribute when it is missing.
                    XmlAttribute xmlEnabled = xmlVM.Attributes["Enabled"];
                    if( xmlEnabled == null )
                    {
                        xmlEnabled = xmlDoc.CreateAttribute("Enabled");
                        xmlVM.Attributes.Append(xmlEnabled);
                    }
                    xmlEnabled.Value = "true";

                    // The new Runtime takes the old Value as its Name and x86 as its Platform, and
                    // gets its Version from the normalisation below. For example, if VirtualClr
                    // held no Runtime yet, a root Runtime with Value MSNet20 ends as Runtime Name
                    // MSNet, Platform x86, Version 2.0.50727.
                    XmlNode xmlRuntime = xmlDoc.CreateElement("Runtime");

                    XmlAttribute xmlRuntimeName = xmlDoc.CreateAttribute("Name");
                    xmlRuntimeName.Value = xmlOldCLRRuntime.Value;
                    xmlRuntime.Attributes.Append(xmlRuntimeName);

                    XmlAttribute xmlRuntimePlatform = xmlDoc.CreateAttribute("Platform");
                    xmlRuntimePlatform.Value = "x86";
                    xmlRuntime.Attributes.Append(xmlRuntimePlatform);

                    xmlNewClr.AppendChild(xmlRuntime);
                    // The old node is removed only when it carried a non-empty Value; otherwise it
                    // stays on the root.
                    xmlRoot.RemoveChild(xmlOldCLR);
                }
            }

            // As with the old format Java (and all the other packages, yeesh), VirtualCLR is worse off
            XmlNode xmlRuntime2 = xmlNewClr.SelectSingleNode("Runtime");
            // Only the first Runtime under VirtualClr is normalised. When a Runtime already
            // existed there, a Runtime moved in above is appended after it and is not reached
            // here.
            if (xmlRuntime2 != null)
            {
                XmlAttribute xmlRuntimeName = xmlRuntime2.Attributes["Name"];
                if (xmlRuntimeName == null)
                {
                    XmlAttribute xmlOldRuntimeValue = xmlRuntime2.Attributes["Value"];
                    if (xmlOldRuntimeValue != null)
                    {
                        xmlRuntimeName = xmlDoc.CreateAttribute("Name");
                        xmlRuntimeName.Value = xmlOldRuntimeValue.Value;
                        xmlRuntime2.Attributes.Append(xmlRuntimeName);
                        xmlRuntime2.Attributes.Remove(xmlOldRuntimeValue);
                    }
                }

                if (xmlRuntimeName != null )
                {
                    XmlAttribute xmlRuntimePlatform = xmlRuntime2.Attributes["Platform"];
                    if (xmlRuntimePlatform == null)
                    {
                        xmlRuntimePlatform = xmlDoc.CreateAttribute("Platform");
                        xmlRuntime2.Attributes.Append(xmlRuntimePlatform);
                    }
                    if (string.IsNullOrEmpty(xmlRuntimePlatform.Value))
                        xmlRuntimePlatform.Value = "x86";

                    // Version is appended for any name, but only the five listed names get a
                    // value. NoClrRuntime keeps its name and gets 1.0.0.
                    XmlAttribute xmlRuntimeVersion = xmlDoc.CreateAttribute("Version");
                    switch (xmlRuntimeName.Value)
                    {
                        case "NoClrRuntime":
                            xmlRuntimeName.Value = "NoClrRuntime";
                            xmlRuntimeVersion.Value = "1.0.0";
                            break;
                        case "MSNet11":
                            xmlRuntimeName.Value = "MSNet";
                            xmlRuntimeVersion.Value = "1.1.4322";
                            break;
                        case "MSNet20":
                            xmlRuntimeName.Value = "MSNet";
                            xmlRuntimeVersion.Value = "2.0.50727";
                            break;
                        case "MSNet30":
                            xmlRuntimeName.Value = "MSNet";
                            xmlRuntimeVersion.Value = "3.0";
                            break;
                        case "MSNet35":
                            xmlRuntimeName.Value = "MSNet";
                            xmlRuntimeVersion.Value = "3.5";
                            break;
                    }

                    xmlRuntime2.Attributes.Append(xmlRuntimeVersion);
                }
            }

            // DX Runtime was moved to "Value" attribute on new DXNode element
            XmlNode xmlVirtualDX = xmlVM.SelectSingleNode("VirtualDirectX");
            if (xmlVirtualDX != null)
            {
                XmlNode xmlDX = xmlVirtualDX.SelectSingleNode("DirectX");
                if (xmlDX != null)
                {
                    XmlAttribute xmlDXName = xmlDX.Attributes["Name"];
                    if (xmlDXName != null)
                    {
                        // DirectX follows the same pattern: NoDirectXRuntime gets 1.0.0, DX90c
                        // becomes DX with 9.0c, and other names get a Version with no value set.
                        XmlAttribute xmlDXVersion = xmlDoc.CreateAttribute("Version");
                        switch (xmlDXName.Value)
                        {
                            case "NoDirectXRuntime":
                                xmlDXName.Value = "NoDirectXRuntime";
                                xmlDXVersion.Value = "1.0.0";
                                break;
                            case "DX90c":
                                xmlDXName.Value = "DX";
                                xmlDXVersion.Value = "9.0c";
                                break;
                        }

                        xmlDX.Attributes.Append(xmlDXVersion);
                    }
            
                }
            }
        }

        /// <summary>
        /// Adds Behavior Merge to each direct child of every layer's VirtualFilesystem and
        /// VirtualRegistry. Deeper nodes are not touched. The root is looked up only as Garrario,
        /// which files older than 6.0.127 got from the previous step.
        /// </summary>
        private static void _Upgrade_6_0_127_TO_6_0_185(XmlDocument xmlDoc)
        {
            // In 6.0.185 Behavior was introduced on VFS and VR entries.
            // To migrate we add Behavior=Merge to all the original VFS/VR entries.
            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Garrario");
            XmlNode xmlVM = xmlRoot.SelectSingleNode("VirtualMachine");

            if (xmlVM != null)
            {
                XmlNode xmlVirtualLayers = xmlVM.SelectSingleNode("VirtualLayers");
                if (xmlVirtualLayers != null)
                {
                    foreach (XmlNode xmlNode in xmlVirtualLayers.ChildNodes)
                    {
                        XmlNode xmlFilesystem = xmlNode.SelectSingleNode("VirtualFilesystem");
                        if (xmlFilesystem != null)
                        {
                            foreach (XmlNode xmlDirEntry in xmlFilesystem.ChildNodes)
                            {
                                // Appending an attribute whose name the element already has
                                // replaces the old one, so an existing Behavior becomes Merge.
                                XmlAttribute xmlAttribute = xmlDoc.CreateAttribute("Behavior");
                                xmlAttribute.Value = "Merge";
                                xmlDirEntry.Attributes.Append(xmlAttribute);
                            }
                        }

                        XmlNode xmlRegistry = xmlNode.SelectSingleNode("VirtualRegistry");
                        if (xmlRegistry != null)
                        {
                            foreach (XmlNode xmlRegEntry in xmlRegistry.ChildNodes)
                            {
                                XmlAttribute xmlAttribute = xmlDoc.CreateAttribute("Behavior");
                                xmlAttribute.Value = "Merge";
                                xmlRegEntry.Attributes.Append(xmlAttribute);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the single VirtualMachine CommandLine onto every startup file and renames each
        /// startup file's Parameter to Tag.
        /// </summary>
        private static void _Upgrade_6_0_185_TO_6_0_200(XmlDocument xmlDoc)
        {
            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Garrario");
            XmlNode xmlVM = xmlRoot.SelectSingleNode("VirtualMachine");

            if (xmlVM != null)
            {
                // Move CommandLine to StartupFiles
                string cmdLine = string.Empty;
                // The attribute is removed even when there are no startup files, in which case the
                // command line is dropped.
                XmlAttribute xmlCmdLine = xmlVM.Attributes["CommandLine"];
                if (xmlCmdLine != null)
                {
                    cmdLine = xmlCmdLine.Value;
                    xmlVM.Attributes.Remove(xmlCmdLine);
                }

                //add to startup files child element
                XmlNode xmlStartupFiles = xmlVM.SelectSingleNode("VirtualStartupFiles");
                if (xmlStartupFiles != null)
                {
                    foreach (XmlNode xmlStartupFile in xmlStartupFiles.ChildNodes)
                    {
                        // tag and cmdLine default to empty, so every startup file ends up with
                        // both Tag and CommandLine, even without a Parameter or a machine command
                        // line. For example, CommandLine app.exe -x on VirtualMachine with two
                        // startup files gives both files CommandLine app.exe -x.
                        string tag = string.Empty;
                        XmlAttribute xmlParam = xmlStartupFile.Attributes["Parameter"];
                        if (xmlParam != null)
                        {
                            tag = xmlParam.Value;
                            xmlStartupFile.Attributes.Remove(xmlParam);
                        }

                        //add new parameters to this node
                        XmlAttribute xmlAttribTag = xmlDoc.CreateAttribute("Tag");
                        xmlAttribTag.Value = tag;
                        xmlStartupFile.Attributes.Append(xmlAttribTag);
                        XmlAttribute xmlCmdAttrib = xmlDoc.CreateAttribute("CommandLine");
                        xmlCmdAttrib.Value = cmdLine;
                        xmlStartupFile.Attributes.Append(xmlCmdAttrib);
                    }
                }
            }
        }

        private static void _Upgrade_6_0_200_TO_6_0_203(XmlDocument xmlDoc)
        {
            // In 6.0.203 the SpawnVm attribute moved into a ChildProcessVirtualization element
            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Garrario");
            XmlNode xmlVM = xmlRoot.SelectSingleNode("VirtualMachine");

            if (xmlVM != null)
            {
                // The attribute keeps its name SpawnVm. It is detached from VirtualMachine and
                // attached to a new ChildProcessVirtualization element, which is appended at the
                // end of VirtualMachine. Nothing is created when the attribute is absent.
                XmlAttribute xmlSpawnVM = xmlVM.Attributes["SpawnVm"];
                if (xmlSpawnVM != null)
                {
                    xmlVM.Attributes.Remove(xmlSpawnVM);

                    XmlElement xmlChildProcessVirtualization = xmlDoc.CreateElement("ChildProcessVirtualization");
                    xmlChildProcessVirtualization.Attributes.Append(xmlSpawnVM);
                    xmlVM.AppendChild(xmlChildProcessVirtualization);
                }
            }
        }

        private static void _Upgrade_6_0_203_TO_6_0_252(XmlDocument xmlDoc)
        {
            // In 6.0.252 we moved publisher cal activation to an enum for packaging over standalong-activation-only

            XmlNode xmlLicensing = xmlDoc.SelectSingleNode("//Garrario").SelectSingleNode("Licensing");

            // The root must be Garrario at this point; Licensing is optional, and nothing changes
            // without it.
            if (xmlLicensing != null)
            {
                XmlAttribute xmlPubActivation = xmlLicensing.Attributes["ActivateWithPublisherCals"];
                if (xmlPubActivation != null)
                {
                    bool bPubCal = false;
                    // bool.TryParse accepts true or false in any case. The old attribute is
                    // removed either way, and ActivationMode is added only when parsing succeeds.
                    // For example, True gives PublisherMode, false gives EndUserMode, and yes
                    // leaves no activation attribute at all.
                    bool bSuccess = bool.TryParse(xmlPubActivation.Value, out bPubCal);
                    xmlLicensing.Attributes.Remove(xmlPubActivation);
                    if (bSuccess)
                    {
                        XmlAttribute xmlActivationMode = xmlDoc.CreateAttribute("ActivationMode");
                        xmlActivationMode.Value = bPubCal ? "PublisherMode" : "EndUserMode";
                        xmlLicensing.Attributes.Append(xmlActivationMode);
                    }
                }
            }

        }

        /// <summary>
        /// Replaces the Garrario root with a Configuration root. The old root's Version becomes the
        /// new "version", and the publisher comes from AppSettings. The old root must carry a
        /// "Version" attribute.
        /// </summary>
        private static void _Upgrade_6_0_252_TO_6_1_315(XmlDocument xmlDoc)
        {
            // In 6.1.315 we move to a new <Configuration> root format

            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Garrario");

            // we will remove all nodes from garrario and move them to configuration in 6.1.315
            xmlDoc.RemoveAll();
            // xmlRoot still refers to the old root. RemoveAll on the document removed every
            // top-level node, so the old root is detached, but its children and attributes can
            // still be read, and Configuration becomes the document's only child.
            XmlElement xmlConfiguration = xmlDoc.CreateElement("Configuration");
            // publisher has no counterpart in the old file and comes from AppSettings.Publisher.
            xmlConfiguration.SetAttribute("publisher", AppSettings.Publisher); //This is a new per-schema node
            // The old version is copied as text, so the saved file still reports the version it
            // had before this upgrade.
            xmlConfiguration.SetAttribute("version", xmlRoot.Attributes["Version"].Value);
            xmlDoc.AppendChild(xmlConfiguration);

            // get nodes
            List<XmlNode> xmlRootChildren = new List<XmlNode>();
            // Children are listed before the old root is cleared, because RemoveAll empties
            // ChildNodes. Among the old root's attributes only Version survives; the rest are
            // dropped with RemoveAll. The children move under Configuration in their existing
            // order.
            foreach (XmlNode childNode in xmlRoot.ChildNodes)
                xmlRootChildren.Add(childNode);

            // remove all children and attributes
            xmlRoot.RemoveAll();

            // Attach all nodes to the configuration node
            foreach (XmlNode childElement in xmlRootChildren)
                xmlConfiguration.AppendChild(childElement);

        }

        /// <summary>
        /// Renames Behavior to Isolation on every element below each layer's filesystem and
        /// registry; Override maps to Full and other values are kept, so Merge stays Merge. It also
        /// renames registry Value types Blob, Integer and Long to Binary, DWORD and QWORD.
        /// </summary>
        private static void _Upgrade_6_0_315_TO_6_2_339(XmlDocument xmlDoc)
        {
            // In 6.2.339 we migrate from Behavior to Isolation and rename registry value types.

            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Configuration");

            // get the @ nodes
            XmlNode xmlVM = xmlRoot.SelectSingleNode("VirtualMachine");
            // VirtualMachine must exist, and every layer must have both a VirtualFilesystem and a
            // VirtualRegistry, because none of these lookups is checked for null.
            XmlNode xmlVirtualLayers = xmlVM.SelectSingleNode("VirtualLayers");
            if (xmlVirtualLayers != null)
            {
                foreach (XmlNode xmlNode in xmlVirtualLayers.ChildNodes) // grab all layers
                {

                    //convert @ in filesystem
                    XmlNode xmlFilesystem = xmlNode.SelectSingleNode("VirtualFilesystem");
                    List<XmlNode> xmlAllFSNodes = new List<XmlNode>();
                    // descendant::* covers every element at any depth below VirtualFilesystem, but
                    // not VirtualFilesystem itself. The nodes are copied to a list before their
                    // attributes are changed.
                    foreach (XmlNode xmlAttrNode in xmlFilesystem.SelectNodes("descendant::*"))
                        xmlAllFSNodes.Add(xmlAttrNode);

                    foreach (XmlNode xmlAttrNode in xmlAllFSNodes)
                    {
                        XmlAttribute xmlBehavior = xmlAttrNode.Attributes["Behavior"];
                        if (xmlBehavior != null)
                        {
                            xmlAttrNode.Attributes.Remove(xmlBehavior);
                            XmlAttribute xmlIsolated = xmlDoc.CreateAttribute("Isolation");
                            // The new Isolation attribute is appended after the element's other
                            // attributes, since the removed Behavior is not put back.
                            xmlIsolated.Value = (xmlBehavior.Value == "Override" ? "Full" : xmlBehavior.Value);
                            xmlAttrNode.Attributes.Append(xmlIsolated);
                        }
                    }

                    // convert value types
                    XmlNode xmlRegistry = xmlNode.SelectSingleNode("VirtualRegistry");
                    List<XmlNode> xmlAllValueNodes = new List<XmlNode>();
                    // Only elements named Value are retyped. A Type not in the switch, such as
                    // String, is left as it is.
                    foreach (XmlNode xmlAttrNode in xmlRegistry.SelectNodes("descendant::Value"))
                        xmlAllValueNodes.Add(xmlAttrNode);

                    foreach (XmlNode xmlAttrNode in xmlAllValueNodes)
                    {
                        XmlAttribute xmlType = xmlAttrNode.Attributes["Type"];
                        if (xmlType != null)
                        {
                            switch (xmlType.Value)
                            {
                                case "Blob":
                                    xmlType.Value = "Binary"; break;
                                case "Integer":
                                    xmlType.Value = "DWORD"; break;
                                case "Long":
                                    xmlType.Value = "QWORD"; break;
                            }
                        }
                    }

                    // convert @ in reg
                    List<XmlNode> xmlAllRegNodes = new List<XmlNode>();
                    foreach (XmlNode xmlAttrNode in xmlRegistry.SelectNodes("descendant::*"))
                        xmlAllRegNodes.Add(xmlAttrNode);

                    foreach (XmlNode xmlAttrNode in xmlAllRegNodes)
                    {
                        XmlAttribute xmlBehavior = xmlAttrNode.Attributes["Behavior"];
                        if (xmlBehavior != null)
                        {
                            xmlAttrNode.Attributes.Remove(xmlBehavior);
                            XmlAttribute xmlIsolated = xmlDoc.CreateAttribute("Isolation");
                            xmlIsolated.Value = (xmlBehavior.Value == "Override" ? "Full" : xmlBehavior.Value);
                            xmlAttrNode.Attributes.Append(xmlIsolated);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when the root has an Msi section. It makes VirtualStartupFiles the first child
        /// of VirtualMachine and moves Msi's Shortcuts and ProgIds into the first layer named
        /// Default.
        /// </summary>
        private static void _Upgrade_6_2_339_TO_6_2_354(XmlDocument xmlDoc)
        {
            // In 6.2.354 we moved the shortcuts and progids from the Msi section to the layer if they exist in the layer to properly correspond to the shortcuts

            XmlNode xmlNode_Configuration = xmlDoc.SelectSingleNode("//Configuration");
            XmlNode xmlNode_Msi = xmlNode_Configuration.SelectSingleNode("Msi");
            if (xmlNode_Msi != null)
            {   // check and take care of shortcuts
                // VirtualMachine is dereferenced without a check, so any file with Msi must also
                // have VirtualMachine.
                XmlNode xmlNode_VirtualMachine = xmlNode_Configuration.SelectSingleNode("VirtualMachine");

                // Move VirtualStartupFiles to be the first one
                XmlNode xmlNode_VirtualStartupFiles = xmlNode_VirtualMachine.SelectSingleNode("VirtualStartupFiles");
                if (xmlNode_VirtualStartupFiles != null)
                {
                    // Removing and prepending moves the existing node, children included, to the
                    // front. VirtualMachine's other children keep their relative order.
                    xmlNode_VirtualMachine.RemoveChild(xmlNode_VirtualStartupFiles);
                    xmlNode_VirtualMachine.PrependChild(xmlNode_VirtualStartupFiles);
                }

                // Move Shortcuts and ProgIds down into the Default Virtual Layer
                XmlNode xmlNode_VirtualLayers = xmlNode_VirtualMachine.SelectSingleNode("VirtualLayers");
                if (xmlNode_VirtualLayers != null)
                {
                    foreach (XmlNode xmlNode_VirtualLayer in xmlNode_VirtualLayers.ChildNodes)
                    {
                        // only do 6.1 configs which have a single default layer in the layers node
                        XmlAttribute xmlLayerName = xmlNode_VirtualLayer.Attributes["Name"];
                        // The attribute is still Name with a capital N here, because the camelCase
                        // rename comes in the next step.
                        if (xmlLayerName != null && xmlLayerName.Value == "Default")
                        {
                            XmlNode xmlNode_ShortCuts = xmlNode_Msi.SelectSingleNode("Shortcuts");
                            if (xmlNode_ShortCuts != null)
                            {   // delete from old location and move down into Layer
                                xmlNode_Msi.RemoveChild(xmlNode_ShortCuts);
                                xmlNode_VirtualLayer.AppendChild(xmlNode_ShortCuts);
                            }

                            XmlNode xmlNode_ProgIds = xmlNode_Msi.SelectSingleNode("ProgIds");
                            if (xmlNode_ProgIds != null)
                            {   // delete from old location and move down into Layer
                                xmlNode_Msi.RemoveChild(xmlNode_ProgIds);
                                xmlNode_VirtualLayer.AppendChild(xmlNode_ProgIds);
                            }
                            // The break stops after the first Default layer, so a second layer
                            // with that name gets nothing. When no layer is named Default,
                            // Shortcuts and ProgIds stay under Msi.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restructures the file. Every attribute name becomes camelCase, and VirtualMachine is
        /// split into VirtualizationSettings, SplashImage, Packages, StartupFiles and Layers under
        /// the root. Each VirtualLayer is rebuilt by _MigrateLayer_TO_6_2_385. Children of
        /// VirtualMachine that are not moved here are discarded along with it.
        /// </summary>
        private static void _Upgrade_6_2_354_TO_6_2_385(XmlDocument xmlDoc)
        {
            // In 6.2.385 we renamed schema keys, bought out layers, and changed the node names
            // so we need to convert the fields first

            XmlNodeList newNodes = xmlDoc.SelectNodes("//@*");

            // newNodes holds the attributes of every element in the document, the root included.
            // cnt is not read again in this method; Count is called once, before the loop below
            // removes and appends attributes.
            int cnt = newNodes.Count;

            // convert attributes to camel casing
            foreach (XmlNode node in newNodes)
            {
                XmlAttribute xmlOldAttrib = (XmlAttribute)node;
                string newKey;

                // Three names get fixed spellings, because lowering only the first letter would
                // give iD, mIMEType and iE6Emulation. Every other name just has its first
                // character lowered, so RootType becomes rootType, and an already camelCase name
                // such as version stays the same.
                if (xmlOldAttrib.Name == "ID")
                {
                    newKey = "id";
                }
                else if (xmlOldAttrib.Name == "MIMEType")
                {
                    newKey = "mimeType";
                }
                else if (xmlOldAttrib.Name == "IE6Emulation")
                {
                    newKey = "ie6Emulation";
                }
                else
                {
                    char firstCharLower = Char.ToLower(xmlOldAttrib.Name[0]);
                    newKey = firstCharLower + xmlOldAttrib.Name.Substring(1);
                }

                // Every attribute is removed and re-appended in turn, so the element's attribute
                // order comes out unchanged. For example, A, B, C goes to B, C, a, then C, a, b,
                // then a, b, c.
                XmlAttribute xmlNewAttrib = xmlDoc.CreateAttribute(newKey);
                xmlNewAttrib.Value = xmlOldAttrib.Value;
                XmlElement owner = xmlOldAttrib.OwnerElement;
                owner.Attributes.Remove(xmlOldAttrib);
                owner.Attributes.Append(xmlNewAttrib);
            }

            // Create the new nodes we want to inject
            XmlNode xmlNewVZSettingsNode = xmlDoc.CreateElement("VirtualizationSettings");
            // The new top-level sections are built detached from the tree and filled below. They
            // are appended to the root only at the end, in a fixed order.
            XmlNode xmlNewSplashImageNode = xmlDoc.CreateElement("SplashImage");
            XmlNode xmlNewPackagesNode = xmlDoc.CreateElement("Packages");
            XmlNode xmlNewClrNode = xmlDoc.CreateElement("Clr");
            XmlNode xmlNewJavaNode = xmlDoc.CreateElement("Java");
            XmlNode xmlNewDirectXNode = xmlDoc.CreateElement("DirectX");
            xmlNewPackagesNode.AppendChild(xmlNewClrNode);
            xmlNewPackagesNode.AppendChild(xmlNewJavaNode);
            xmlNewPackagesNode.AppendChild(xmlNewDirectXNode);

            // bStartupFilesNode records whether any StartupFile was moved, and StartupFiles is
            // added to the root only then. SplashImage and Packages are added even when empty.
            XmlNode xmlNewLayersNode = xmlDoc.CreateElement("Layers");
            bool bStartupFilesNode = false;
            XmlNode xmlNewStartupFilesNode = xmlDoc.CreateElement("StartupFiles");

            // extract various nodes and move them to the new location
            XmlNode xmlNode_Root = xmlDoc.SelectSingleNode("//Configuration");
            XmlNode xmlNode_VM = xmlNode_Root.SelectSingleNode("VirtualMachine");

            // onChildProcess move
            XmlNode xmlVCSNode = xmlNode_VM.SelectSingleNode("ChildProcessVirtualization");
            // ChildProcessVirtualization, created by _Upgrade_6_0_200_TO_6_0_203, moves under
            // VirtualizationSettings.
            if (xmlVCSNode != null)
            {
                xmlVCSNode.ParentNode.RemoveChild(xmlVCSNode);
                xmlNewVZSettingsNode.AppendChild(xmlVCSNode);
            }

            // Newly Added <runtime> in Packages <Clr> node
            XmlNode xmlVDCNode = xmlNode_VM.SelectSingleNode("VirtualClr/Runtime");
            // Only the first Runtime of VirtualClr, and the first Runtime and Settings of
            // VirtualJava, are moved; each goes under its new Packages child.
            if (xmlVDCNode != null)
            {
                xmlVDCNode.ParentNode.RemoveChild(xmlVDCNode);
                xmlNewClrNode.AppendChild(xmlVDCNode);
            }

            // Newly Added <runtime> in Packages <Java> node
            XmlNode xmlVDJNode = xmlNode_VM.SelectSingleNode("VirtualJava/Runtime");
            if (xmlVDJNode != null)
            {
                xmlVDJNode.ParentNode.RemoveChild(xmlVDJNode);
                xmlNewJavaNode.AppendChild(xmlVDJNode);
            }

            // Newly Added <settings> in Packages <Java> node
            XmlNode xmlVDJNode2 = xmlNode_VM.SelectSingleNode("VirtualJava/Settings");
            if (xmlVDJNode2 != null)
            {
                xmlVDJNode2.ParentNode.RemoveChild(xmlVDJNode2);
                xmlNewJavaNode.AppendChild(xmlVDJNode2);
            }

            // Newly Added <DirectX> in Packages <DirectX> node
            XmlNode xmlVDXNode = xmlNode_VM.SelectSingleNode("VirtualDirectX/DirectX");
            if (xmlVDXNode != null)
            {
                // The DirectX element itself is not kept. Its attributes go onto a new Runtime
                // element under Packages/DirectX, and the detached DirectX node, with any
                // children, is discarded.
                xmlVDXNode.ParentNode.RemoveChild(xmlVDXNode);

                List<XmlAttribute> oldAttribs = new List<XmlAttribute>();
                foreach (XmlAttribute xmlAttrib in xmlVDXNode.Attributes)
                    oldAttribs.Add(xmlAttrib);

                xmlVDXNode.Attributes.RemoveAll(); // blow out all node attributes

                XmlNode xmlRuntimeNode = xmlDoc.CreateElement("Runtime");
                foreach (XmlAttribute xmlAttrib in oldAttribs)
                    xmlRuntimeNode.Attributes.Append(xmlAttrib); // add them back to DirectX/Runtime

                xmlNewDirectXNode.AppendChild(xmlRuntimeNode);
            }

            // Newly Added <packages> node
            List<XmlNode> xmlPacksNode = new List<XmlNode>();
            // Each Package moves straight under Packages, after the Clr, Java and DirectX children
            // added at the start.
            foreach (XmlNode xmlNode in xmlNode_VM.SelectNodes("VirtualPackages/Package"))
                xmlPacksNode.Add(xmlNode);

            foreach (XmlNode xmlNode in xmlPacksNode)
            {
                xmlNode.ParentNode.RemoveChild(xmlNode);
                xmlNewPackagesNode.AppendChild(xmlNode);
            }

            // move attributes to new splash
            XmlAttribute xmlSplashPath = xmlNode_VM.Attributes["splashPath"];
            // The splash attributes are read under the camelCase names the loop above produced.
            // They are removed from VirtualMachine before its remaining attributes move to
            // VirtualizationSettings, so they do not appear in both places. splashPath becomes
            // path and splashTransparency becomes transparency on SplashImage.
            if (xmlSplashPath != null)
            {
                XmlAttribute xmlNewSplashPath = xmlDoc.CreateAttribute("path");
                xmlNewSplashPath.Value = xmlSplashPath.Value;
                xmlNode_VM.Attributes.Remove(xmlSplashPath);
                xmlNewSplashImageNode.Attributes.Append(xmlNewSplashPath);
            }
            // move attributes to new splash
            XmlAttribute xmlSplashTransparency = xmlNode_VM.Attributes["splashTransparency"];
            if (xmlSplashTransparency != null)
            {
                XmlAttribute xmlNewSplashTransparency = xmlDoc.CreateAttribute("transparency");
                xmlNewSplashTransparency.Value = xmlSplashTransparency.Value;
                xmlNode_VM.Attributes.Remove(xmlSplashTransparency);
                xmlNewSplashImageNode.Attributes.Append(xmlNewSplashTransparency);
            }

            // Newly Added <startupfiles> node
            List<XmlNode> xmlStartupFilesNode = new List<XmlNode>();
            foreach (XmlNode xmlNode in xmlNode_VM.SelectNodes("VirtualStartupFiles/StartupFile"))
                xmlStartupFilesNode.Add(xmlNode);

            foreach (XmlNode xmlNode in xmlStartupFilesNode)
            {
                bStartupFilesNode = true;

                xmlNode.ParentNode.RemoveChild(xmlNode);
                xmlNewStartupFilesNode.AppendChild(xmlNode);
            }

            // Newly Added <cabs> node
            List<XmlNode> xmlCabNodes = new List<XmlNode>();
            // Cab elements go into Layers ahead of the converted layers, since they are appended
            // first.
            foreach (XmlNode xmlNode in xmlNode_VM.SelectNodes("Cab"))
                xmlCabNodes.Add(xmlNode);

            foreach (XmlNode xmlNode in xmlCabNodes)
            {
                xmlNode.ParentNode.RemoveChild(xmlNode);
                xmlNewLayersNode.AppendChild(xmlNode);
            }

            // convert the layers
            foreach (XmlNode xmlNode in xmlNode_VM.SelectNodes("VirtualLayers/VirtualLayer"))
            {
                // Element names were not changed by the camelCase pass, so VirtualLayers and
                // VirtualLayer still match. Each old layer is rebuilt into a new Layer and
                // appended in document order.
                XmlNode xmlNewLayerNode = _MigrateLayer_TO_6_2_385(xmlNode);
                xmlNewLayersNode.AppendChild(xmlNewLayerNode);
            }

            // move attributes around current VM
            List<XmlAttribute> attributes = new List<XmlAttribute>();
            // Every attribute still on VirtualMachine moves to VirtualizationSettings with its
            // name and value unchanged. The list is filled before RemoveAll because RemoveAll
            // empties the collection.
            foreach (XmlAttribute xmlAttrib in xmlNode_VM.Attributes)
            {
                attributes.Add(xmlAttrib);
            }
            xmlNode_VM.Attributes.RemoveAll();
            foreach (XmlAttribute xmlAttrib in attributes)
            {
                xmlNewVZSettingsNode.Attributes.Append(xmlAttrib);
            }

            // tie everything in
            xmlNode_Root.RemoveChild(xmlNode_VM);
            // The new sections follow whatever the root already held, such as Msi, in the order
            // VirtualizationSettings, SplashImage, Packages, StartupFiles, Layers. VirtualMachine
            // is removed first, which discards whatever it still contained.
            xmlNode_Root.AppendChild(xmlNewVZSettingsNode);
            xmlNode_Root.AppendChild(xmlNewSplashImageNode);
            xmlNode_Root.AppendChild(xmlNewPackagesNode);
            if (bStartupFilesNode)
                xmlNode_Root.AppendChild(xmlNewStartupFilesNode);

            // layers always go after the startup files
            xmlNode_Root.AppendChild(xmlNewLayersNode);  
        }

        /// <summary>
        /// Builds a Layer from an old VirtualLayer in the fixed order Condition, Filesystem,
        /// Registry, Services, EnvironmentVariables, Shortcuts, ProgIds. Only the first child of
        /// each name is taken; other children stay on the old node and are not carried over. The
        /// new element is returned detached, for the caller to append.
        /// </summary>
        private static XmlNode _MigrateLayer_TO_6_2_385(XmlNode oldLayer)
        {
            XmlNode retVal = oldLayer.OwnerDocument.CreateElement("Layer");
            // add the attribute
            XmlAttribute xmlAttrib = oldLayer.Attributes["name"];
            // The attribute is looked up as name because the camelCase pass in
            // _Upgrade_6_2_354_TO_6_2_385 runs before this method is called.
            if (xmlAttrib != null)
            {
                oldLayer.Attributes.Remove(xmlAttrib);
                retVal.Attributes.Append(xmlAttrib);
            }

            // add regular elements
            XmlNode xmlCondition = oldLayer.SelectSingleNode("Condition");
            if (xmlCondition != null)
            {
                xmlCondition.ParentNode.RemoveChild(xmlCondition);
                retVal.AppendChild(xmlCondition);
            }

            // add the new filesystem element
            XmlNode xmlVFS = oldLayer.SelectSingleNode("VirtualFilesystem");
            // Filesystem, Registry and Services are rebuilt by their own helpers, while Condition
            // and the remaining sections are moved as they are.
            if (xmlVFS != null)
            {
                XmlNode newNode = _MigrateFilesystem_TO_6_2_385(xmlVFS);
                retVal.AppendChild(newNode);
            }

            // add the new registry element
            XmlNode xmlReg = oldLayer.SelectSingleNode("VirtualRegistry");
            if (xmlReg != null)
            {
                XmlNode newNode = _MigrateRegistry_TO_6_2_385(xmlReg);
                retVal.AppendChild(newNode);
            }

            // add the new service element
            XmlNode xmlVS = oldLayer.SelectSingleNode("VirtualServices");
            if (xmlVS != null)
            {
                XmlNode newNode = _MigrateServices_TO_6_2_385(xmlVS);
                retVal.AppendChild(newNode);
            }

            // add regular elements
            XmlNode xmlEV = oldLayer.SelectSingleNode("EnvironmentVariables");
            if (xmlEV != null)
            {
                xmlEV.ParentNode.RemoveChild(xmlEV);
                retVal.AppendChild(xmlEV);
            }
            XmlNode xmlSC = oldLayer.SelectSingleNode("Shortcuts");
            if (xmlSC != null)
            {
                xmlSC.ParentNode.RemoveChild(xmlSC);
                retVal.AppendChild(xmlSC);
            }
            XmlNode xmlPI = oldLayer.SelectSingleNode("ProgIds");
            if (xmlPI != null)
            {
                xmlPI.ParentNode.RemoveChild(xmlPI);
                retVal.AppendChild(xmlPI);
            }

            return retVal;
        }

        /// <summary>
        /// Moves every Directory child of VirtualFilesystem under a new Filesystem element and
        /// returns it; other kinds of child are not moved. The list is filled first, so nodes are
        /// moved only after the query has been fully read.
        /// </summary>
        private static XmlNode _MigrateFilesystem_TO_6_2_385(XmlNode oldFilesystem)
        {
            XmlNode retVal = oldFilesystem.OwnerDocument.CreateElement("Filesystem");

            // get all nodes underneathe us
            List<XmlNode> filesystemNodes = new List<XmlNode>();
            foreach (XmlNode xmlDir in oldFilesystem.SelectNodes("Directory"))
                filesystemNodes.Add(xmlDir);

            foreach (XmlNode xmlDir in filesystemNodes)
            {
                xmlDir.ParentNode.RemoveChild(xmlDir);
                retVal.AppendChild(xmlDir);
            }
            return retVal;
        }

        /// <summary>
        /// Moves the top-level Key children of VirtualRegistry under a new Registry element. Nested
        /// keys come along inside their parents, and the list is filled before any node moves.
        /// </summary>
        private static XmlNode _MigrateRegistry_TO_6_2_385(XmlNode oldRegistry)
        {
            XmlNode retVal = oldRegistry.OwnerDocument.CreateElement("Registry");

            // get all nodes underneathe us
            List<XmlNode> registryNodes = new List<XmlNode>();
            foreach (XmlNode node in oldRegistry.SelectNodes("Key"))
                registryNodes.Add(node);

            foreach (XmlNode node in registryNodes)
            {
                node.ParentNode.RemoveChild(node);
                retVal.AppendChild(node);
            }
            return retVal;
        }

        /// <summary>
        /// Builds Services from VirtualServices: each VirtualService becomes a Service element
        /// carrying all of its attributes. Child nodes of a VirtualService are not copied, and the
        /// emptied old elements are left behind with the old layer.
        /// </summary>
        private static XmlNode _MigrateServices_TO_6_2_385(XmlNode oldServices)
        {
            XmlDocument xmlDoc = oldServices.OwnerDocument;

            XmlNode retVal = xmlDoc.CreateElement("Services");

            // get all nodes underneathe us
            List<XmlNode> Nodes = new List<XmlNode>();
            foreach (XmlNode xmlNode in oldServices.SelectNodes("VirtualService"))
                Nodes.Add(xmlNode);

            foreach (XmlNode xmlNode in Nodes)
            {
                // create a new element and move the old one's attributes into it
                XmlElement xmlNewNode = xmlDoc.CreateElement("Service");

                // get attributes and empty the node
                List<XmlAttribute> AttribNodes = new List<XmlAttribute>();
                // The attributes are listed before RemoveAll, since RemoveAll empties the
                // collection, and are then appended to the new element one by one in the same
                // order.
                foreach (XmlAttribute xmlAttr in xmlNode.Attributes)
                    AttribNodes.Add(xmlAttr);

                xmlNode.Attributes.RemoveAll();
                foreach (XmlAttribute xmlAttrib in AttribNodes)
                { // copy the attributes over 1 by 1
                    xmlNewNode.Attributes.Append(xmlAttrib);
                }
                retVal.AppendChild(xmlNewNode);
            }
            return retVal;
        }

        /// <summary>
        /// Changes a Clr runtime or a Package whose name is MSNet and whose version is exactly 3.5
        /// to version 3.5SP1. Other versions, such as 3.5.0, are not touched.
        /// </summary>
        private static void _Upgrade_6_2_385_TO_7_0_93(XmlDocument xmlDoc)
        {
            // In 7.0.93 we added MSNet 3.5SP1 -- we replace the version for 3.5 and convert assuming
            // that the 3.5 user already had SP1 installed.

            XmlNode xmlRoot = xmlDoc.SelectSingleNode("//Configuration");
            XmlNode xmlNode_Package = xmlRoot.SelectSingleNode("Packages");

            if (xmlNode_Package != null)
            {
                XmlNode xmlClrNode = xmlNode_Package.SelectSingleNode("Clr");
                if (xmlClrNode != null)
                {
                    XmlNode xmlRuntimeNode = xmlClrNode.SelectSingleNode("Runtime");
                    if (xmlRuntimeNode != null)
                    {
                        // name and version must both be present on the Runtime, and on each
                        // Package below, because their Value is read without a null check.
                        XmlAttribute xmlName = xmlRuntimeNode.Attributes["name"];
                        XmlAttribute xmlVersion = xmlRuntimeNode.Attributes["version"];

                        if (xmlName.Value == "MSNet" && xmlVersion.Value == "3.5")
                        {
                            xmlVersion.Value = "3.5SP1";
                        }

                    }
                }

                // check the rest
                foreach (XmlNode xmlPackage in xmlNode_Package.SelectNodes("Package"))
                {
                    XmlAttribute xmlName = xmlPackage.Attributes["name"];
                    XmlAttribute xmlVersion = xmlPackage.Attributes["version"];

                    if (xmlName.Value == "MSNet" && xmlVersion.Value == "3.5")
                    {
                        xmlVersion.Value = "3.5SP1";
                    }
                }
            }
        }

        /// <summary>
        /// Appends two new sections at the end of Configuration. WorkingDirectory is built from the
        /// workingDirectory attribute of VirtualizationSettings, and XLayers gets an
        /// xlayerSearchPattern attribute whose value is never set.
        /// </summary>
        private static void _Upgrade_7_0_93_TO_7_0_110(XmlDocument xmlDoc)
        {
            // In 7.0.110 we added a new element, just gotta add the directory somewhere...
            XmlNode xmlNode_Configuration = xmlDoc.SelectSingleNode("//Configuration");
            if (xmlNode_Configuration != null)
            {
                XmlElement newElement = xmlDoc.CreateElement("WorkingDirectory");
                // The default is option CurrentDirectory with an empty specifiedDirectory. A
                // non-empty workingDirectory switches to SpecificDirectory and copies the path;
                // for example, workingDirectory D:\Data gives option SpecificDirectory and
                // specifiedDirectory D:\Data.
                WorkingDirectory.Option wdOption = WorkingDirectory.Option.CurrentDirectory;
                string specifiedDirectory = string.Empty;

                XmlNode xmlNode_VirtualizationSettings = xmlNode_Configuration.SelectSingleNode("VirtualizationSettings");
                if (null != xmlNode_VirtualizationSettings)
                {
                    // The old workingDirectory attribute is only read; it stays on
                    // VirtualizationSettings.
                    XmlAttribute xmlAttribute_WorkingDirectory = xmlNode_VirtualizationSettings.Attributes["workingDirectory"];
                    if (null != xmlAttribute_WorkingDirectory && !string.IsNullOrEmpty(xmlAttribute_WorkingDirectory.Value))
                    {
                        wdOption = WorkingDirectory.Option.SpecificDirectory;
                        specifiedDirectory = xmlAttribute_WorkingDirectory.Value;
                    }
                }

                XmlAttribute xmlAttribute_option = xmlDoc.CreateAttribute("option");
                XmlAttribute xmlAttribute_specifiedDirectory = xmlDoc.CreateAttribute("specifiedDirectory");
                // option holds the enum member's name as text, produced by ToString.
                xmlAttribute_option.Value = wdOption.ToString();
                xmlAttribute_specifiedDirectory.Value = specifiedDirectory;

                newElement.Attributes.Append(xmlAttribute_option);
                newElement.Attributes.Append(xmlAttribute_specifiedDirectory);
                xmlNode_Configuration.AppendChild(newElement);
            }

            // add an XLayers element with an empty search pattern
            if (xmlNode_Configuration != null)
            {
                // Added in its own block after WorkingDirectory, so XLayers follows it at the end
                // of Configuration.
                XmlElement xmlNewChildElement = xmlDoc.CreateElement("XLayers");

                XmlAttribute xmlAttribute_XlayerSearch = xmlDoc.CreateAttribute("xlayerSearchPattern");
                 xmlNewChildElement.Attributes.Append(xmlAttribute_XlayerSearch);

                 xmlNode_Configuration.AppendChild(xmlNewChildElement);
            }
        }

        /// <summary>
        /// Turns the Clr runtime into an ordinary Package. Its name, platform and version
        /// attributes go onto a new Package appended at the end of Packages. The Clr element is
        /// then removed whether or not it held a Runtime.
        /// </summary>
        private static void _Upgrade_7_0_110_TO_7_0_154(XmlDocument xmlDoc)
        {
            // In 7.0.154 the Clr runtime became a regular package
            XmlNode xmlNode_Configuration = xmlDoc.SelectSingleNode("//Configuration");
            if (xmlNode_Configuration != null)
            {
                XmlNode xmlNode_Package = xmlNode_Configuration.SelectSingleNode("Packages");
                if (xmlNode_Package != null)
                {
                    XmlNode xmlNode_Clr = xmlNode_Package.SelectSingleNode("Clr");
                    if (xmlNode_Clr != null)
                    {
                        XmlNode xmlNode_Runtime = xmlNode_Clr.SelectSingleNode("Runtime");
                        if (xmlNode_Runtime != null)
                        {
                            XmlNode xmlNode_Dependency = xmlDoc.CreateElement("Package");

                            // Attributes missing on Runtime are simply absent on the new Package.
                            // Runtime itself is discarded when Clr is removed below.
                            XmlAttribute xmlAttribute_Name = xmlNode_Runtime.Attributes["name"];
                            if (xmlAttribute_Name != null)
                                xmlNode_Dependency.Attributes.Append(xmlAttribute_Name);

                            XmlAttribute xmlAttribute_Platform = xmlNode_Runtime.Attributes["platform"];
                            if (xmlAttribute_Platform != null)
                                xmlNode_Dependency.Attributes.Append(xmlAttribute_Platform);

                            XmlAttribute xmlAttribute_Version = xmlNode_Runtime.Attributes["version"];
                            if (xmlAttribute_Version != null)
                                xmlNode_Dependency.Attributes.Append(xmlAttribute_Version);

                            xmlNode_Package.AppendChild(xmlNode_Dependency);
                        }

                        // Clr is removed even when it had no Runtime, so a Clr element never
                        // survives this step.
                        xmlNode_Package.RemoveChild(xmlNode_Clr);
                    }
                }
            }
        }

        /// <summary>
        /// Only Condition elements that are direct children of a Layer are examined; conditions
        /// nested inside other conditions are left alone.
        /// </summary>
        private static void _Upgrade_7_0_154_TO_8_0_1101(XmlDocument xmlDoc)
        {
            // In 8.0.1101 a Vista layer condition no longer covers Win7, so
            // "Equal Vista" and "GreaterEqual Vista" become "OS Equal Vista OR OS Equal Win7".

            XmlNode root = xmlDoc.SelectSingleNode("//Configuration");
            if (root != null)
            {
                XmlNode xmlNode_Layers = root.SelectSingleNode("Layers");
                if (xmlNode_Layers != null)
                {
                    foreach (XmlNode xmlNode_Layer in xmlNode_Layers.SelectNodes("Layer"))
                    {
                        foreach (XmlNode xmlNode_Condition in xmlNode_Layer.SelectNodes("Condition"))
                        {
                            XmlAttribute xmlAttribute_Op = xmlNode_Condition.Attributes["operator"];
                            XmlAttribute xmlAttribute_Val = xmlNode_Condition.Attributes["value"];
                            // A Condition is rewritten only when value is Vista and operator is
                            // Equal or GreaterEqual. The variable attribute must also exist,
                            // because it is set to BOOL without a check.
                            if (xmlAttribute_Val != null && xmlAttribute_Val.Value == "Vista" && xmlAttribute_Op != null)
                            {
                                if (xmlAttribute_Op.Value == "Equal" || xmlAttribute_Op.Value == "GreaterEqual")
                                {
                                    // convert the attributes 
                                    xmlAttribute_Op.Value = "OR";
                                    // The parent keeps operator, now OR, and loses value. Its two
                                    // new children both test variable OS with operator Equal. For
                                    // example, OS GreaterEqual Vista becomes an OR of OS Equal
                                    // Vista and OS Equal Win7, and _Upgrade_10_4_TO_10_5 later
                                    // widens the second child to GreaterEqual.
                                    xmlNode_Condition.Attributes.Remove(xmlAttribute_Val);
                                    xmlNode_Condition.Attributes["variable"].Value = "BOOL";

                                    // create 2 child conditions and OR them together
                                    XmlElement xmlNode_ChildConditionVista = xmlDoc.CreateElement("Condition");
                                    XmlAttribute xmlAttribute_Vista = xmlDoc.CreateAttribute("variable");
                                    xmlAttribute_Vista.Value = "OS";
                                    xmlNode_ChildConditionVista.Attributes.Append(xmlAttribute_Vista);
                                    XmlAttribute xmlAttribute_Op_Vista = xmlDoc.CreateAttribute("operator");
                                    xmlAttribute_Op_Vista.Value = "Equal";
                                    xmlNode_ChildConditionVista.Attributes.Append(xmlAttribute_Op_Vista);
                                    XmlAttribute xmlAttribute_Val_Vista = xmlDoc.CreateAttribute("value");
                                    xmlAttribute_Val_Vista.Value = "Vista";
                                    xmlNode_ChildConditionVista.Attributes.Append(xmlAttribute_Val_Vista);

                                    XmlElement xmlNode_ChildConditionWin7 = xmlDoc.CreateElement("Condition");
                                    XmlAttribute xmlAttribute_Win7 = xmlDoc.CreateAttribute("variable");
                                    xmlAttribute_Win7.Value = "OS";
                                    xmlNode_ChildConditionWin7.Attributes.Append(xmlAttribute_Win7);
                                    XmlAttribute xmlAttribute_Op_Win7 = xmlDoc.CreateAttribute("operator");
                                    xmlAttribute_Op_Win7.Value = "Equal";
                                    xmlNode_ChildConditionWin7.Attributes.Append(xmlAttribute_Op_Win7);
                                    XmlAttribute xmlAttribute_Val_Win7 = xmlDoc.CreateAttribute("value");
                                    xmlAttribute_Val_Win7.Value = "Win7";
                                    xmlNode_ChildConditionWin7.Attributes.Append(xmlAttribute_Val_Win7);

                                    // append new nodes
                                    xmlNode_Condition.AppendChild(xmlNode_ChildConditionVista);
                                    xmlNode_Condition.AppendChild(xmlNode_ChildConditionWin7);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both the Filesystem and the SnapshotDirectories lists of every layer are rewritten.
        /// </summary>
        private static void _Upgrade_8_0_1101_TO_8_0_1258(XmlDocument xmlDoc)
        {
            // In 8.0.1258 the AllPrograms roots were replaced by the ProgramFiles roots
            XmlNode root = xmlDoc.SelectSingleNode("//Configuration");
            if (root != null)
            {
                XmlNode xmlNode_Layers = root.SelectSingleNode("Layers");
                if (xmlNode_Layers != null)
                {
                    foreach (XmlNode xmlNode_Layer in xmlNode_Layers.SelectNodes("Layer"))
                    {
                        // The Layers have either full paths or snapshot directories listed and we migrate both cases
                        XmlNode xmlNode_Filesystem = xmlNode_Layer.SelectSingleNode("Filesystem");

                        if (xmlNode_Filesystem != null)
                        {
                            foreach (XmlNode xmlNode_Directory in xmlNode_Filesystem.SelectNodes("Directory"))
                            {
                                // rootType must be present on every Directory under Filesystem,
                                // and rootNode on every Directory under SnapshotDirectories. Only
                                // the exact values AllProgramsCommon and AllPrograms change; other
                                // root types are kept.
                                XmlAttribute xmlAttribute_rootType = xmlNode_Directory.Attributes["rootType"];
                                if (xmlAttribute_rootType.Value == "AllProgramsCommon")
                                    xmlAttribute_rootType.Value = "ProgramFilesCommon";
                                else if (xmlAttribute_rootType.Value == "AllPrograms")
                                    xmlAttribute_rootType.Value = "ProgramFiles";
                            }
                        }

                        XmlNode xmlNode_SnapshotDirectories = xmlNode_Layer.SelectSingleNode("SnapshotDirectories");

                        if (xmlNode_SnapshotDirectories != null)
                        {
                            foreach (XmlNode xmlNode_Directory in xmlNode_SnapshotDirectories.SelectNodes("Directory"))
                            {
                                XmlAttribute xmlAttribute_rootNode = xmlNode_Directory.Attributes["rootNode"];
                                if (xmlAttribute_rootNode.Value == "AllProgramsCommon")
                                    xmlAttribute_rootNode.Value = "ProgramFilesCommon";
                                else if (xmlAttribute_rootNode.Value == "AllPrograms")
                                    xmlAttribute_rootNode.Value = "ProgramFiles";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the ProcessedFiles entries and a set of named root-level elements into one
        /// wrapper element, which _CreateAndAppendIf places first under the root. Elements that are
        /// not present are skipped, and when none of them exist no wrapper is created.
        /// </summary>
        private static void _Upgrade_8_0_1258_TO_8_1_1306(XmlDocument xmlDoc)
        {
            // In 8.1.1306 we lump the obfuscation settings into a parent node "Obfuscator"

            XmlNode root = xmlDoc.SelectSingleNode("//Configuration");
            if (root != null)
            {
                XmlNode xmlNode_ObfuscatorWrapper = null;

                // ProcessedFiles is tried first and Assemblies second; only one container is used.
                XmlNode xmlNode_Old_Assemblies = root.SelectSingleNode("ProcessedFiles");
                if (xmlNode_Old_Assemblies == null)
                   xmlNode_Old_Assemblies = root.SelectSingleNode("Assemblies");

                if( xmlNode_Old_Assemblies != null )
                {
                    // A new ProcessedFiles collects the ProcessedFile and then the Assembly
                    // children of the old container. The ToArray snapshots let the nodes move
                    // without disturbing the lists being walked. The old container stays under the
                    // root with any other children it had. The new element is never null, so an
                    // old container alone creates the wrapper, even if it held no entries.
                    XmlNode xmlNode_New_Assemblies = xmlDoc.CreateElement("ProcessedFiles");
                    foreach (XmlNode xmlNode_Old_Assembly in xmlNode_Old_Assemblies.SelectNodes("ProcessedFile").OfType<XmlNode>().ToArray())
                        xmlNode_New_Assemblies.AppendChild(xmlNode_Old_Assembly);

                    // older configs use <Assemblies><Assembly></Assembly></Assemblies>
                    foreach (XmlNode xmlNode_Old_OldAssembly in xmlNode_Old_Assemblies.SelectNodes("Assembly").OfType<XmlNode>().ToArray())
                        xmlNode_New_Assemblies.AppendChild(xmlNode_Old_OldAssembly);

                    // This will just insert the obfuscator and its sub tree structure if there is anything to migrate
                    _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, xmlNode_New_Assemblies);
                }

                // Each named element found directly under the root moves into the wrapper in call
                // order, after ProcessedFiles. SelectSingleNode takes only the first element of
                // each name.
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("BasePreset")); // part of all presets

                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("CrashILDASM"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("DeadCode"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("DeadMetadata"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("SortInterfaceImpl"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("Profiling"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("RemoveResources"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("RemoveDeclSecurity"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("RenameNamespaces"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("RenameNonPrimaryNamespaces"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("RenameParams"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("Passphrase"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("MinimalScheme"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("DisplaySig"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("LinkAssemblies"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("Compress"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("KeyPair"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("Watermarks"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("Symbols"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("EntryPoints"));
                _CreateAndAppendIf(xmlDoc, root, ref xmlNode_ObfuscatorWrapper, root.SelectSingleNode("EncryptedStrings"));

                if (xmlNode_ObfuscatorWrapper != null) // if anything exists, append final wrapper to root
                    root.InsertBefore(xmlNode_ObfuscatorWrapper, root.FirstChild);
            }
        }

        private static void _Upgrade_8_1_1306_TO_9_1_1438(XmlDocument xmlDoc)
        {
            // In 9.1.1438 the extensions of the ProgIds move into their own Extensions node of the layer
            XmlNode root = xmlDoc.SelectSingleNode("//Configuration");
            if (root != null)
            {
                XmlNode xmlNode_Layers = root.SelectSingleNode("Layers");
                if (xmlNode_Layers != null)
                {
                    foreach (XmlNode xmlNode_Layer in xmlNode_Layers.SelectNodes("Layer"))
                    {   // every layer gets an Extensions node
                        // Every Layer receives an Extensions element, which stays empty when the
                        // layer has no ProgIds.
                        XmlNode xmlNode_extensions = xmlDoc.CreateElement("Extensions");
                        xmlNode_Layer.AppendChild(xmlNode_extensions);

                        {   // inline migration of ProgIds into Extensions
                            // <extensions><extension progActivationExtension="[.htm,.html]" progActivationMimeType="text/html" progActivationProgId="IE.AssocFile.HTM"/></extensions>
                            XmlNode xmlNode_progids = xmlNode_Layer.SelectSingleNode("ProgIds");
                            if (xmlNode_progids != null)
                            {
                                // <progIds><progId name="IE.AssocFile.HTM"><extension extension="[.htm,.html]" mimeType="text/html" method="Transparent" tag=""/></progId></progIds>
                                // after outter loop looks like <progIds><progId name="IE.AssocFile.HTM"><extension extension="[.htm,.html]" mimeType="text/html" method="Transparent" tag=""/><verb whatever="whatever" ></verb></progId></progIds>
                                // after migration to
                                //  <extensions><extension progActivationExtension="[.htm,.html]" progActivationMimeType="text/html" progActivationProgId="IE.AssocFile.HTM"/></extensions>
                                // <progIds><progId name="IE.AssocFile.HTM"><verb whatever="whatever" ></verb></progId></progIds>

                                foreach( XmlNode xmlNode_progid in xmlNode_progids.SelectNodes("ProgId" ))
                                {
                                    // Only the verbs of a ProgId's first Extension are kept. Verbs
                                    // under later Extension elements are dropped along with those
                                    // elements.
                                    bool bKillOldExtensions = true;
                                    foreach (XmlNode xmlNode_progidExtension in xmlNode_progid.SelectNodes("Extension").OfType<XmlNode>().ToArray())
                                    {
                                            if (bKillOldExtensions)
                                        {
                                            // A Verb with a non-empty verb attribute moves up to
                                            // the ProgId and has its attributes renamed: verb to
                                            // name, title to command, targetPath to target, and
                                            // targetTrigger is deleted. Verbs without a verb value
                                            // stay inside the Extension and are lost with it.
                                            foreach (XmlNode xmlNode_progidVerb in xmlNode_progidExtension.SelectNodes("Verb").OfType<XmlNode>().ToArray())
                                            {   // handle the verb map
                                                XmlAttribute xmlAttr_has_verb = xmlNode_progidVerb.Attributes["verb"];    
                                                if( xmlAttr_has_verb != null && !string.IsNullOrEmpty( xmlAttr_has_verb.Value ) )
                                                {
                                                    xmlNode_progid.AppendChild(xmlNode_progidVerb);
                                                    _RenameAttribute(xmlDoc, xmlNode_progidVerb, "verb", "name");
                                                    _RenameAttribute(xmlDoc, xmlNode_progidVerb, "title", "command");
                                                    _RenameAttribute(xmlDoc, xmlNode_progidVerb, "targetPath", "target");
                                                    _RenameAttribute(xmlDoc, xmlNode_progidVerb, "targetTrigger", null);

                                                    // bool.Parse accepts only true or false, in any
                                                    // case, and throws otherwise. XmlConvert.ToString
                                                    // then writes lowercase, so True becomes true.
                                                    XmlAttribute xmlAttributeDefault = xmlNode_progidVerb.Attributes["default"];
                                                    if (xmlAttributeDefault != null)  // patch weird boolean readers
                                                        xmlAttributeDefault.Value = XmlConvert.ToString(bool.Parse(xmlAttributeDefault.Value));
                                                    }
                                            }
                                        }
                                        bKillOldExtensions = false; // only Do it once based on the 0th extension

                                        // Convert the Extension attrib _inline_ to a node attrib within this block
                                        xmlNode_progid.RemoveChild(xmlNode_progidExtension);  // bye bye Extension node
                                        // The old Extension is detached and replaced by a new one
                                        // built from three copied attributes; _CopyAttribute skips
                                        // any that are missing. For example, a ProgId named P with
                                        // an Extension whose extension is .txt and mimeType is
                                        // text/plain yields an Extension with name .txt, mimeType
                                        // text/plain and progId P under the layer's Extensions.
                                        XmlElement xmlNode_replacedExtension = xmlDoc.CreateElement("Extension");
                                        _CopyAttribute(xmlDoc, xmlNode_progidExtension, "extension", xmlNode_replacedExtension, "name");
                                        _CopyAttribute(xmlDoc, xmlNode_progidExtension, "mimeType", xmlNode_replacedExtension, "mimeType");
                                        _CopyAttribute(xmlDoc, xmlNode_progid, "name", xmlNode_replacedExtension, "progId");  // goes to progIdName

                                        // replace it with a sane one <extension extension="[.htm,.html]" name="IE.AssocFile.HTM"/> root element
                                        xmlNode_extensions.AppendChild(xmlNode_replacedExtension);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renames four attributes of VirtualizationSettings and changes the isolation value
        /// Deleted to Hide below every layer.
        /// </summary>
        private static void _Upgrade_9_1_1438_TO_9_1_1466(XmlDocument xmlDoc)
        {
            // In 9.1.1466 we rename some of the virtualization settings attributes
            XmlNode root = xmlDoc.SelectSingleNode("//Configuration");
            if (root != null)
            {
                XmlNode xmlNode_VirtualizationSettings = root.SelectSingleNode("VirtualizationSettings");
                if (xmlNode_VirtualizationSettings != null)
                {
                    // _RenameAttribute skips any of these four that is missing; each renamed
                    // attribute moves to the end of the attribute list.
                    _RenameAttribute(xmlDoc, xmlNode_VirtualizationSettings, "sandmanCheck", "requireSpoonTicket");
                    _RenameAttribute(xmlDoc, xmlNode_VirtualizationSettings, "enableArmadilloShim", "enableDRMCompatibility");
                    _RenameAttribute(xmlDoc, xmlNode_VirtualizationSettings, "suppressDiagnostics", "suppressLogging");
                    _RenameAttribute(xmlDoc, xmlNode_VirtualizationSettings, "sandboxLocation", "sandboxPath");
                }
                // rename Deleted isolation to Hide
                foreach (XmlAttribute xmlAttributeIsolation in xmlDoc.SelectNodes("/Configuration/Layers/Layer/descendant::*[@isolation=\"Deleted\"]/attribute::isolation"))
                {
                    // The query picks the isolation attribute of any element below a layer whose
                    // value is exactly Deleted. Other isolation values are unchanged.
                    xmlAttributeIsolation.Value = "Hide";
                }
            }
        }

        /// <summary>
        /// Keeps a root StartupShim only when useShim is true and shimDllPath is non-empty, and
        /// wraps it in a new StartupShims element at the end of the root. In every other case the
        /// StartupShim is removed from the file.
        /// </summary>
        private static void _Upgrade_9_1_1466_TO_10_2(XmlDocument xmlDoc)
        {
            XmlNode root = xmlDoc.SelectSingleNode("//Configuration");
            if( root != null )
            {
                XmlNode xmlNode_StartupShim = root.SelectSingleNode("StartupShim");
                if( xmlNode_StartupShim != null )
                {
                    // just delete it from where it is...
                    root.RemoveChild(xmlNode_StartupShim);

                    // A StartupShim without useShim is dropped: it has already been removed from
                    // the root and is only reattached below.
                    XmlAttribute xmlAttribute_UseShim = xmlNode_StartupShim.Attributes["useShim"];
                    if( xmlAttribute_UseShim != null )
                    {
                        // remove useShim
                        xmlNode_StartupShim.Attributes.Remove(xmlAttribute_UseShim);
                        // bool.Parse throws for text other than true or false in any case. For
                        // example, useShim True with shimDllPath shim.dll keeps the shim minus its
                        // useShim attribute, while useShim False drops it.
                        if (bool.Parse(xmlAttribute_UseShim.Value))
                        {
                            XmlAttribute xmlAttribute_ShimDLLPath = xmlNode_StartupShim.Attributes["shimDllPath"];
                            if (xmlAttribute_ShimDLLPath != null && !string.IsNullOrEmpty(xmlAttribute_ShimDLLPath.Value))
                            {
                                XmlNode xmlNode_StartupShims = xmlDoc.CreateElement("StartupShims");
                                xmlNode_StartupShims.AppendChild(xmlNode_StartupShim);
                                root.AppendChild(xmlNode_StartupShims);
                            }
                        }
                    }
                    // Ignore original non-use case
                }
            }
        }

        /// <summary>
        /// Only StartupFile elements directly under the root's StartupFiles are changed.
        /// </summary>
        private static void _Upgrade_10_2_TO_10_4(XmlDocument xmlDoc)
        {
            XmlNode root = xmlDoc.SelectSingleNode("//Configuration");
            
            // Replace the version match attributes of the startup files by a single version string
            if( root != null )
            {
                XmlNode xmlNode_StartupFiles = root.SelectSingleNode("StartupFiles");
                if( xmlNode_StartupFiles != null )
                {
                    foreach (XmlNode xmlNode_StartupFile in xmlNode_StartupFiles.SelectNodes("StartupFile"))
                    {
                        // When versionMatchMajor is present, its value alone becomes
                        // fileVersionString and the minor, build, revision and fileVersion
                        // attributes are deleted. For example, versionMatchMajor 3 with
                        // versionMatchMinor 1 leaves just fileVersionString 3. RemoveNamedItem
                        // returns null for a missing name, so absent attributes cause no error.
                        // Otherwise fileVersion is renamed to fileVersionString.
                        if (xmlNode_StartupFile.Attributes["versionMatchMajor"] != null)
                        {
                             // Nuke them 
                            _RenameAttribute(xmlDoc, xmlNode_StartupFile, "versionMatchMajor", "fileVersionString");
                            xmlNode_StartupFile.Attributes.RemoveNamedItem("versionMatchMinor");
                            xmlNode_StartupFile.Attributes.RemoveNamedItem("versionMatchBuild");
                            xmlNode_StartupFile.Attributes.RemoveNamedItem("versionMatchRevision");
                            xmlNode_StartupFile.Attributes.RemoveNamedItem("fileVersion");
                        }
                        else
                        {
                            _RenameAttribute(xmlDoc, xmlNode_StartupFile, "fileVersion", "fileVersionString");
                        }
                    }
                }
            }
        }

       private static void _Upgrade_10_4_TO_10_5(XmlDocument xmlDoc)
        {
            // Upgrade all root types to use shorthand symbols
            foreach( XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/Filesystem/Directory")) 
            {
                // rootType must exist on every Directory directly under Filesystem. An unknown
                // value throws InvalidConfigException, which stops the whole upgrade.
                XmlAttribute xmlAttribute_Attribute = xmlNode_Node.Attributes["rootType"];

                string rootTypeSymbol = xmlAttribute_Attribute.Value;
                string rootSymbol = null;

                // Each root type maps to one symbol. For example, rootType ProgramFiles becomes
                // name @PROGRAMFILES@, and on a non-x64 target the pass below turns it into
                // @PROGRAMFILESX86@.
                switch (rootTypeSymbol)
                {
                    case "Application":
                        rootSymbol = "@APPDIR@";
                        break;
                    case "OS":
                        rootSymbol = "@WINDIR@";
                        break;
                    case "SysDrive":
                        rootSymbol = "@SYSDRIVE@";
                        break;
                    case "ProgramFiles":
                        rootSymbol = "@PROGRAMFILES@";
                        break;
                    case "ProgramFilesCommon":
                        rootSymbol = "@PROGRAMFILESCOMMON@";
                        break;
                    case "ProgramFilesX86":
                        rootSymbol = "@PROGRAMFILESX86@";
                        break;
                    case "ProgramFilesCommonX86":
                        rootSymbol = "@PROGRAMFILESCOMMONX86@";
                        break;
                    case "System":
                        rootSymbol = "@SYSTEM@";
                        break;
                    case "SysWOW64":
                        rootSymbol = "@SYSWOW64@";
                        break;
                    case "AppDataLocal":
                        rootSymbol = "@APPDATALOCAL@";
                        break;
                    case "AppData":
                        rootSymbol = "@APPDATA@";
                        break;
                    case "Startup":
                        rootSymbol = "@STARTUP@";
                        break;
                    case "Programs":
                        rootSymbol = "@PROGRAMS@";
                        break;
                    case "StartMenu":
                        rootSymbol = "@STARTMENU@";
                        break;
                    case "Desktop":
                        rootSymbol = "@DESKTOP@";
                        break;
                    case "Templates":
                        rootSymbol = "@TEMPLATES@";
                        break;
                    case "Favorites":
                        rootSymbol = "@FAVORITES@";
                        break;
                    case "Documents":
                        rootSymbol = "@DOCUMENTS@";
                        break;
                    case "Music":
                        rootSymbol = "@MUSIC@";
                        break;
                    case "Pictures":
                        rootSymbol = "@PICTURES@";
                        break;
                    case "Profile":
                        rootSymbol = "@PROFILE@";
                        break;
                    case "AppDataCommon":
                        rootSymbol = "@APPDATACOMMON@";
                        break;
                    case "StartupCommon":
                        rootSymbol = "@STARTUPCOMMON@";
                        break;
                    case "ProgramsCommon":
                        rootSymbol = "@PROGRAMSCOMMON@";
                        break;
                    case "StartMenuCommon":
                        rootSymbol = "@STARTMENUCOMMON@";
                        break;
                    case "DesktopCommon":
                        rootSymbol = "@DESKTOPCOMMON@";
                        break;
                    case "TemplatesCommon":
                        rootSymbol = "@TEMPLATESCOMMON@";
                        break;
                    case "FavoritesCommon":
                        rootSymbol = "@FAVORITESCOMMON@";
                        break;
                    case "DocumentsCommon":
                        rootSymbol = "@DOCUMENTSCOMMON@";
                        break;
                    case "MusicCommon":
                        rootSymbol = "@MUSICCOMMON@";
                        break;
                    case "PicturesCommon":
                        rootSymbol = "@PICTURESCOMMON@";
                        break;
                    case "ProfileCommon":
                        rootSymbol = "@PROFILECOMMON@";
                        break;
                    case "VirtualDrive":  // drive x, drive y
                        XmlAttribute xmlAttribute_Name = xmlNode_Node.Attributes["name"];  
                        rootSymbol = xmlAttribute_Name.Value;  // name is the root string and does not need a symbol -- just stuff the value back in
                        xmlNode_Node.Attributes.Remove(xmlAttribute_Name);
                        // hence we need to remove it here to allow it to be overwritten later.
                        break;
                    default:
                        throw new PelvaZa.Config.InvalidConfigException(string.Format("Config invalid.  Unexpected root node: {0}", rootTypeSymbol));
                }
                // We can nuke the rootType once we compute the replacement symbol without any hassle
                xmlNode_Node.Attributes.Remove(xmlAttribute_Attribute);
                // Appending name replaces any name already on the Directory. For every root type
                // except VirtualDrive, the old name is therefore overwritten by the symbol.
                XmlAttribute xmlAttribute_Path = xmlDoc.CreateAttribute("name");
                xmlAttribute_Path.Value = rootSymbol;
                xmlNode_Node.Attributes.Append(xmlAttribute_Path);

            }
            // Registry
            foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/Registry/Key"))
            {
                // Only top-level Key elements are changed here; nested keys are untouched. Each
                // top-level Key must carry one of the four listed rootType values, and any other
                // value throws InvalidConfigException.
                XmlAttribute xmlAttribute_Attribute = xmlNode_Node.Attributes["rootType"];

                string rootTypeSymbol = xmlAttribute_Attribute.Value;
                string rootSymbol = null;

                switch (rootTypeSymbol)
                {
                    case "ClassesRoot":
                        rootSymbol = "@HKCR@";
                        break;
                    case "CurrentUser":
                        rootSymbol = "@HKCU@";
                        break;
                    case "LocalMachine":
                        rootSymbol = "@HKLM@";
                        break;
                    case "Users":
                        rootSymbol = "@HKU@";
                        break;
                    default:
                        throw new InvalidConfigException(string.Format("Config invalid.  Unexpected root node: {0}", rootTypeSymbol));
                }

                // We can nuke the rootType once we compute the replacement symbol without any hassle
                xmlNode_Node.Attributes.Remove(xmlAttribute_Attribute);
                XmlAttribute xmlAttribute_Path = xmlDoc.CreateAttribute("name");
                xmlAttribute_Path.Value = rootSymbol;
                xmlNode_Node.Attributes.Append(xmlAttribute_Path);
            }

            // VirtualizationSettings must exist, since its Attributes are read without a check.
            // The rewrites below run when targetArchitecture is missing or holds any value other
            // than x64.
            XmlAttribute xmlAttribute_virtualizationSettings_1 = xmlDoc.SelectSingleNode("/Configuration/VirtualizationSettings").Attributes["targetArchitecture"];
            if(xmlAttribute_virtualizationSettings_1 == null || xmlAttribute_virtualizationSettings_1.Value != "x64")
            { // never apply this to 64 bit

                // StartupFiles
                // the 32 bit paths are moved to their x86 symbols
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/StartupFiles/StartupFile"))
                {
                    // A startup file's path is in its node attribute and is patched over the whole
                    // text by _UpgradeWow64Path.
                    XmlAttribute xmlAttribute_Attribute = xmlNode_Node.Attributes["node"];
                    if (xmlAttribute_Attribute != null)
                    {
                        xmlAttribute_Attribute.Value = _UpgradeWow64Path(xmlAttribute_Attribute.Value);
                    }
                }
                // Filesystem
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/Filesystem/Directory"))
                {
                    // Directory names were set to symbols just above. This pass therefore turns
                    // the ProgramFiles, ProgramFilesCommon and System roots into their X86 or
                    // SysWOW64 forms.
                    XmlAttribute xmlAttribute_Attribute = xmlNode_Node.Attributes["name"];
                    if (xmlAttribute_Attribute != null)
                    {
                        xmlAttribute_Attribute.Value = _UpgradeWow64Path(xmlAttribute_Attribute.Value);
                    }
                }
                // Registry
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/Registry//Value"))
                {
                    // Names only need symbols replaced
                    XmlAttribute xmlAttribute_Name = xmlNode_Node.Attributes["name"];
                    // //Value reaches values in keys at any depth. The value's name is patched
                    // together with its own tuple attribute, namePathInformationTuples; String and
                    // ExpandString data use pathInformationTuples.
                    XmlAttribute xmlAttribute_PathTuple = xmlNode_Node.Attributes["namePathInformationTuples"];
                    _ReplaceSymbols_10_4_TO_10_5(xmlAttribute_Name, xmlAttribute_PathTuple);

                    // if string, expand string ... string array is special -- will replace its children only with multiple tuples;
                    XmlAttribute xmlAttribute_Value_Type = xmlNode_Node.Attributes["type"];

                    // Other value types, such as DWORD, keep their data unchanged.
                    if(xmlAttribute_Value_Type != null)
                    if( xmlAttribute_Value_Type.Value == "String" || xmlAttribute_Value_Type.Value == "ExpandString" )
                    {
                        XmlAttribute xmlAttribute_ValueValue = xmlNode_Node.Attributes["value"];
                        XmlAttribute xmlAttribute_PathTuple2 = xmlNode_Node.Attributes["pathInformationTuples"];
                        _ReplaceSymbols_10_4_TO_10_5(xmlAttribute_ValueValue, xmlAttribute_PathTuple2);
                    }
                    // string arrays hold their strings as child nodes
                    if (xmlAttribute_Value_Type != null)
                    if( xmlAttribute_Value_Type.Value == "StringArray" )
                        foreach (XmlNode xmlNode_ArrayNode in xmlNode_Node.SelectNodes("String"))
                        {
                            // A StringArray keeps each string in a String child, and each child is
                            // patched together with its own tuple attribute.
                            XmlAttribute xmlAttribute_ValueValue = xmlNode_ArrayNode.Attributes["value"];
                            XmlAttribute xmlAttribute_PathTuple2 = xmlNode_ArrayNode.Attributes["pathInformationTuples"];
                            _ReplaceSymbols_10_4_TO_10_5(xmlAttribute_ValueValue, xmlAttribute_PathTuple2);
                        }
                }
                // EnvVars
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/EnvironmentVariables/Variable"))
                {
                    XmlAttribute xmlAttribute_Attribute = xmlNode_Node.Attributes["value"];
                    if (xmlAttribute_Attribute != null)
                    {
                        xmlAttribute_Attribute.Value = _UpgradeWow64Path(xmlAttribute_Attribute.Value);
                    }
                }
                // Services
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/Services/Service"))
                {
                         XmlAttribute xmlAttribute_Attribute = xmlNode_Node.Attributes["commandLine"];
                    if (xmlAttribute_Attribute != null)
                    {
                        xmlAttribute_Attribute.Value = _UpgradeWow64Path(xmlAttribute_Attribute.Value);
                    }
                }
                // Shortcuts
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/Shortcuts/Folder"))
                {
                    // _UpgradeWow64ShortcutFolder recurses into nested folder elements, so
                    // shortcuts at any depth below a top-level Folder are covered.
                    _UpgradeWow64ShortcutFolder(xmlNode_Node);
                }
                // ProgIds
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/ProgIds/ProgId"))
                {
                    _UpgradeWow64ProgId(xmlNode_Node);
                }
                // DefaultPrograms
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/DefaultPrograms/DefaultProgram"))
                {
                    _UpgradeWow64DefaultProgram(xmlNode_Node);
                }
                // Snapshots
                foreach (XmlNode xmlNode_Node in xmlDoc.SelectNodes("/Configuration/Layers/Layer/SnapshotDirectories/Directory"))
                {
                    // Snapshot directories still use root type names rather than symbols, so they
                    // are mapped by name: ProgramFiles to ProgramFilesX86, ProgramFilesCommon to
                    // ProgramFilesCommonX86 and System to SysWOW64. Any other rootNode is left
                    // alone through continue. rootNode must exist on each Directory.
                    XmlAttribute xmlAttribute_Attribute = xmlNode_Node.Attributes["rootNode"];

                    string rootTypeSymbol = xmlAttribute_Attribute.Value;
                    string rootSymbol = null;

                    switch (rootTypeSymbol)
                    {
                        case "ProgramFiles":
                            rootSymbol = "ProgramFilesX86";
                            break;
                        case "ProgramFilesCommon":
                            rootSymbol = "ProgramFilesCommonX86";
                            break;
                        case "System":
                            rootSymbol = "SysWOW64";
                            break;
                        default:
                            continue;
                    }

                    xmlAttribute_Attribute.Value = rootSymbol;
                }
            }

            //fix bad condition strings due to upgrading OS to have framework buckets... 
            foreach( XmlNode xmlNode_Node in xmlDoc.SelectNodes("//Condition[@variable='OS' and @operator='Equal' and @value='Win7']"))
            {
                // This runs for every architecture and over the whole document. Each OS Equal Win7
                // condition, including the children _Upgrade_7_0_154_TO_8_0_1101 created, becomes
                // OS GreaterEqual Win7.
                xmlNode_Node.Attributes["operator"].Value = "GreaterEqual";
            }
        }

        private static void _Upgrade_10_5_TO_10_6(XmlDocument xmlDoc)
        {
            // rewrite the startup shims as Shim elements

            XmlNode shims = xmlDoc.SelectSingleNode("/Configuration/StartupShims");
            if (shims != null)
            {
                List<XmlNode> oldShims = new List<XmlNode>();

                // Copy old properties
                foreach (XmlNode child in shims.ChildNodes)
                {
                    // Each child of StartupShims yields one Shim. shimDllPath is copied to path
                    // and paramOnInitialize to param when present; other attributes and children
                    // are not carried over.
                    XmlElement element = xmlDoc.CreateElement("Shim");

                    XmlAttribute temp = child.Attributes["shimDllPath"];
                    if (temp != null)
                    {
                        element.SetAttribute("path", temp.Value);
                    }

                    temp = child.Attributes["paramOnInitialize"];
                    if (temp != null)
                    {
                        element.SetAttribute("param", temp.Value);
                    }

                    oldShims.Add(element);
                }

                // replace shim node with new schema
                shims.RemoveAll();
                // The new Shim elements are built first and swapped in after RemoveAll, which
                // clears the children of StartupShims and its attributes too.
                oldShims.ForEach(n => shims.AppendChild(n));
            }
        }

        private static void _Upgrade_10_6_TO_10_7(XmlDocument xmlDoc)
        {
            foreach (XmlNode xmlNode_Layer in xmlDoc.SelectNodes("//Configuration/Layers/*").OfType<XmlNode>())
            {
                XmlNode xmlNode_Services = xmlNode_Layer.SelectSingleNode("Services");
                if (xmlNode_Services != null)
                {
                    // ToArray takes a snapshot of the service elements before children are
                    // appended to them. Services without a name attribute are skipped.
                    foreach (XmlNode xmlNode_Service in xmlNode_Services.ChildNodes.OfType<XmlNode>().ToArray())
                    {
                        XmlAttribute xmlAttribute_Name = xmlNode_Service.Attributes["name"];
                        if (xmlAttribute_Name != null)
                        {
                            string serviceName = xmlAttribute_Name.Value;
                            XmlNode xmlNode_Registry = xmlNode_Layer.SelectSingleNode("Registry");
                            if (xmlNode_Registry != null)
                            {
                                // _CaseInsensitiveXPath builds a chain of Key steps, one per name,
                                // each matching @name regardless of case. For example, a service
                                // named Svc is looked for at Key @HKLM@, SYSTEM,
                                // CurrentControlSet, Services, Svc in any letter case.
                                XmlNode xmlNode_RegSvcKey = xmlNode_Registry.SelectSingleNode(
                                    _CaseInsensitiveXPath(
                                        "Key", "@HKLM@", "SYSTEM", "CurrentControlSet", "Services", serviceName));

                                if (xmlNode_RegSvcKey != null)
                                {
                                    //Get group name from registry
                                    XmlNode xmlNode_RegSvcGroup = xmlNode_RegSvcKey.SelectSingleNode(_CaseInsensitiveXPath("Value", "Group"));
                                    // When the registry value is missing, the attribute is added
                                    // with the default shown; when the value exists but has no
                                    // value attribute, nothing is added. group defaults to empty,
                                    // wow64 and serviceSidType to 0.
                                    _CopyOrAddAttribute(
                                        xmlDoc, xmlNode_RegSvcGroup, "value", xmlNode_Service, "group", "");

                                    //Get wow64 flag from registry
                                    XmlNode xmlNode_RegSvcWow64 = xmlNode_RegSvcKey.SelectSingleNode(_CaseInsensitiveXPath("Value", "WOW64"));
                                    _CopyOrAddAttribute(
                                        xmlDoc, xmlNode_RegSvcWow64, "value", xmlNode_Service, "wow64", "0");

                                    //Get service sid type from registry
                                    XmlNode xmlNode_RegSvcSidType =
                                        xmlNode_RegSvcKey.SelectSingleNode(_CaseInsensitiveXPath("Value", "ServiceSidType"));
                                    _CopyOrAddAttribute(
                                        xmlDoc, xmlNode_RegSvcSidType, "value", xmlNode_Service, "serviceSidType", "0");

                                    //Move FailureActions from config -> registry -> service
                                    XmlNode xmlNode_RegSvcFailureActions =
                                        xmlNode_RegSvcKey.SelectSingleNode(
                                            _CaseInsensitiveXPath("Value", "FailureActions"));
                                    if (xmlNode_RegSvcFailureActions != null)
                                    {
                                        // The FailureActions value must have a value attribute.
                                        // Util.StringToBlob turns its text into bytes, and
                                        // ServiceFailureActionCollection.LoadFromBinary splits
                                        // those bytes into a reset period and a list of actions.
                                        var failureActionsBytes = Util.StringToBlob(
                                            xmlNode_RegSvcFailureActions.Attributes["value"].Value);
                                        var xmlNode_SvcFailureActions = xmlDoc.CreateElement("FailureActions");

                                        // FailureCommand and RebootMessage become failureCommand
                                        // and rebootComputerMessage on the new FailureActions
                                        // element, empty when missing.
                                        XmlNode xmlNode_RegSvcFailureCmd =
                                            xmlNode_RegSvcKey.SelectSingleNode(_CaseInsensitiveXPath("Value", "FailureCommand"));
                                        _CopyOrAddAttribute(xmlDoc, xmlNode_RegSvcFailureCmd, "value",
                                                            xmlNode_SvcFailureActions, "failureCommand", "");

                                        XmlNode xmlNode_RegSvcRebootMsg = xmlNode_RegSvcKey.SelectSingleNode(_CaseInsensitiveXPath("Value", "RebootMessage"));
                                        _CopyOrAddAttribute(xmlDoc, xmlNode_RegSvcRebootMsg, "value",
                                                            xmlNode_SvcFailureActions, "rebootComputerMessage", "");

                                        TimeSpan resetPeriod;
                                        List<ServiceFailureAction> failureActions;
                                        ServiceFailureActionCollection.LoadFromBinary(
                                            failureActionsBytes, out resetPeriod, out failureActions);

                                        // resetPeriod is a TimeSpan written in its default
                                        // ToString format; for example, one day is written
                                        // 1.00:00:00. Each action becomes a FailureAction holding
                                        // its type and delay as text, in the order LoadFromBinary
                                        // returned them.
                                        _AddAttribute(xmlDoc, xmlNode_SvcFailureActions, "resetPeriod",
                                                      resetPeriod.ToString());

                                        foreach (ServiceFailureAction action in failureActions)
                                        {
                                            var failureActionNode = xmlDoc.CreateElement("FailureAction");
                                            _AddAttribute(xmlDoc, failureActionNode, "type",
                                                          action.ActionType.ToString());
                                            _AddAttribute(xmlDoc, failureActionNode, "delay",
                                                          action.Delay.ToString());
                                            xmlNode_SvcFailureActions.AppendChild(failureActionNode);
                                        }

                                        xmlNode_Service.AppendChild(xmlNode_SvcFailureActions);
                                    }

                                    //Move Dependencies from config -> registry -> service
                                    XmlNode xmlNode_RegSvcDependencies =
                                        xmlNode_RegSvcKey.SelectSingleNode(
                                            _CaseInsensitiveXPath("Value", "DependOnService"));
                                    if (xmlNode_RegSvcDependencies != null)
                                    {
                                        var xmlNode_SvcDependencies = xmlDoc.CreateElement("Dependencies");
                                        // DependOnService holds its entries as child elements.
                                        // Each child element must have a value attribute, which
                                        // becomes the name of one Dependency. Text and comment
                                        // children are skipped by OfType<XmlElement>.
                                        string[] dependencies =
                                            xmlNode_RegSvcDependencies.OfType<XmlElement>()
                                                .Select(node => node.Attributes["value"].Value).ToArray();
                                        foreach (string dependency in dependencies)
                                        {
                                            var depNode = xmlDoc.CreateElement("Dependency");
                                            _AddAttribute(xmlDoc, depNode, "name", dependency);
                                            xmlNode_SvcDependencies.AppendChild(depNode);
                                        }

                                        xmlNode_Service.AppendChild(xmlNode_SvcDependencies);
                                    }

                                    //Move Privileges from config -> registry -> service
                                    XmlNode xmlNode_RegSvcRequiredPrivileges =
                                        xmlNode_RegSvcKey.SelectSingleNode(
                                            _CaseInsensitiveXPath("Value", "RequiredPrivileges"));
                                    if (xmlNode_RegSvcRequiredPrivileges != null)
                                    {
                                        var xmlNode_SvcRequiredPrivileges = xmlDoc.CreateElement("RequiredPrivileges");
                                        // RequiredPrivileges follows the same pattern: each child
                                        // element's value becomes the name of a Privilege.
                                        string[] privileges =
                                            xmlNode_RegSvcRequiredPrivileges.OfType<XmlElement>()
                                                .Select(node => node.Attributes["value"].Value).ToArray();
                                        foreach (string privilege in privileges)
                                        {
                                            var privNode = xmlDoc.CreateElement("Privilege");
                                            _AddAttribute(xmlDoc, privNode, "name", privilege);
                                            xmlNode_SvcRequiredPrivileges.AppendChild(privNode);
                                        }

                                        xmlNode_Service.AppendChild(xmlNode_SvcRequiredPrivileges);
                                    }

                                    // We do not remove the registry entries here because they may hold additional custom registry data for services
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Folds the autoStart flag into the start attribute of every service in every layer.
        /// </summary>
        private static void _Upgrade_10_7_TO_10_8(XmlDocument xmlDoc)
        {
            foreach (XmlNode xmlNode_Layer in xmlDoc.SelectNodes("//Configuration/Layers/*").OfType<XmlNode>())
            {
                XmlNode xmlNode_Services = xmlNode_Layer.SelectSingleNode("Services");
                if (xmlNode_Services != null)
                {
                    foreach (XmlNode xmlNode_Service in xmlNode_Services.ChildNodes.OfType<XmlNode>().ToArray())
                    {
                        bool autoLoad = false;
                        XmlAttribute xmlAttribute_AutoStart = xmlNode_Service.Attributes["autoStart"];
                        if (xmlAttribute_AutoStart != null)
                        {
                            // autoStart is removed even when it does not parse, and then counts as
                            // false.
                            bool.TryParse(xmlAttribute_AutoStart.Value, out autoLoad);
                            xmlNode_Service.Attributes.Remove(xmlAttribute_AutoStart);
                        }

                        XmlAttribute xmlAttribute_Start = xmlNode_Service.Attributes["start"];
                        if (xmlAttribute_Start != null)
                        {
                            // start is overwritten with the Name of AutoLoad when autoStart was
                            // true and of LoadOnDemand otherwise, whatever start held before. A
                            // service without start gets no start attribute, although its
                            // autoStart is still removed.
                            var newVal = autoLoad ? VirtualServiceStartType.AutoLoad : VirtualServiceStartType.LoadOnDemand;
                            xmlAttribute_Start.Value = newVal.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects Condition elements with a variable attribute at any depth below any layer,
        /// including nested conditions such as those created by _Upgrade_7_0_154_TO_8_0_1101.
        /// </summary>
        private static void _Upgrade_10_8_TO_10_9(XmlDocument xmlDoc)
        {
            foreach (XmlNode node in xmlDoc.SelectNodes("//Configuration/Layers/*//Condition[@variable]").OfType<XmlNode>())
            {
                // MACHINE becomes APPARCHITECTURE, MACHINERUNTIME becomes OSARCHITECTURE
                var attr = node.Attributes["variable"];
                // The comparison ignores case but must match the whole value, so machine becomes
                // APPARCHITECTURE while MACHINEX is left alone. Other variables, such as OS, are
                // unchanged.
                if (attr.Value.Equals("MACHINE", StringComparison.OrdinalIgnoreCase))
                {
                    attr.Value = "APPARCHITECTURE";
                }
                else if (attr.Value.Equals("MACHINERUNTIME", StringComparison.OrdinalIgnoreCase))
                {
                    attr.Value = "OSARCHITECTURE";
                }
            }
        }

        /// <summary>
        /// Strips friendlyName, clientType and default from each DefaultProgram and clientType from
        /// each of its children, and removes SimpleMapi children. Layers whose DefaultPrograms is
        /// missing or empty are skipped.
        /// </summary>
        private static void _Upgrade_10_9_TO_10_10(XmlDocument xmlDoc)
        {
            foreach (XmlNode xmlNode_Layer in xmlDoc.SelectNodes("//Configuration/Layers/*").OfType<XmlNode>())
            {
                XmlNode xmlNode_DefaultPrograms = xmlNode_Layer.SelectSingleNode("DefaultPrograms");
                if (xmlNode_DefaultPrograms != null && xmlNode_DefaultPrograms.ChildNodes.Count != 0)
                {
                    foreach (XmlNode xmlNode_DefaultProgram in xmlNode_DefaultPrograms.ChildNodes.OfType<XmlNode>().ToArray())
                    {
                        XmlAttribute attribute;
                        attribute = xmlNode_DefaultProgram.Attributes["friendlyName"];
                        if (attribute != null) xmlNode_DefaultProgram.Attributes.Remove(attribute);

                        attribute = xmlNode_DefaultProgram.Attributes["clientType"];
                        if (attribute != null) xmlNode_DefaultProgram.Attributes.Remove(attribute);

                        attribute = xmlNode_DefaultProgram.Attributes["default"];
                        if (attribute != null) xmlNode_DefaultProgram.Attributes.Remove(attribute);

                        foreach (XmlNode child in xmlNode_DefaultProgram.ChildNodes.OfType<XmlNode>().ToArray())
                        {
                            attribute = child.Attributes["clientType"];
                            if (attribute != null) child.Attributes.Remove(attribute);

                            // This name check is case-sensitive, unlike the one in
                            // _UpgradeWow64DefaultProgram, so only a child named exactly
                            // SimpleMapi is removed.
                            if (child.Name == "SimpleMapi")
                                xmlNode_DefaultProgram.RemoveChild(child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts each layer's EnvironmentVariables entries into VariableEx entries through
        /// EnvironmentVariableEx.From. This happens only when the layer already has an
        /// EnvironmentVariablesEx element; otherwise EnvironmentVariables is left as it is.
        /// </summary>
        private static void _Upgrade_10_10_TO_10_11(XmlDocument xmlDoc)
        {
            foreach (XmlNode xmlNode_Layer in xmlDoc.SelectNodes("//Configuration/Layers/*").OfType<XmlNode>())
            {
                // Move EnvironmentVariables to EnvironmentVariablesEx.
                XmlNode xmlNode_EnvVariables = xmlNode_Layer.SelectSingleNode("EnvironmentVariables");
                if (xmlNode_EnvVariables != null && xmlNode_EnvVariables.ChildNodes.Count != 0)
                {
                    XmlNode xmlNode_EnvVariablesExNode = xmlNode_Layer.SelectSingleNode("EnvironmentVariablesEx");
                    if (xmlNode_EnvVariablesExNode != null)
                    {
                        foreach (XmlElement xmlNode_EnvVariable in xmlNode_EnvVariables.ChildNodes.OfType<XmlElement>().ToArray())
                        {
                            // A missing name or value is passed on as an empty string.
                            var name = "";
                            XmlAttribute xmlAttribute_Name = xmlNode_EnvVariable.Attributes["name"];
                            if (xmlAttribute_Name != null)
                            {
                                name = xmlAttribute_Name.Value;
                            }
                            var value = "";
                            XmlAttribute xmlAttribute_Value = xmlNode_EnvVariable.Attributes["value"];
                            if (xmlAttribute_Value != null)
                            {
                                value = xmlAttribute_Value.Value;
                            }

                            var envVarEx = EnvironmentVariableEx.From(new EnvironmentVariable(name, value));

                            var newNode = xmlDoc.CreateElement("VariableEx");
                            _AddAttribute(xmlDoc, newNode, "name", envVarEx.Name);
                            // IsolationMode and MergeMode are written as text through ToString,
                            // and each new VariableEx is appended after anything
                            // EnvironmentVariablesEx already held.
                            _AddAttribute(xmlDoc, newNode, "isolationMode", envVarEx.IsolationMode.ToString());
                            _AddAttribute(xmlDoc, newNode, "value", envVarEx.Value);
                            _AddAttribute(xmlDoc, newNode, "mergeMode", envVarEx.MergeMode.ToString());
                            _AddAttribute(xmlDoc, newNode, "mergeString", envVarEx.MergeString);
                            xmlNode_EnvVariablesExNode.AppendChild(newNode);
                        }

                        // The old section is removed only after all its element children have been
                        // converted into EnvironmentVariablesEx.
                        xmlNode_Layer.RemoveChild(xmlNode_EnvVariables);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces Clipboard's isolationMode with mode. The value full, in any case, gives
        /// Isolated, and any other value gives Bidirectional; for example, Full becomes Isolated
        /// and none becomes Bidirectional.
        /// </summary>
        private static void _Upgrade_10_11_TO_10_12(XmlDocument xmlDoc)
        {
            var xmlNode_ClipboardSettings = xmlDoc.SelectSingleNode("//Configuration/Clipboard");

            if (xmlNode_ClipboardSettings != null)
            {
                var xmlAttribute_isolationMode = xmlNode_ClipboardSettings.Attributes["isolationMode"];
                if (xmlAttribute_isolationMode != null)
                {
                    var isolationMode = xmlAttribute_isolationMode.Value;
                    xmlNode_ClipboardSettings.Attributes.Remove(xmlAttribute_isolationMode);

                    _AddAttribute(xmlDoc, xmlNode_ClipboardSettings, "mode", isolationMode.Equals("full", StringComparison.OrdinalIgnoreCase) ? "Isolated" : "Bidirectional");
                }
            }
        }

        /// <summary>
        /// Splits Clipboard's maxSize into maxSizeInbound and maxSizeOutbound with the same value,
        /// so maxSize 1024 yields both at 1024. A Clipboard without maxSize is left as it is.
        /// </summary>
        private static void _Upgrade_10_12_TO_10_13(XmlDocument xmlDoc)
        {
            var xmlNode_ClipboardSettings = xmlDoc.SelectSingleNode("//Configuration/Clipboard");

            if (xmlNode_ClipboardSettings != null)
            {
                var xmlAttribute_maxSize = xmlNode_ClipboardSettings.Attributes["maxSize"];
                if (xmlAttribute_maxSize != null)
                {
                    var maxSize = xmlAttribute_maxSize.Value;
                    xmlNode_ClipboardSettings.Attributes.Remove(xmlAttribute_maxSize);

                    _AddAttribute(xmlDoc, xmlNode_ClipboardSettings, "maxSizeInbound", maxSize);
                    _AddAttribute(xmlDoc, xmlNode_ClipboardSettings, "maxSizeOutbound", maxSize);
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Rewrites the mapiDllPath and mailClientPath of SimpleMapi children through
        /// _UpgradeWow64Path. IconResource, Extension, Protocol and any other children are left
        /// unchanged, and child names are compared ignoring case.
        /// </summary>
        private static void _UpgradeWow64DefaultProgram(XmlNode prog)
        {
            foreach( XmlNode child in prog.ChildNodes )
            {
                if (child.Name.Equals("IconResource", StringComparison.OrdinalIgnoreCase))
                {
                    // nothing
                }
                else if (child.Name.Equals("Extension", StringComparison.OrdinalIgnoreCase))
                {
                    // nothing
                }
                else if (child.Name.Equals("Protocol", StringComparison.OrdinalIgnoreCase))
                {

                }
                else if (child.Name.Equals("SimpleMapi", StringComparison.OrdinalIgnoreCase))
                {
                    XmlAttribute attribDllPath = child.Attributes["mapiDllPath"];
                    if (attribDllPath != null)
                    {
                        attribDllPath.Value = _UpgradeWow64Path(attribDllPath.Value);
                    }

                    attribDllPath = child.Attributes["mailClientPath"];
                    if (attribDllPath != null)
                    {
                        attribDllPath.Value = _UpgradeWow64Path(attribDllPath.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Walks a shortcut Folder tree. Nested folder elements are handled by recursion, and each
        /// shortcut has targetPath, targetParameter and arguments rewritten by _UpgradeWow64Path.
        /// Element names are compared ignoring case; attribute names are not.
        /// </summary>
        private static void _UpgradeWow64ShortcutFolder(XmlNode folder)
        {
            foreach (XmlNode child in folder.ChildNodes)
            {
                if (child.Name.Equals("folder", StringComparison.OrdinalIgnoreCase))
                {
                    _UpgradeWow64ShortcutFolder(child);
                }
                else if (child.Name.Equals("shortcut", StringComparison.OrdinalIgnoreCase))
                {
                    XmlAttribute attribTargetPath = child.Attributes["targetPath"];
                    if (attribTargetPath != null)
                    {
                        attribTargetPath.Value = _UpgradeWow64Path(attribTargetPath.Value);
                    }

                    attribTargetPath = child.Attributes["targetParameter"];
                    if (attribTargetPath != null)
                    {
                        attribTargetPath.Value = _UpgradeWow64Path(attribTargetPath.Value);
                    }

                    attribTargetPath = child.Attributes["arguments"];
                    if (attribTargetPath != null)
                    {
                        attribTargetPath.Value = _UpgradeWow64Path(attribTargetPath.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the command, target and arguments attributes of each verb child of a ProgId;
        /// command and target are the names produced by _Upgrade_8_1_1306_TO_9_1_1438. Other
        /// children are left alone.
        /// </summary>
        private static void _UpgradeWow64ProgId(XmlNode progid)
        {
            foreach (XmlNode child in progid.ChildNodes)
            {
                if (child.Name.Equals("verb", StringComparison.OrdinalIgnoreCase))
                {
                    XmlAttribute attribCommand = child.Attributes["command"];
                    if (attribCommand != null)
                    {
                        attribCommand.Value = _UpgradeWow64Path(attribCommand.Value);
                    }

                    attribCommand = child.Attributes["target"];
                    if (attribCommand != null)
                    {
                        attribCommand.Value = _UpgradeWow64Path(attribCommand.Value);
                    }

                    attribCommand = child.Attributes["arguments"];
                    if (attribCommand != null)
                    {
                        attribCommand.Value = _UpgradeWow64Path(attribCommand.Value);
                    }
                }
                else if (child.Name.Equals("iconresource", StringComparison.OrdinalIgnoreCase))
                {
                    // skip this
                }
            }
        }

        private static string _UpgradeWow64Path(string path)
        {
            return path
            .Replace( @"@PROGRAMFILES@", @"@PROGRAMFILESX86@")
            .Replace( @"@PROGRAMFILESCOMMON@", @"@PROGRAMFILESCOMMONX86@")
            .Replace( @"@SYSTEM@", @"@SYSWOW64@");
        }

        /// <summary>
        /// Patches a registry name or data string together with its tuple list. A non-empty tuple
        /// attribute is split on commas into integers and read in groups of three. The second
        /// number of each group is the offset where a symbol is checked. The list is written back
        /// with invariant formatting. Without tuples, the whole string is patched by
        /// _UpgradeWow64Path.
        /// </summary>
        private static void _ReplaceSymbols_10_4_TO_10_5(XmlAttribute valAttrib, XmlAttribute tupleAttrib)
        {
            if (valAttrib != null)
            {
                if (tupleAttrib != null && (tupleAttrib.Value != string.Empty))
                {
                    // int.Parse throws on any entry that is not an integer, which stops the
                    // upgrade.
                    int[] aPathInfoTuples = (from v in tupleAttrib.Value.Split(',')
                                             select int.Parse(v)).ToArray<int>();

                    // Indexing into path tuples 
                    for (int i = 0; i < (aPathInfoTuples.Length - 2); i += 3)
                    {
                        // The bound Length - 2 visits only complete groups: with 7 numbers, i
                        // takes 0 and 3, and the seventh number is never read. The three symbols
                        // are tried at the same offset in this order, and once one has been
                        // replaced the text there no longer matches the others.
                        valAttrib.Value = _ReplaceSymbols_10_4_TO_10_5(valAttrib.Value,
                            ref aPathInfoTuples, i, @"@PROGRAMFILES@", @"@PROGRAMFILESX86@");

                        valAttrib.Value = _ReplaceSymbols_10_4_TO_10_5(valAttrib.Value,
                            ref aPathInfoTuples, i, @"@PROGRAMFILESCOMMON@", @"@PROGRAMFILESCOMMONX86@");

                        valAttrib.Value = _ReplaceSymbols_10_4_TO_10_5(valAttrib.Value,
                            ref aPathInfoTuples, i, @"@SYSTEM@", @"@SYSWOW64@");
                    }
                    // reserialize tuples since we mangled it
                    tupleAttrib.Value = string.Join(",", (from t in aPathInfoTuples select t.ToString(CultureInfo.InvariantCulture)).ToArray<string>());
                }
                else // no tuples so just handle other patching issues that are simpler
                    valAttrib.Value = _UpgradeWow64Path(valAttrib.Value);
            }
            
        }

       /// <summary>
       /// Replaces sOldSymbol with sNewSymbol at the offset held in aPathInfoTuples[i + 1], but
       /// only when the text there equals sOldSymbol exactly. The array is adjusted in place so
       /// later groups still point at the right characters.
       /// </summary>
       private static string _ReplaceSymbols_10_4_TO_10_5(string sValue, ref int[] aPathInfoTuples, int i, string sOldSymbol, string sNewSymbol)
       {
            // The length check keeps Substring inside the string. A value too short to hold the
            // symbol at that offset is returned unchanged.
            if (null != sValue && sValue.Length >= aPathInfoTuples[i + 1] + sOldSymbol.Length)
            {
                if (sValue.Substring(aPathInfoTuples[i + 1], sOldSymbol.Length) == sOldSymbol)
                {
                    // symbol has been found... replace it
                    sValue = sValue.Remove(aPathInfoTuples[i + 1], sOldSymbol.Length).Insert(aPathInfoTuples[i + 1], sNewSymbol);
                    // Example: the value @SYSTEM@\a;@SYSTEM@\b with tuples 0,0,8,0,11,8 matches at
                    // offset 0. @SYSWOW64@ is 2 characters longer, so the third number becomes 10
                    // and the next group's offset 11 becomes 13. Then i = 3 finds @SYSTEM@ at 13,
                    // giving @SYSWOW64@\a;@SYSWOW64@\b with tuples 0,0,10,0,13,10.
                    int nSymbolLengthDifference = sNewSymbol.Length - sOldSymbol.Length;
                    aPathInfoTuples[i + 2] += nSymbolLengthDifference;

                    // shift the offsets of all subsequent tuples by the length difference
                    for (int k = i + 3; k < (aPathInfoTuples.Length - 2); k += 3)
                    {
                        // Later groups start at i + 3, and only their second number, the offset,
                        // is shifted; their third numbers are left alone.
                        aPathInfoTuples[k + 1] += nSymbolLengthDifference;
                    }
                }
            }
            return sValue;
        }

#region XML node manipulation helpers

        /// <summary>
        /// Copies the named attribute when xmlSource exists, and otherwise adds the attribute with
        /// defaultValue. If xmlSource exists but lacks the attribute, _CopyAttribute adds nothing,
        /// and the default is not used either.
        /// </summary>
        private static void _CopyOrAddAttribute(XmlDocument xmlDoc, XmlNode xmlSource, string sSource, XmlNode xmlDestination, string sDestination, string defaultValue)
        {
            if (null != xmlSource)
            {
                _CopyAttribute(xmlDoc, xmlSource, sSource, xmlDestination, sDestination);
            }
            else
            {
                _AddAttribute(xmlDoc, xmlDestination, sDestination, defaultValue);
            }
        }

        /// <summary>
        /// Creates and appends a new attribute. An attribute of the same name already on the node
        /// is replaced.
        /// </summary>
        private static void _AddAttribute(XmlDocument xmlDoc, XmlNode xmlDestination, string name, string value)
        {
            XmlAttribute xmlAttribute_New = xmlDoc.CreateAttribute(name);
            xmlAttribute_New.Value = value;
            xmlDestination.Attributes.Append(xmlAttribute_New);
        }

        /// <summary>
        /// Creates a new attribute on the destination with the source attribute's value and leaves
        /// the source attribute in place. A missing source attribute means no change.
        /// </summary>
        private static void _CopyAttribute(XmlDocument xmlDoc, XmlNode xmlSource, string sSource, XmlNode xmlDestination, string sDestination)
        {
            XmlAttribute xmlAttribute_Source = xmlSource.Attributes[sSource];
            if (null != xmlAttribute_Source)
            {
                XmlAttribute xmlAttribute_New = xmlDoc.CreateAttribute(sDestination);
                xmlAttribute_New.Value = xmlAttribute_Source.Value;
                xmlDestination.Attributes.Append(xmlAttribute_New);
            }
        }

        /// <summary>
        /// Removes sOldName and, unless sNewName is null, appends an attribute with the new name
        /// and the old value, so the renamed attribute moves to the end of the list. Passing null
        /// deletes the attribute. A missing attribute changes nothing.
        /// </summary>
        private static void _RenameAttribute(XmlDocument xmlDoc, XmlNode xmlNode, string sOldName, string sNewName)
        {
            XmlAttribute xmlAttribute_Old = xmlNode.Attributes[sOldName];
            if (null != xmlAttribute_Old)
            {
                xmlNode.Attributes.Remove(xmlAttribute_Old);
                if (sNewName != null)
                {
                    XmlAttribute xmlAttribute_New = xmlDoc.CreateAttribute(sNewName);
                    xmlAttribute_New.Value = xmlAttribute_Old.Value;
                    xmlNode.Attributes.Append(xmlAttribute_New);
                }
            }
        }

        /// <summary>
        /// Creates the wrapper the first time a non-null child arrives, inserts it before the
        /// parent's first child, and then moves the child into it. The wrapper is passed by ref, so
        /// the caller's variable keeps it across calls. A null child changes nothing.
        /// </summary>
        private static void _CreateAndAppendIf(XmlDocument xmlDoc, XmlNode xmlParentNode, ref XmlNode xmlObfuscatorNode, XmlNode xmlChildNode)
        {
            if (xmlChildNode != null)
            {
                if (xmlObfuscatorNode == null)
                {
                    xmlObfuscatorNode = xmlDoc.CreateElement("Obfuscator");

                    // prepend instead of append since the obfuscator settings must come first in the schema sequence
                    xmlParentNode.InsertBefore(xmlObfuscatorNode, xmlParentNode.FirstChild);
                }
                
                // allways just add the node
                xmlObfuscatorNode.AppendChild(xmlChildNode);
            }
        }

        /// <summary>
        /// Reads the Value attribute, capitalised as in layouts before the camelCase rename.
        /// Returns false and leaves sValue unchanged when the attribute is missing or empty.
        /// </summary>
        private static bool _GetValue(XmlNode xmlProperty, ref string sValue)
        {
            XmlAttribute xmlValue = xmlProperty.Attributes["Value"];
            if (xmlValue == null || (string.IsNullOrEmpty(xmlValue.Value)))
                return false;

            sValue = xmlValue.Value;
            return true;
        }

        /// <summary>
        /// Works like the string overload, but also returns false, leaving iValue unchanged, when
        /// the text does not parse as an int.
        /// </summary>
        private static bool _GetValue(XmlNode xmlProperty, ref int iValue)
        {
            XmlAttribute xmlValue = xmlProperty.Attributes["Value"];
            if (xmlValue == null || string.IsNullOrEmpty(xmlValue.Value))
                return false;

            int convertedValue;
            if (!int.TryParse(xmlValue.Value, out convertedValue))
                return false;

            iValue = convertedValue;
            return true;
        }

        /// <summary>
        /// Matches one attribute's value exactly, with case-sensitive ordinal comparison. Returns
        /// false when the attribute is absent.
        /// </summary>
        private static bool _AttribCompare(XmlNode xmlNode, string sAttribName, string sValue)
        {
            XmlAttribute xmlAttribute = xmlNode.Attributes[sAttribName];
            return xmlAttribute != null && xmlAttribute.Value == sValue;
        }

        private static void _RemoveEmptyComponentAttributes(XmlNode xmlVM, XmlAttribute xmlAttribute)
        {
            if (xmlAttribute != null)
            {
                if (string.IsNullOrEmpty(xmlAttribute.Value) || (xmlAttribute.Value == "@INHERIT@"))
                {
                    xmlVM.Attributes.Remove(xmlAttribute);
                }
            }
        }


        private static void _AddMetadata(XmlDocument xmlDoc, XmlElement xmlStandardMetadata, XmlAttribute xmlAttribute)
        {
            if (xmlAttribute != null && (xmlAttribute.Value != null) && (xmlAttribute.Value != "@INHERIT@"))
            {
                XmlElement xmlMeta = xmlDoc.CreateElement("StandardMetadataItem");
                xmlMeta.SetAttribute("Property", xmlAttribute.Name);
                xmlMeta.SetAttribute("Value", xmlAttribute.Value);
                xmlStandardMetadata.AppendChild(xmlMeta);
            }
        }

#endregion

        #region Version Load

        /// <summary>
        /// Parses the stream into a new XmlDocument only when xmlDoc is still null, so the stream
        /// is read once and later steps reuse the same document. UpgradeIf rewinds the stream
        /// before the first call.
        /// </summary>
        private static void _LoadIf( Stream stm, ref XmlDocument xmlDoc )
        {
            if( xmlDoc == null )
            {
                xmlDoc = new XmlDocument();
                xmlDoc.Load(stm);
            }
        }       

        #endregion

        #region XPATH helpers

        private static string _CaseInsensitiveXPath(string elementName, params string[] attributeNames)
        {
            var segments = from name in attributeNames
                           select string.Format("{0}[translate(@name,\"{1}\",\"{2}\") = \"{2}\"]", elementName, name.ToLowerInvariant(), name.ToUpperInvariant());


            // Segments are joined with a slash, so several names give nested child steps on the
            // same element name, such as Key[...]/Key[...].
            return string.Join("/", segments.ToArray<string>());
        }

#endregion

#endregion
    }
}
