/*
 * Parses a side-by-side assembly manifest into an in-memory XmlDocument, together with its
 * identity fields, file list and dependency references, and lets callers rewrite that document and
 * write it back out. The constructor fills the public fields once. RemoveDependencies, the two
 * PrivatizeAssemblyReference methods and Privatize edit only _xmldoc, so Name, AssemblyReferences
 * and the other fields keep their parsed values. CanUpgrade reads binding redirects from the same
 * document to find a new version, which a caller can pass to
 * PrivatizeAssemblyReferenceWithUpgrade. Changes reach the caller's stream only through Save, and
 * every XPath query maps the prefix ns to the root element's namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

using Braretro.Common.Utility;

namespace PelvaZa.Core.Images.SxS
{
    public class AssemblyManifest
    {
        public string Name;
        public string Version;
        public string Language;
        public string ProcessorArchitecture;
        /// <summary>
        /// True only when the identity's type attribute, with spaces removed, is exactly
        /// win32-policy; it stays false when the attribute is missing.
        /// </summary>
        public bool IsPolicy;

        /// <summary>
        /// Parsed manifest that the edit methods change in place and that Save serializes.
        /// </summary>
        private XmlDocument _xmldoc;

        /// <summary>
        /// Hash of the four identity fields after lowercasing, so identities that differ only in
        /// case (x86 and X86) get the same key, while different identities can still share a hash.
        /// Each field must be non-null, which the constructor ensures by setting them to at least
        /// String.Empty.
        /// </summary>
        public int UniqueKey
        {
            get
            {
                return Tuple.Create(
                        Name.ToLowerInvariant(),
                        Version.ToLowerInvariant(),
                        Language.ToLowerInvariant(),
                        ProcessorArchitecture.ToLowerInvariant()).GetHashCode();
            }
        }

        public string NameWithArchitectureAndVersion
        {
            get
            {
                return String.Format("{0}_{1}@{2}", ProcessorArchitecture, AssemblyReference.EscapeAssemblyName(Name), Version);
            }
        }

        public List<string> Files { get; private set; }

        public AssemblyManifest(Stream s)
        {
            AssemblyReferences = new List<AssemblyReference>();
            Files = new List<string>();

            _xmldoc = new XmlDocument();

            // Some manifests have whitespace at the beginning.
            StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8);
            // Peeks and drops leading whitespace on the same reader that XmlTextReader then reads,
            // so parsing starts at the first non-space character; an XML declaration that comes
            // after whitespace would otherwise be rejected by the parser.
            while (!sr.EndOfStream && char.IsWhiteSpace((Char)sr.Peek()))
            {
                sr.Read();
            }

            XmlTextReader xtr = new XmlTextReader(sr);
            // A null resolver stops the reader from fetching external resources, such as DTDs,
            // that the manifest refers to.
            xtr.XmlResolver = null;
            _xmldoc.Load(xtr);
            // The identity fields are set to empty strings after loading, so they are never null
            // even when the manifest has no assemblyIdentity or leaves out attributes.
            Name = String.Empty;
            Version = String.Empty;
            Language = String.Empty;
            ProcessorArchitecture = String.Empty;

            // XPath matches elements in a namespace only through a prefix, so the root element's
            // namespace URI is registered as ns and every path below uses ns:.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(_xmldoc.NameTable);
            if (_xmldoc.DocumentElement != null)
                nsmgr.AddNamespace("ns", _xmldoc.DocumentElement.NamespaceURI);

            XmlNode assemblyIdentityNode = _xmldoc.SelectSingleNode("/ns:assembly/ns:assemblyIdentity", nsmgr);
            if (assemblyIdentityNode != null && assemblyIdentityNode.Attributes != null)
            {
                XmlAttribute xma = assemblyIdentityNode.Attributes["type"];
                if (xma != null)
                {
                    IsPolicy = xma.Value.Replace(" ", String.Empty) == "win32-policy";
                }

                // The name attribute is required here: when it is missing, the indexer returns
                // null and reading Value throws NullReferenceException.
                Name = assemblyIdentityNode.Attributes["name"].Value;

                xma = assemblyIdentityNode.Attributes["version"];
                if (xma != null)
                    Version = xma.Value;

                // Normalizing turns * and neutral into empty, so a wildcard and an absent
                // attribute compare the same later on.
                xma = assemblyIdentityNode.Attributes["language"];
                if (xma != null)
                    Language = _NormalizeLanguage(xma.Value);

                xma = assemblyIdentityNode.Attributes["processorArchitecture"];
                if (xma != null)
                    ProcessorArchitecture = _NormalizeArchitecture(xma.Value);
            }

            // Get the files in the assembly.
            XmlNodeList fileNodeList = _xmldoc.SelectNodes("/ns:assembly/ns:file", nsmgr);
            if (fileNodeList != null)
            {
                // Lists only file elements directly under the root assembly element, and each one
                // must carry a name attribute.
                foreach (XmlNode fileNode in fileNodeList)
                {
                    if (fileNode.Attributes != null)
                        Files.Add(fileNode.Attributes["name"].Value);
                }
            }

            // Get the dependencies, that are other assemblies this depends on.
            XmlNodeList dependentAssemblyAssemblyIdentityNodeList =
                _xmldoc.SelectNodes("/ns:assembly/ns:dependency/ns:dependentAssembly/ns:assemblyIdentity", nsmgr);
            if (dependentAssemblyAssemblyIdentityNodeList != null)
            {
                // Each dependency becomes an AssemblyReference with its language and architecture
                // normalized; a missing version, language or architecture stays an empty string,
                // and publicKeyToken is not kept.
                foreach (XmlNode dependentAssemblyIdentityNode in dependentAssemblyAssemblyIdentityNodeList)
                {
                    if (dependentAssemblyIdentityNode.Attributes != null)
                    {
                        string sName = dependentAssemblyIdentityNode.Attributes["name"].Value;
                        string sVersion = String.Empty;
                        string sLanguage = String.Empty;
                        string sProcessorArch = String.Empty;

                        XmlAttribute xma = dependentAssemblyIdentityNode.Attributes["version"];
                        if (xma != null)
                            sVersion = xma.Value;

                        xma = dependentAssemblyIdentityNode.Attributes["language"];
                        if (xma != null)
                            sLanguage = _NormalizeLanguage(xma.Value);

                        xma = dependentAssemblyIdentityNode.Attributes["processorArchitecture"];
                        if (xma != null)
                            sProcessorArch = _NormalizeArchitecture(xma.Value);

                        AssemblyReferences.Add(new AssemblyReference(sName, sVersion, sLanguage, sProcessorArch));
                    }
                }
            }
        }

        /// <summary>
        /// Filled once by the constructor in document order; later edits to the XML do not update
        /// it.
        /// </summary>
        public List<AssemblyReference> AssemblyReferences { get; private set; }

        /// <summary>
        /// Deletes every dependency element directly under the root from the in-memory document,
        /// and does nothing when the root is not an assembly element in the registered namespace.
        /// </summary>
        public void RemoveDependencies()
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(_xmldoc.NameTable);
            if (_xmldoc.DocumentElement != null)
                nsmgr.AddNamespace("ns", _xmldoc.DocumentElement.NamespaceURI);

            // Get the root node.
            XmlNode rootNode = _xmldoc.SelectSingleNode("/ns:assembly", nsmgr);
            if (rootNode != null)
            {
                // Get the dependency nodes.
                XmlNodeList dependencyNodeList = _xmldoc.SelectNodes("/ns:assembly/ns:dependency", nsmgr);
                if (dependencyNodeList != null)
                {
                    // The XPath result is copied into a list first, so removing nodes does not
                    // disturb the enumeration of the node list.
                    foreach (XmlNode dependencyNode in dependencyNodeList.Cast<XmlNode>().ToList())
                    {
                        // Remove it from the root node.
                        rootNode.RemoveChild(dependencyNode);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the upgrade variant with no new version: only publicKeyToken is removed and the
        /// name is rewritten.
        /// </summary>
        public void PrivatizeAssemblyReference(AssemblyReference asmRef)
        {
            PrivatizeAssemblyReferenceWithUpgrade(asmRef, null);
        }

        public void PrivatizeAssemblyReferenceWithUpgrade(AssemblyReference asmRef, string sNewVersion)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(_xmldoc.NameTable);
            if (_xmldoc.DocumentElement != null)
                nsmgr.AddNamespace("ns", _xmldoc.DocumentElement.NamespaceURI);

            StringBuilder selectPath = new StringBuilder();
            selectPath.AppendFormat("@name=\"{0}\"", asmRef.Name);
            if (!String.IsNullOrEmpty(asmRef.Version))
                selectPath.AppendFormat(" and @version=\"{0}\"", asmRef.Version);
            if (!String.IsNullOrEmpty(asmRef.Language))
                selectPath.AppendFormat(" and @language=\"{0}\"", asmRef.Language);
            if (!String.IsNullOrEmpty(asmRef.ProcessorArchitecture))
                selectPath.AppendFormat(" and @processorArchitecture=\"{0}\"", asmRef.ProcessorArchitecture);
            XmlNode assemblyIdentityNode = _xmldoc.SelectSingleNode(
                String.Format("/ns:assembly/ns:dependency/ns:dependentAssembly/ns:assemblyIdentity[{0}]", selectPath), nsmgr);

            if (assemblyIdentityNode != null && assemblyIdentityNode.Attributes != null)
            {
                // Remove the publicKeyToken.
                XmlAttribute xma = assemblyIdentityNode.Attributes["publicKeyToken"];
                if (xma != null)
                {
                    assemblyIdentityNode.Attributes.Remove(xma);
                }

                // The lookup above used the old version, and only now is the version attribute
                // replaced. asmRef is a struct passed by value, so setting its Version affects
                // only the name built below and not the caller's copy.
                if (!String.IsNullOrEmpty(sNewVersion))
                {
                    xma = assemblyIdentityNode.Attributes["version"];
                    if (xma != null)
                        xma.Value = sNewVersion;

                    asmRef.Version = sNewVersion;
                }

                // Rename the assembly for point to the privatized version.
                if (!String.IsNullOrEmpty(asmRef.Version))
                {
                    xma = assemblyIdentityNode.Attributes["name"];
                    if (xma != null)
                        xma.Value = asmRef.NameWithArchitectureAndVersion;
                }
            }
        }

        /// <summary>
        /// Applies the same rewrite to the manifest's own identity using the fields parsed in the
        /// constructor. Unlike the reference variant, it renames even when Version is empty (giving
        /// x86_Foo@), and because the Name field is left unchanged, a second call writes the same
        /// value.
        /// </summary>
        public void Privatize()
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(_xmldoc.NameTable);
            if (_xmldoc.DocumentElement != null)
                nsmgr.AddNamespace("ns", _xmldoc.DocumentElement.NamespaceURI);

            XmlNode assemblyIdentityNode = _xmldoc.SelectSingleNode("/ns:assembly/ns:assemblyIdentity", nsmgr);

            if (assemblyIdentityNode != null && assemblyIdentityNode.Attributes != null)
            {
                // Remove the publicKeyToken.
                XmlAttribute xma = assemblyIdentityNode.Attributes["publicKeyToken"];
                if (xma != null)
                {
                    assemblyIdentityNode.Attributes.Remove(xma);
                }

                // Rename the assembly.
                xma = assemblyIdentityNode.Attributes["name"];
                if (xma != null)
                    xma.Value = NameWithArchitectureAndVersion;
            }
        }

        /// <summary>
        /// Matches a dependentAssembly whose identity name equals asmRef.Name exactly and whose
        /// language and architecture are equal after normalization; an empty field on asmRef
        /// matches anything, and the identity's version is not compared.
        /// </summary>
        public bool CanUpgrade(AssemblyReference asmRef, out string sNewVersion)
        {
            sNewVersion = String.Empty;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(_xmldoc.NameTable);
            if (_xmldoc.DocumentElement != null)
                nsmgr.AddNamespace("ns", _xmldoc.DocumentElement.NamespaceURI);

            XmlNodeList dependentAssemblyNodeList = _xmldoc.SelectNodes("/ns:assembly/ns:dependency/ns:dependentAssembly", nsmgr);
            if (dependentAssemblyNodeList != null)
            {
                foreach (XmlNode dependentAssemblyNode in dependentAssemblyNodeList)
                {
                    XmlNode assemblyIdentityNode = dependentAssemblyNode.SelectSingleNode("ns:assemblyIdentity", nsmgr);
                    if (assemblyIdentityNode != null && assemblyIdentityNode.Attributes != null)
                    {
                        XmlAttribute xma = assemblyIdentityNode.Attributes["name"];
                        XmlAttribute xmaLang = assemblyIdentityNode.Attributes["language"];
                        XmlAttribute xmaArch = assemblyIdentityNode.Attributes["processorArchitecture"];

                        if (xma != null && xma.Value == asmRef.Name &&
                            (String.IsNullOrEmpty(asmRef.Language) || (xmaLang != null && _NormalizeLanguage(xmaLang.Value) == asmRef.Language)) &&
                            (String.IsNullOrEmpty(asmRef.ProcessorArchitecture) || (xmaArch != null && _NormalizeArchitecture(xmaArch.Value) == asmRef.ProcessorArchitecture)))
                        {
                            // asmRef.Version is then tested against each bindingRedirect's
                            // oldVersion. The first redirect whose range contains it supplies
                            // newVersion and ends the search; if none does, the result is false
                            // and sNewVersion stays empty.
                            GenericVersion gvAsmRef = new GenericVersion(asmRef.Version);
                            XmlNodeList bindingRedirectNodeList = dependentAssemblyNode.SelectNodes("ns:bindingRedirect", nsmgr);
                            if (bindingRedirectNodeList != null)
                            {
                                foreach (XmlNode xmnBindingRedirect in bindingRedirectNodeList)
                                {
                                    if (xmnBindingRedirect.Attributes != null)
                                    {
                                        XmlAttribute xmaOldVersion = xmnBindingRedirect.Attributes["oldVersion"];
                                        if (xmaOldVersion != null)
                                        {
                                            string[] rgsVersionRange = xmaOldVersion.Value.Split(new[] { '-' });
                                            GenericVersion gvStart = new GenericVersion(rgsVersionRange[0]);
                                            GenericVersion gvEnd = new GenericVersion(
                                                rgsVersionRange.Length > 1 ? rgsVersionRange[1] : rgsVersionRange[0]);
                                            if (gvAsmRef >= gvStart && gvAsmRef <= gvEnd)
                                            {
                                                XmlAttribute xmaNewVersion = xmnBindingRedirect.Attributes["newVersion"];
                                                sNewVersion = xmaNewVersion.Value;
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Serializes the document as UTF-8 into a memory buffer and copies it to s without the
        /// first preamble-length bytes, where the writer puts the byte order mark, so the output
        /// begins with the XML text. The BinaryWriter is flushed but not disposed, so s stays open
        /// for the caller.
        /// </summary>
        public void Save(Stream s)
        {
            int encodingPreambleLength = System.Text.Encoding.UTF8.GetPreamble().Length;

            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms, System.Text.Encoding.UTF8))
                {
                    _xmldoc.Save(sw);

                    BinaryWriter bw = new BinaryWriter(s);
                    byte[] rg = ms.ToArray();
                    bw.Write(rg, encodingPreambleLength, rg.Length - encodingPreambleLength);
                    bw.Flush();
                }
            }
        }

        /// <summary>
        /// Maps * and neutral to empty; any other value, including a case variant such as Neutral,
        /// passes through unchanged.
        /// </summary>
        private static string _NormalizeLanguage(string sLang)
        {
            if (sLang == "*" || sLang == "neutral")
                sLang = String.Empty;
            return sLang;
        }

        /// <summary>
        /// Only * maps to empty.
        /// </summary>
        private static string _NormalizeArchitecture(string sArch)
        {
            if (sArch == "*")
                sArch = String.Empty;
            return sArch;
        }
    }
}
