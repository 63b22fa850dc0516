/*
 * Implements the "commit" console command, which saves an existing container as a named image.
 * While arguments are parsed, the option handlers fill the lists and fields of this class.
 * OverrideAfterHandlingArgumentsBeforeRun then splits the positional arguments at "--args" and
 * resolves the container id and image name from named or positional arguments. RunWithOutput loads
 * the matching container and merges hosts, routes, a route file, environment variables and AD
 * permissions into its metadata in memory. It then configures a builder from the factory and
 * commits to the parsed image, returning the first failure it meets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Commands.Mappings;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Build;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.Security;
using PelvaZa.Config;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
    public class CommitCommand : OutputCommand
    {
        /// <summary>
        /// This is the value of --working-dir that means "use the current directory" instead of a
        /// literal path, and it is compared case-insensitively.
        /// </summary>
        public const string WorkingDirCurrentDirValue = "current-dir"; 

        /// <summary>
        /// Base images are merged by default; --no-base clears this flag, while
        /// --include-base-file-assocs and --overwrite add flags to it.
        /// </summary>
        private CommitOptions _commitOptions = CommitOptions.MergeBaseImages;
        private string _containerId;
        private string _imageName;
        private string _startupFile, _trigger;
        /// <summary>
        /// This holds the arguments that follow "--args", which are later joined into the startup
        /// command line; it is assigned in OverrideAfterHandlingArgumentsBeforeRun, so it is an
        /// empty list when "--args" is absent.
        /// </summary>
        private List<string> _startupFileArguments;
        private readonly List<string> _environmentVariables = new List<string>();
        private readonly List<string> _addedRoutes = new List<string>();
        private readonly List<string> _blockedRoutes = new List<string>();
        private readonly List<string> _hosts = new List<string>();
        private string _envFilePath;
        private string _routeFilePath;
        private List<string> _allowedDomains = new List<string>();
        private List<string> _deniedDomains = new List<string>();
        private List<string> _allowedGroups = new List<string>();
        private List<string> _deniedGroups = new List<string>();
        private string _workingDir;

        public CommitCommand() : base(true)
        {
            IsCommand("commit", Resources.Commit_Command_ShortDescription);
            HasOption("ad-domain-allow=", Resources.Run_Command_ADDomainAllow, v => _allowedDomains.Add(v));
            HasOption("ad-domain-deny=", Resources.Run_Command_ADDomainDeny, v => _deniedDomains.Add(v));
            HasOption("ad-group-allow=", Resources.Run_Command_ADGroupAllow, v => _allowedGroups.Add(v));
            HasOption("ad-group-deny=", Resources.Run_Command_ADGroupDeny, v => _deniedGroups.Add(v));
            HasOption("e|env=", Resources.Command_EnvHelp, v => _environmentVariables.Add(v));
            HasOption("env-file=", Resources.Command_EnvFile, v => _envFilePath = v);
            HasOption("route-file=", Resources.Command_RouteFile, v => _routeFilePath = v);
            HasOption("hosts=", Resources.Command_Hosts, v => _hosts.Add(v));
            HasOption("no-base", Resources.Commit_Command_NoBase, v => _commitOptions &= ~CommitOptions.MergeBaseImages);
            HasOption("include-base-file-assocs", Resources.Commit_Command_IncludeBaseFileAssocs, v => _commitOptions |= CommitOptions.MergeBaseFileAssocs);
            HasOption("overwrite", Resources.Command_Overwrite_Help, v => _commitOptions |= CommitOptions.AllowOverwriteSameName);
            HasOption("route-add=", Resources.Command_RouteAdd, v => _addedRoutes.Add(v));
            HasOption("route-block=", Resources.Command_RouteBlock, v => _blockedRoutes.Add(v));
            // The startup path is rewritten by PathReplacer as soon as the option is parsed,
            // before any container is loaded.
            HasOption("startup-file=", Resources.Run_Command_StartupFileCommitHelp, v => _startupFile = PathReplacer.ReplacePath(v));
            HasOption("w|working-dir=", Resources.Commit_Command_WorkingDir, v => _workingDir = v);
            HasOption("trigger=", Resources.Commit_Command_TriggerHelp, v => _trigger = v);

            // Both branches accept any number of positionals and differ only in help text; the
            // count is validated in OverrideAfterHandlingArgumentsBeforeRun.
            if (IsSpshRun())
                AllowsAnyAdditionalArguments(Resources.Commit_Command_AdditionalArguments_Optional);
            else
                AllowsAnyAdditionalArguments(Resources.Commit_Command_AdditionalArguments);
        }

        /// <summary>
        /// Each of containerId and imageName that was not given as a named argument requires one
        /// positional argument. For example, with neither named and positionals "c1 img", minArgs
        /// is 2 and case 2 assigns both. With only containerId named and positional "img", minArgs
        /// is 1 and case 1 sets the image name.
        /// </summary>
        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            var minArgs = 0;

            var splitArgs = _SplitArgs(remainingArguments);
            remainingArguments = splitArgs.Item1.ToArray();
            _startupFileArguments = splitArgs.Item2;

            _containerId = GetNamedArg("containerId");
            _imageName = GetNamedArg("imageName");

            if (string.IsNullOrEmpty(_containerId)) minArgs++;
            if (string.IsNullOrEmpty(_imageName)) minArgs++;

            // This rejects the call early when fewer positionals remain than the missing named
            // arguments need.
            if (minArgs > remainingArguments.Length)
                return new ManyConsole.ConsoleHelpError(Resources.Generic_InvalidArgumentsExpected, Resources.Commit_Command_AdditionalArguments);

            // Positionals take precedence over named values. Any count other than 1 or 2 leaves
            // the fields untouched, so the check below rejects it unless both were named.
            switch (remainingArguments.Length)
            {
                case 1:
                    _imageName = remainingArguments[0];
                    break;
                case 2:
                    _containerId = remainingArguments[0];
                    _imageName = remainingArguments[1];
                    break;
            }

            if (string.IsNullOrEmpty(_containerId) || string.IsNullOrEmpty(_imageName))
                return new ManyConsole.ConsoleHelpError(Resources.Generic_InvalidArgumentsExpected, Resources.Commit_Command_AdditionalArguments);

            return null;
        }


        /// <summary>
        /// Every "--args" token, matched case-insensitively, is dropped and switches collection to
        /// the second list. For example, ["c1","img","--ARGS","-x","y"] yields (["c1","img"],
        /// ["-x","y"]).
        /// </summary>
        private Tuple<List<string>, List<string>> _SplitArgs(string[] remainingArguments)
        {
            var firstArgs = new List<string>();
            var secondArgs = new List<string>();

            var collectArgs = true;

            for (var i = 0; i < remainingArguments.Length; i++)
            {
                if (StringComparer.InvariantCultureIgnoreCase.Compare(remainingArguments[i], "--args") == 0)
                    collectArgs = false;
                else if (collectArgs)
                    firstArgs.Add(remainingArguments[i]);
                else
                    secondArgs.Add(remainingArguments[i]);
            }

            return new Tuple<List<string>, List<string>>(firstArgs, secondArgs);
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // The image name is parsed before the container lookup, so a malformed name fails
            // without touching container storage.
            var output = Image.Parse(_imageName);
            if (output.IsFailure)
                return output.ToResult();

            var containerStorage = new ContainerStorage();
            var getMatchingContainerResult = containerStorage.GetMatchingContainer(_containerId);
            if (getMatchingContainerResult.IsFailure)
                return getMatchingContainerResult.ToResult();

            var container = getMatchingContainerResult.Value;

            if (_hosts.Count > 0)
            {
                // Hosts are normalized first and then appended after the container's existing
                // entries; Concat keeps duplicates.
                var hostsResult = Hosts.NormalizeHosts(_hosts);
                if (hostsResult.IsFailure)
                    return hostsResult.ToResult();

                container.Hosts = container.Hosts.Concat(hostsResult.Value).ToArray();
            }

            if (_addedRoutes.Count > 0 || _blockedRoutes.Count > 0)
            {
                // Routes given on the command line are appended to the existing port and object
                // maps, and duplicates are kept.
                var mappingsResult = Mappings.Mappings.ParseRoutingLists(_addedRoutes, _blockedRoutes);
                if (mappingsResult.IsFailure)
                    return mappingsResult.ToResult();

                var mappings = mappingsResult.Value;

                var portMaps = new List<string>();
                portMaps.AddRange(container.PortMaps);
                portMaps.AddRange(mappings.PortMappingsList);
                container.PortMaps = portMaps.ToArray();

                var objectMaps = new List<string>();
                objectMaps.AddRange(container.ObjectMaps);
                objectMaps.AddRange(mappings.ObjectMappingsList);
                container.ObjectMaps = objectMaps.ToArray();
            }

            if (!string.IsNullOrEmpty(_routeFilePath))
            {
                var mappingsResult = Mappings.Mappings.ParseRoutingFile(_routeFilePath);
                if (mappingsResult.IsFailure)
                    return mappingsResult.ToResult();

                var mappings = mappingsResult.Value;

                // Route-file mappings go through Union, so an entry already present is not added
                // twice; this runs after the command-line routes.
                container.PortMaps = container.PortMaps.Union(mappings.PortMappingsList).ToArray();
                container.ObjectMaps = container.ObjectMaps.Union(mappings.ObjectMappingsList).ToArray();
            }

            if (_environmentVariables.Count > 0 || !string.IsNullOrEmpty(_envFilePath))
            {
                // The existing variables come first and the command-line ones after them, and the
                // env file path is handed to CombineEnvVariables along with them.
                var environmentVariableResult = Util.CombineEnvVariables(
                    container.EnvVariables.Concat(_environmentVariables), _envFilePath);
                if (environmentVariableResult.IsFailure)
                    return environmentVariableResult.ToResult();
                container.EnvVariables = environmentVariableResult.Value;
            }

            // These merges run on every commit, even when no --ad-* option was given.
            container.ADConfig.DomainPermissions = ActiveDirectoryConfig.MergeGroupPermissions(container.ADConfig.DomainPermissions, _allowedDomains, _deniedDomains);
            container.ADConfig.GroupPermissions = ActiveDirectoryConfig.MergeGroupPermissions(container.ADConfig.GroupPermissions, _allowedGroups, _deniedGroups);

            // Unnamed images get the current user's name as their default namespace.
            var builder = factory.GetBuilder(container)
                .WithSettings(_commitOptions)
                .WithDefaultNamespace(factory.GetUsername());

            // An explicit --startup-file is passed with a null trigger and true. Otherwise the
            // container's own startup file is reused with its stored trigger and false. With
            // neither, the "--args" arguments are not used.
            if (!string.IsNullOrEmpty(_startupFile))
                builder = builder.WithStartupFile(_startupFile, Common.Shared.Util.ArgvToCommandLine(_startupFileArguments), null, true);
            else if (!string.IsNullOrEmpty(container.StartupFile))
                builder = builder.WithStartupFile(container.StartupFile, Common.Shared.Util.ArgvToCommandLine(_startupFileArguments), container.StartupTrigger, false);

            // The value "current-dir" selects the current-directory option; any other value is
            // passed on as a specific directory.
            if (!string.IsNullOrEmpty(_workingDir))
            {
                if (_workingDir.Equals(WorkingDirCurrentDirValue, StringComparison.OrdinalIgnoreCase))
                    builder = builder.WithWorkingDirectory(WorkingDirectory.Option.CurrentDirectory);
                else
                    builder = builder.WithWorkingDirectory(WorkingDirectory.Option.SpecificDirectory, _workingDir);
            }
            
            if (!string.IsNullOrEmpty(_trigger))
                builder = builder.WithTrigger(_trigger);

            // The completion line is printed only on success, but the result is returned either
            // way.
            var result = builder.CommitTo(output);

            if (result.IsSuccess)
                lineOutput.OutputLine(Resources.Utils_CommitComplete);

            return result;
        }
    }
}
