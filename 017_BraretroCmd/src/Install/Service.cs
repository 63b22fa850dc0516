/*
 * Registers, starts and removes Windows services for an installation by running sc.exe and
 * checking its exit codes. Each service's run arguments go into a service-{name}.txt file under
 * the all-users installation storage folder for the install. The service's binPath runs the
 * service host with the install and service names. A master service, created once with "--master",
 * is a dependency of every other service. ExtractServices collects service definitions from image
 * configurations, and CheckRuntimeRequirements rejects a new install whose services already exist.
 * RegisterServices creates the services and returns an undo action. Both do nothing when the
 * service host is missing or the install is per-user.
 */
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Config;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;
using Braretro.Cmd.Subscriptions;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Braretro.Cmd.Install
{
    /// <summary>
    /// A Windows service is registered through sc.exe. Each one runs the Braretro service host, which
    /// reads a stored command file.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// Restarts 10 seconds after a failure, and the failure count resets after an hour. Being
        /// AutoLoad, it is started right after creation.
        /// </summary>
        public static readonly Service BraretroManagerService = new Service()
        {
            ServiceName = "turboscm",
            DisplayName = "Braretro Service Control Manager",
            Description = "Manages services defined in the Braretro environment",
            Dependencies = new ServiceDependency[0],
            FailureActions = new ServiceFailureAction[]
            {
                new ServiceFailureAction()
                {
                    ActionType = SC_ACTION_TYPE.RestartService,
                    Delay = TimeSpan.FromSeconds(10),
                }
            },
            StartType = VirtualServiceStartType.AutoLoad,
            ResetPeriod = TimeSpan.FromHours(1),
        };

        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string CommandLine { get; set; }
        public IEnumerable<ServiceDependency> Dependencies { get; set; }
        public VirtualServiceStartType StartType { get; set; }
        public TimeSpan ResetPeriod { get; set; }
        public string FailureCommand { get; set; }
        public string RebootComputerMessage { get; set; }
        public IEnumerable<ServiceFailureAction> FailureActions { get; set; }

        /// <summary>
        /// Used only by the static master definition. The empty sequences keep the Select and Where
        /// calls in _CreateService and _GetFailureCommandOrNull off null.
        /// </summary>
        private Service()
        {
            Dependencies = Enumerable.Empty<ServiceDependency>();
            FailureActions = Enumerable.Empty<ServiceFailureAction>();
        }

        /// <summary>
        /// ToArray copies the dependencies and failure actions from the configuration object at
        /// construction.
        /// </summary>
        public Service(PelvaZa.Config.Service service)
        {
            ServiceName = service.Name;
            DisplayName = service.FriendlyName;
            Description = service.Description;
            CommandLine = service.CommandLine;
            Dependencies = service.Dependencies.ToArray();
            StartType = service.Start;
            ResetPeriod = service.FailureActions.ResetPeriod;
            FailureCommand = service.FailureActions.FailureCommand;
            RebootComputerMessage = service.FailureActions.RebootComputerMessage;
            FailureActions = service.FailureActions.ToArray();
        }

        /// <summary>
        /// Skipped installs and updates (newInstall false) succeed without querying sc.exe.
        /// </summary>
        public static Return CheckRuntimeRequirements(LineOutput lineOutput, IEnumerable<Service> services, bool allUsers, bool newInstall)
        {
            if (_ShouldSkipServiceInstall(allUsers, lineOutput))
            {
                return Return.Success();
            }

            if (newInstall)
            {
                // When installing, we need to make sure none of existing services are there either.
                foreach (Service service in services)
                {
                    // Fails on the first service whose name sc.exe can already query.
                    if (_Exists(service))
                    {
                        return Return.Failed(Cmd.Properties.Resources.ServiceRegistration_AlreadyExists1, service.ServiceName);
                    }
                }
            }

            return Return.Success();
        }

        /// <summary>
        /// Messages are written only when a LineOutput is supplied; RegisterServices passes null
        /// and skips silently.
        /// </summary>
        private static bool _ShouldSkipServiceInstall(bool allUsers, LineOutput lineOutput = null)
        {
            string braretroServicePath = Util.GetBraretroServicePath();
            if (LongFile.FileExists(braretroServicePath) == false)
            {
                if (lineOutput != null)
                {
                    lineOutput.OutputLine(Properties.Resources.ServiceRegistration_BraretroServiceNotInstalled);
                }
                return true;
            }

            if (allUsers == false)
            {
                if (lineOutput != null)
                {
                    lineOutput.OutputLine(Properties.Resources.ServiceRegistration_ServicesRequireAllUsers);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Take nessessary steps to register,start and maintain services for the given installation
        /// </summary>
        /// <param name="installName">The key to an installation to support multiple installs</param>
        /// <param name="services">List of services that need to be registered</param>
        public static UndoAction RegisterServices(IEnumerable<Service> services, string installName, RunTarget runTarget, DeviceKeyId deviceKey, IEnumerable<string> containerRunFlags, bool allUsers)
        {
            if (_ShouldSkipServiceInstall(allUsers, null))
            {
                // A no-op undo, so callers can run the result without checking whether anything
                // was registered.
                return new UndoAction(() => { });
            }

            List<UndoAction> undoActions = new List<UndoAction>();
            List<string> registeredNames = new List<string>();
            // A name is added only after its registration returns, so the catch removes only fully
            // registered services, newest first. The failing service has already cleaned up in
            // _RegisterService.
            try
            {
                foreach (Service service in services)
                {
                    undoActions.Add(_RegisterService(service, installName, runTarget, deviceKey, containerRunFlags));
                    registeredNames.Add(service.ServiceName);
                }
            }
            catch
            {
                registeredNames.Reverse();
                foreach (string registeredName in registeredNames)
                {
                    UnregisterService(installName, registeredName);
                }
                throw;
            }

            // Holds one unregister action per registered service.
            return new ComposedUndoAction(undoActions);
        }

        private static UndoAction _RegisterService(Service service, string installName, RunTarget runTarget, DeviceKeyId deviceKey, IEnumerable<string> containerRunFlags)
        {
            bool actuallyInstalledNewService = false;
            try
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Registering service {0}", service.ServiceName);

                // The master is created only when sc.exe cannot query it, so later registrations
                // reuse it.
                if (_Exists(BraretroManagerService) == false) // Only need to create master service once.
                {
                    if (_CreateService(installName: null, service:BraretroManagerService, masterService: true) == false)
                    {
                        throw new Exception(string.Format(Properties.Resources.ServiceRegistration_CreateServiceFailed1, service.ServiceName));
                    }
                }

                // Write out command
                List<string> args = new List<string>(containerRunFlags);
                args.Add($"--startup-service={service.ServiceName}");
                _CreateCommandTextFile(installName, service.ServiceName, runTarget, deviceKey, args);
               
                // An existing service with this name is kept as is, and
                // actuallyInstalledNewService stays false.
                if (_Exists(service) == false)
                {
                    if (_CreateService(installName, service, false) == false)
                    {
                        throw new Exception(string.Format(Properties.Resources.ServiceRegistration_CreateServiceFailed1, service.ServiceName));
                    }
                    actuallyInstalledNewService = true;
                }
                // The undo removes the service by name whether or not this call created it.
                return new UndoAction(() => {UnregisterService(installName, service.ServiceName);});
            }
            catch
            {
                // The service is removed only if this call created it. The command file is deleted
                // in either case.
                _UnregisterService(installName, service.ServiceName, actuallyInstalledNewService);
                throw;
            }
        }

        /// <summary>
        /// Stops and deletes the service and removes its stored command file
        /// </summary>
        public static bool UnregisterService(string installName, string serviceName)
        {
            return _UnregisterService(installName, serviceName, true);
        }

        /// <summary>
        /// With removeService false, no sc.exe calls are made, but the command file and an empty
        /// install folder are still removed.
        /// </summary>
        private static bool _UnregisterService(string installName, string serviceName, bool removeService)
        {
            bool unregisterSucceeded = true;
            if (removeService)
            {
                // First remove the service
                int exitCode = _MakeServiceControlManagerCall(string.Format("query \"{0}\"", _EscapeArgument(serviceName)));
                // Any nonzero query exit is taken as "not installed". The stop and delete are
                // skipped, and the result stays true.
                if (exitCode != 0) // does not exist
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Service '{0}' not found", serviceName);
                }
                else
                {
                    exitCode = _MakeServiceControlManagerCall(string.Format("stop \"{0}\"", _EscapeArgument(serviceName)));
                    // Exit code 1062 counts as success here, alongside 0.
                    if (((exitCode != 1062) && (exitCode != 0)))
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Medium, "Unable to stop service '{0}': {1}", serviceName, exitCode);
                        unregisterSucceeded = false;
                    }

                    // Deletion is tried even when stopping failed. Either failure makes the result
                    // false.
                    exitCode = _MakeServiceControlManagerCall(string.Format("delete \"{0}\"", _EscapeArgument(serviceName)));
                    if (exitCode != 0)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Medium, "Unable to delete service '{0}': {1}", serviceName, exitCode);
                        unregisterSucceeded = false;
                    }
                }
            }

            // Then remove the command file.
            string commandPath = _GetCommandFilePath(installName, serviceName);
            LongFile.DeleteFile(commandPath, true);

            // Then delete the installName dir if empty
            string commandDirectory = LongFile.GetDirectoryName(commandPath);
            // The folder is removed only when no files remain directly inside it, so other
            // services' command files for the same install keep it.
            if (LongFile.GetFiles(commandDirectory, "*", SearchOption.TopDirectoryOnly, attributesToSkip: null).Count() == 0)
            {
                LongFile.DeleteDirectory(commandDirectory, recursive: true, ignoreReadOnly: true);
            }

            return unregisterSucceeded;
        }

        public static string[] GetServiceCommand(string installName, string serviceName)
        {
            // Returns the stored arguments as an argv array. File.ReadAllText throws when the file
            // does not exist.
            return Braretro.Common.Utility.Util.CommandLineToArgs(File.ReadAllText(_GetCommandFilePath(installName, serviceName)));
        }

        /// <summary>
        /// Runs sc.exe from the system folder and blocks until it exits. Only the exit code is
        /// returned; output is not captured.
        /// </summary>
        private static int _MakeServiceControlManagerCall(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "sc.exe");
            psi.Arguments = args;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            Process p = new Process();
            p.StartInfo = psi;
            p.Start();
            p.WaitForExit();

            return p.ExitCode;
        }

        /// <summary>
        /// The stored line has this form: run --TURBOLAUNCHER=service --name=S --detach
        /// --format=json, then --device-key-id when a key is given, then the run flags (including
        /// --startup-service=S from _RegisterService), then the run target's own arguments.
        /// </summary>
        private static void _CreateCommandTextFile(string installName, string serviceName, RunTarget runTarget, DeviceKeyId deviceKeyId, IEnumerable<string> runFlags)
        {
            List<string> args = new List<string>() { "run" };
            args.Add("--TURBOLAUNCHER=service");
            args.Add($"--name={serviceName}");
            args.Add("--detach");
            args.Add($"--format=json");
            if (deviceKeyId != null)
            {
                args.Add($"--device-key-id={deviceKeyId.ToString()}");
            }
            args.AddRange(runFlags);
            runTarget.AddRunTargetArgs(args);

            var argString = Braretro.Common.Shared.Util.ArgvToCommandLine(args);

            string filePath = _GetCommandFilePath(installName, serviceName);
            LongFile.CreateDirectory(LongFile.GetDirectoryName(filePath), true);
            File.WriteAllText(filePath, argString);
        }

        private static string _GetCommandFilePath(string installName, string serviceName)
        {
            // Always the all-users storage folder. That matches registration being skipped for
            // per-user installs.
            return Path.Combine(Paths.Current.InstallationStorageDir(true), installName, $"service-{serviceName}.txt");
        }

        private static bool _Exists(Service service)
        {
            // Any nonzero exit from "sc query" is read as "does not exist".
            return _MakeServiceControlManagerCall(string.Format("query \"{0}\"", _EscapeArgument(service.ServiceName))) == 0; // nonzero is acceptably not likely to be a failure
        }

        /// <summary>
        /// Makes a value usable inside double quotes on a Windows command line. Backslashes before
        /// a quote are doubled and the quote becomes \". Trailing backslashes are doubled so they
        /// do not escape the closing quote. For example, a\"b becomes a\\\"b, and C:\dir\ becomes
        /// C:\dir\\.
        /// </summary>
        private static string _EscapeArgument(string value)
        {
            if (value == null)
            {
                return value;
            }
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        private static bool _CreateService(string installName, Service service, bool masterService)
        {
            string args = "";
            if (masterService)
            {
                args = "--master";
            }
            else
            {
                // Tells the host which install's command file to read and which service it is
                // running.
                args =
                    $"--service \"{_EscapeArgument(installName)}\" \"{_EscapeArgument(service.ServiceName)}\"";
            }

            IEnumerable<string> dependencies = service.Dependencies.Select(d => d.Name);
            // The master's name comes first, then the configured names, joined with '/'. A service
            // with dependency "Tcpip" gets depend= "turboscm/Tcpip".
            if (!masterService) // All services depend on the master control manager.
            {
                dependencies = new string[] { Service.BraretroManagerService.ServiceName }.Concat(dependencies);
            }
            string depend = string.Empty;
            if (dependencies.Any())
            {
                depend = "depend= \"" + _EscapeArgument(string.Join("/", dependencies)) + "\"";
            }

            // The whole binPath is escaped again for its outer quotes, so the inner quotes become
            // \". For example, --service "inst" "web" is passed as --service \"inst\" \"web\".
            string binPath = Util.GetBraretroServicePath() + " " + args;
            // sc.exe expects each option as "name= value", with a space after the equals sign.
            // Every service is created with start= auto.
            int exitCode = _MakeServiceControlManagerCall(string.Format("create \"{0}\" binPath= \"{1}\" displayName= \"{2}\" {3} start= auto", _EscapeArgument(service.ServiceName), _EscapeArgument(binPath), _EscapeArgument(service.DisplayName), depend));
            // Only a failed create returns false. Failures to set the description, recovery
            // options or start are just logged.
            if (exitCode != 0)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Low, "Failed to create service '{0}'. Error code: {1}", service.ServiceName, exitCode);
                return false;
            }

            if (string.IsNullOrEmpty(service.Description) == false)
            {
                exitCode = _MakeServiceControlManagerCall($"description \"{_EscapeArgument(service.ServiceName)}\" \"{_EscapeArgument(service.Description)}\"");
                if (exitCode != 0)
                {
                    // Not a problem
                    LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Failed to set the description on service '{0}'. Error code: {1}", service.ServiceName, exitCode);
                }
            }

            string failureCommand = _GetFailureCommandOrNull(service);
            if (failureCommand != null)
            {
                exitCode = _MakeServiceControlManagerCall(failureCommand);
                if (exitCode != 0)
                {
                    // Not a problem
                    LogManager.Current.Trace(LogManager.TraceLevel.Low, "Failed to set default recovery options on service '{0}'. Error code: {1}", service.ServiceName, exitCode);
                }

            }

            // Creation already set start= auto. This start is the immediate start, done only for
            // AutoLoad services.
            if (Equals(service.StartType, VirtualServiceStartType.AutoLoad))
            {
                exitCode = _MakeServiceControlManagerCall(string.Format("start \"{0}\"", _EscapeArgument(service.ServiceName)));
                if (exitCode != 0)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Unable to start service '{0}'. Error code: {1}", service.ServiceName, exitCode);
                }
            }

            return true;
        }

        /// <summary>
        /// Images are taken in the given order. Each image's services are added in layer order to
        /// one flat list.
        /// </summary>
        public static IEnumerable<Service> ExtractServices(ImageHeaderStorage headerStorage, LineOutput lineOutput, IEnumerable<ResolvedImage> resolved)
        {
            List<Service> services = new List<Service>();

            using (lineOutput.OutputMarquee())
            {
                foreach (ResolvedImage resolvedImage in resolved)
                {
                    Configuration conf = null;

                    // A configuration file stored locally takes precedence over the cached header.
                    // When it exists, any cached header for the image is deleted.
                    string svmPath = Braretro.Cmd.Repository.SvmStorage.GetPath(resolvedImage.Hash);
                    if (LongFile.FileExists(svmPath))
                    {
                        // GetNoThrow can yield null, which is caught by the null check below.
                        conf = ConfigurationLoader.GetNoThrow(svmPath);
                        headerStorage.Delete(resolvedImage); // clean-up from older version that cached
                    }
                    else
                    {
                        Return<Configuration> read = headerStorage.Get(resolvedImage);
                        if (read.IsFailure)
                        {
                            // Because we expect the header file to exist, a caller can/will choose to fail if the item isn't cached
                            // So this is just informational
                            LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                                "Failed to extract services for image {0}: {1}." +
                                "Expected for older revisions/repositories. They never had config files uploaded",
                                resolvedImage.Source, read.Error);
                            // We'll look for other images
                            continue;
                        }
                        else
                        {
                            conf = read.Value;
                        }
                    }

                    if (conf == null)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Unable to load config for {0}", svmPath);
                        continue;
                    }

                    // Host statistics are filled in first, so each layer's condition is tested
                    // against this machine.
                    conf.EnvironmentStats.PopulateFromHost();
                    foreach (Layer layer in conf.Layers.Where(layer => layer.TestCondition(conf.EnvironmentStats)))
                    {
                        IEnumerable<Service> serv = layer.Services.Select(s => new Service(s));
                        services.AddRange(serv);
                    }

                }
            }

            return services;
        }

        /// <summary>
        /// For the master service this gives: failure "turboscm" reset= 3600  actions=
        /// restart/10000. The reset is 3600 seconds, the restart delay is 10000 ms, and the leading
        /// space of the actions part gives two spaces.
        /// </summary>
        private static string _GetFailureCommandOrNull(Service service)
        {
            LinkedList<string> result = new LinkedList<string>();
            if (service.ResetPeriod > TimeSpan.Zero)
            {
                result.AddLast("reset= " + service.ResetPeriod.TotalSeconds.ToString());
            }
            if (string.IsNullOrEmpty(service.RebootComputerMessage) == false)
            {
                result.AddLast("reboot= \"" + _EscapeArgument(service.RebootComputerMessage) + "\"");
            }
            if (string.IsNullOrEmpty(service.FailureCommand) == false)
            {
                // A configured failure command is only logged and is never passed to sc.exe.
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Recovery option \"Run a Program\" is not implemented");
            }

            // RunCommand actions are dropped before formatting, so only none, restart and reboot
            // entries reach sc.exe.
            ServiceFailureAction[] filtered = service.FailureActions.Where(a => a.ActionType != SC_ACTION_TYPE.RunCommand).ToArray();
            if (filtered.Any())
            {
                result.AddLast(" actions= " + string.Join("/", filtered.Select(action => _GetParameter(action))));
            }

            // With no reset period, reboot message or usable action, null is returned and no
            // failure call is made.
            if (result.Any())
            {
                result.AddFirst(string.Format("failure \"{0}\"", _EscapeArgument(service.ServiceName)));
                return string.Join(" ", result);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each action becomes type/delay, with the delay in milliseconds; a 10-second restart
        /// gives restart/10000. None and unknown types become an empty quoted string.
        /// </summary>
        private static string _GetParameter(ServiceFailureAction failureAction)
        {
            switch (failureAction.ActionType)
            {
                //Do nothing 
                case SC_ACTION_TYPE.None:
                default:
                    return @"""""";
                //Restart the service 
                case SC_ACTION_TYPE.RestartService:
                    return @"restart/" + failureAction.Delay.TotalMilliseconds;
                //Run a command 
                case SC_ACTION_TYPE.RunCommand:
                    return @"run/" + failureAction.Delay.TotalMilliseconds;
                //Reboot the computer 
                case SC_ACTION_TYPE.RebootComputer:
                    return @"reboot/" + failureAction.Delay.TotalMilliseconds;
            }
        }
    }
}
