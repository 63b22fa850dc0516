/*
 * Represents one type:value requirement and checks it against the running machine. Requirements
 * come from script text via Parse, which turns architecture:current into the host's architecture,
 * or from an image configuration via Create. GetFirstFailedRequirementOrNull walks images or a
 * configuration and stops at the first check that fails. Execute compares architecture with
 * Util.IsOS64Bit, privilege with the admin check, and minosver with Environment.OSVersion. Unknown
 * types and unknown architecture values only log a warning and pass.
 */
using System;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Properties;
using Braretro.Common.Utility;
using ExternalLogger = Braretro.Common.Logging.LogManager;
using PelvaZa.Config;

namespace Braretro.Cmd.BraretroScript
{
    public class Requirement
    {
        public string Type { get; private set; }
        public string Value { get; private set; }

        private Requirement(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public override string ToString()
        {
            return Type + ":" + Value;
        }

        public Return Execute()
        {
            // Lower-casing both parts makes "Architecture:X64" and "architecture:x64" behave the
            // same.
            var lowerCaseValue = Value.ToLowerInvariant();
            var lowerCaseType = Type.ToLowerInvariant();
            switch (lowerCaseType)
            {
                case "architecture":
                    // x64 passes only on a 64-bit OS and x86 only on a 32-bit one: on a 64-bit
                    // host x86 gives false != true, which fails.
                    if (lowerCaseValue != "x64" && lowerCaseValue != "x86")
                        ExternalLogger.Current.Trace(ExternalLogger.TraceLevel.Warn, "Unknown architecture value: {0}", Value);
                    else if ((lowerCaseValue == "x64") != Util.IsOS64Bit)
                        return Return.Failed(Resources.BraretroScript_ArchitectureRequirement, Value);
                    break;
                case "privilege":
                    // This fails only for the value admin when the process is not elevated; other
                    // privilege values pass.
                    if (ShouldRunAsAdmin(this))
                        return Return.Failed(Resources.BraretroScript_AdminRequirement);
                    break;
                case "minosver":
                    // Text that is not a version, such as "10", is reported as a failure.
                    Version minOsVersion;
                    if (!Version.TryParse(lowerCaseValue, out minOsVersion))
                        return Return.Failed(Resources.BraretroScript_InvalidRequirement1, ToString());
                    // With a required 6.2 and an OS version of 6.1.7601, 6.1.7601 < 6.2, so the
                    // requirement fails and reports 6.2.
                    if (Environment.OSVersion.Version < minOsVersion)
                        return Return.Failed(Resources.BraretroScript_MinOsVersion, minOsVersion);
                    break;
                default:
                    ExternalLogger.Current.Trace(ExternalLogger.TraceLevel.Warn, "Unknown requirement type: {0}", Type);
                    break;
            }
            return Return.Success();
        }

        public static Requirement Create(Requirements.Requirement req)
        {
            return new Requirement(req.Type, req.Value);
        }

        /// <summary>
        /// True only when all three hold: the type is privilege, the value is admin (both
        /// case-insensitive), and the current process is not elevated.
        /// </summary>
        public static bool ShouldRunAsAdmin(Requirement requirement)
        {
            return requirement.Type.Equals("privilege", StringComparison.OrdinalIgnoreCase) &&
                   requirement.Value.ToLowerInvariant() == "admin" && !Common.Shared.Util.IsAdmin();
        }

        /// <summary>
        /// Images are checked in ImagesFlattened order, each with the configuration loaded from its
        /// path. The result is the failing image's source, the requirement and its failure, or null
        /// when everything passes.
        /// </summary>
        public static Tuple<Image, Requirement, Return> GetFirstFailedRequirementOrNull(RunnableImageSet images)
        {
            foreach (var img in images.ImagesFlattened)
            {
                var requirementTest = GetFirstFailedRequirementOrNull(ConfigurationLoader.Get(img.Path));
                if (requirementTest != null)
                    return new Tuple<Image, Requirement, Return>(img.Source, requirementTest.Item1, requirementTest.Item2);
            }
            return null;
        }

        public static Tuple<Requirement, Return> GetFirstFailedRequirementOrNull(Configuration config)
        {
            // Requirements run in list order; once one fails, later ones are not executed.
            foreach (var r in config.Requirements.RequirementList)
            {
                var req = Create(r);
                var result = req.Execute();
                if (result.IsFailure)
                    return new Tuple<Requirement, Return>(req, result);
            }
            return null;
        }

        public static Return<Requirement> Parse(string value)
        {
            // Exactly one colon is required: "minosver:6.1" is accepted, while "a:b:c" or a value
            // with no colon is reported as invalid.
            var splittedValue = value.Split(':');
            if (splittedValue.Length != 2)
                return Return.Failed(Resources.BraretroScript_InvalidRequirement1, value);

            return _Transform(new Requirement(splittedValue[0], splittedValue[1]));
        }

        private static Requirement _Transform(Requirement req)
        {
            // On a 64-bit OS, "architecture:current" becomes architecture:x64. This happens only
            // through Parse, not Create.
            if (req.Type.Equals("architecture", StringComparison.OrdinalIgnoreCase) && req.Value.Equals("current", StringComparison.OrdinalIgnoreCase))
            {
                string arch;
                if (Util.IsOS64Bit)
                    arch = "x64";
                else
                    arch = "x86";
                return new Requirement(req.Type, arch);
            }
            return req;
        }
    }
}
