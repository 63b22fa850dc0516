/*
 * Lists the containers found under the sandbox root as a table and as structured results, newest
 * first. RunWithOutput checks the --include column names, loads one RawContainerInfo per sandbox
 * directory, and hands the same memoized sequence both to the table builder (through
 * ToDisplayArray) and to _ResultFromContainers. The option flags set in the constructor decide the
 * table format, and through _IsColumnIncluded they also decide which costly lookups (images,
 * settings, status text, ports, mappings) run during loading. The Column enum's numeric order ties
 * header order, row cell order and dropped-column indices together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Rpc;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa;
using Resources = Braretro.Cmd.Properties.Resources;
using Braretro.Cmd.Commands.Mappings;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Linq;

namespace Braretro.Cmd.Commands
{
    class ContainersCommand : OutputCommand
    {
        private bool _csv;
        private bool _noTruncate;
        /// <summary>
        /// Row limit applied with Take; int.MaxValue means every container is shown, and --latest
        /// sets it to 1.
        /// </summary>
        private int _showNo = int.MaxValue;
        /// <summary>
        /// Raw --include text; left empty, the default column list below stays in effect.
        /// </summary>
        private string _includeRaw = "";
        /// <summary>
        /// Columns shown in the default fixed-row table; CSV, no-trunc and non-interactive output
        /// ignore this list and fill every column.
        /// </summary>
        private List<Column> _include = new List<Column>
        {
            Column.Id,
            Column.Name,
            Column.Images,
            Column.Modified,
            Column.Status,
            Column.Isolate,
        };
        public ContainersCommand()
            : base(true /* allows extraneous optons */)
        {
            this.IsCommand("containers", Resources.Containers_Command_ShortDescription, "");
            this.HasOption("csv", Resources.Command_Help_CSV, v => _csv = true);
            this.HasOption("no-trunc", Resources.Command_Help_NoTrunc, v => _noTruncate = true);
            this.HasOption("l|latest", Resources.Containers_Command_Help_Last, v => _showNo = 1);
            // The value is parsed with int.Parse, and the last of --latest or --number on the
            // command line wins.
            this.HasOption("n|number=", Resources.Containers_Command_Help_LastN, v => _showNo = int.Parse(v));
            this.HasOption("include=", Resources.Containers_Command_Help_Include, v => _includeRaw = v);
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // An unknown column name stops the command with a failure before any container is
            // read; an empty or separator-only list returns an empty success, so the defaults are
            // kept.
            var includeResult = _GetColumnsFromList(_includeRaw);
            if (includeResult.IsFailure)
                return includeResult.ToResult();
            else if (includeResult.Value.Any())
                _include = includeResult.Value;

            // A missing sandbox root is reported the same way as a root with no containers, with
            // an empty result list.
            var sandboxPath = Paths.Current.SandboxRootDir;
            if (!LongFile.DirectoryExists(sandboxPath))
            {
                lineOutput.OutputLine(Resources.Command_NoContainers);
                 return new Output.Result{Containers = new List<ContainerResult>()};
            }
            var rawContainersInfo = _GetRawContainersInfo(sandboxPath, factory);

            // Any() pulls the first container, loading its metadata, so the no-containers message
            // appears only when no directory had a metadata file.
            if (!rawContainersInfo.Any())
            {
                lineOutput.OutputLine(Resources.Command_NoContainers);
                return new Output.Result { Containers = new List<ContainerResult>() };
            }

            // Headers are sorted by Column value so their positions line up with the cells that
            // ToDisplayArray sorts the same way.
            var tableBuilder = FormattedTableBuilder.WithHeaders(_columnHeaders.OrderBy(p => (int)p.Key).Select(p => p.Value).ToArray());
            var toShow = rawContainersInfo.Take(_showNo).ToLazyMemorized(); //if this is not memoized, the exception handling below won't work - the query will be executed lazily again
            // The same memoized sequence is enumerated again at the end for the structured result,
            // so each container's metadata and status are loaded only once.
            tableBuilder.WithData(toShow.Select(ToDisplayArray));

            // CSV takes precedence over --no-trunc, and both show every column; only the default
            // format drops columns.
            if (_csv)
            {
                tableBuilder.Formatting = FormattedTableBuilder.Format.Csv;
            }
            else if (_noTruncate)
            {
                tableBuilder.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
            }
            else
            {
                // Builds the positions of columns not in _include; with the default list these are
                // 3 (Created) and 7 to 11 (Installed through VmVersion).
                var removeHashes = _columnHeaders.Keys.Where(c => !_include.Contains(c)).Select(c => (int)c).ToArray();
                tableBuilder.Formatting = FormattedTableBuilder.Format.FixedRowWithDroppedColumns(removeHashes);
            }

            // The table is printed only in interactive mode, but the result object is returned
            // either way.
            if (Interactive) tableBuilder.PrintTo(lineOutput);
            return new Output.Result { Containers = _ResultFromContainers(toShow) };
        }

        /// <summary>
        /// Maps the user's column list to Column values by comparing each name, case-insensitively,
        /// with the header text, not with the enum names.
        /// </summary>
        private Return<List<Column>> _GetColumnsFromList(string list)
        {
            var outList = new List<Column>();
            // Colon, semicolon and comma all separate names and empty pieces are dropped, so
            // "a;;b," gives the two names "a" and "b".
            var little = list.ToLowerInvariant().Split(new[] { ":", ";", "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var name in little)
            {
                var match = _columnHeaders.Where(p => p.Value.CaseInsensitiveEquals(name)).Select(p => p.Key);

                // The first name that matches no header fails the whole list; duplicate names are
                // kept as repeated entries.
                if (match.Count() == 0)
                {
                    return (Return<List<Column>>)Return.Failed(Resources.Command_InvalidColumnIncluded);
                }
                outList.Add(match.First());
            }
            return Return.Success(outList);
        }

        /// <summary>
        /// Copies only included columns into each ContainerResult, so excluded fields keep their
        /// defaults in the structured output.
        /// </summary>
        private List<ContainerResult> _ResultFromContainers(IEnumerable<RawContainerInfo> rawContainersInfo)
        {
            var list = new List<ContainerResult>();
            foreach (var raw in rawContainersInfo)
            {
                var containerResult = new ContainerResult();
                if(_IsColumnIncluded(Column.Id)) {containerResult.Id = raw.Hash.ToString();}
                if(_IsColumnIncluded(Column.Name)) {containerResult.Name = raw.Name;}
                if(_IsColumnIncluded(Column.Isolate)) {containerResult.Isolate = raw.Isolate.ToDisplayString();}
                // Image names stored as display strings are parsed back with Image.FromString to
                // build the structured image entries.
                if(_IsColumnIncluded(Column.Images)) {containerResult.Images = (raw.Images == null ? null : raw.Images.Select(i => ImageResult.FromImage(Image.FromString(i))).ToList());}
                if(_IsColumnIncluded(Column.Created)) {containerResult.Created = raw.Created;}
                if(_IsColumnIncluded(Column.Modified)) {containerResult.Modified = raw.Modified;}
                if(_IsColumnIncluded(Column.VmVersion)) {containerResult.VmVersion = raw.VmVersion;}
                if(_IsColumnIncluded(Column.Settings)) {containerResult.Settings = raw.Settings;}
                if(_IsColumnIncluded(Column.Status)) {containerResult.RunState = raw.RunState;}
                if(_IsColumnIncluded(Column.Installed)) {containerResult.Installed = raw.Installed ? "Yes" : "No";}
                if(_IsColumnIncluded(Column.Ports)) {containerResult.Ports = (raw.Ports == null ? null : raw.Ports.Select(p => PortMappingResult.FromRuntimePortMapping(p)).ToList());}
                if(_IsColumnIncluded(Column.Mappings)) {containerResult.ObjectMappings = (raw.ObjectMappings == null ? null : raw.ObjectMappings.Select(o => ObjectMappingResult.FromRuntimeObjectMapping(o)).ToList());}
                list.Add(containerResult);
            }
            return list;
        }

        private bool _IsColumnIncluded(Column col)
        {
            // This flag is true when output is non-interactive. In that case
            // every column is filled, as it also is for CSV and no-trunc output, so structured
            // results are never cut down to the display columns.
            var isNonInteractive = !Interactive;
            return (_include.Contains(col) || _csv || _noTruncate || isNonInteractive);
        }

        /// <summary>
        /// Sandbox directories are ordered by last write time, newest first, which is the order
        /// that Take and --latest rely on; directories without a metadata file come back null and
        /// are filtered out.
        /// </summary>
        private IEnumerable<RawContainerInfo> _GetRawContainersInfo(string sbdir, ApplicationFactory factory)
        {
            return from path in Util.GetSandboxDirs(sbdir).OrderByDescending(Directory.GetLastWriteTime)
                   select LoadRawContainerInfo(path, factory) into i
                   where i != null
                   select i;
        }

        /// <summary>
        /// Builds one container's record, or returns null when its sandbox directory has no
        /// metadata file. Any exception while loading, including from the object mapping lookup,
        /// yields a bare record that carries only the directory-name hash and defaults, so a broken
        /// container still gets a row.
        /// </summary>
        private RawContainerInfo LoadRawContainerInfo(string sandboxPath, ApplicationFactory factory)
        {
            var paths = Paths.Current;
            try
            {
                var metaPath = paths.GetContainerMetaPath(sandboxPath);

                if (!LongFile.FileExists(metaPath))
                    return null;

                var meta = ContainerStorage.LoadFromFile(metaPath);

                // The directory name, not meta.Id, becomes the Hash shown in the Id column.
                var info = new RawContainerInfo(LongFile.GetFileName(sandboxPath))
                {
                    Id = meta.Id,
                    Name = meta.Name,
                    Created = meta.Created.ToLocalTime(),
                    Modified = meta.LastModified(),
                    Images = _GetImages(meta, factory),
                    Settings = _GetSettings(meta, factory).Select(vm => vm.ToString()).ToList(),
                    Isolate = meta.IsolationSetting,
                    Installed = meta.IsInstalled,
                    VmVersion = (meta.Xvm == null ? null : meta.Xvm.ToString())
                };

                // Status is always queried because Running gates the port and mapping lookups,
                // even when the Status column is not included.
                var status = ContainerStatus.Query(meta.Id);
                info.Running = status == RpcContainerStatus.Running;

                // When Status is excluded, RunState stays the empty string set by the constructor.
                if (_IsColumnIncluded(Column.Status))
                {
                    info.RunState = ContainerStatus.GetPritableStatus(status);
                }
                
                info.Ports = _GetPortMappings(info.Id, info.Running, paths);
                info.ObjectMappings = _GetObjectMappings(info.Id, info.Running, paths);

                return info;

            }
            catch
            {
                return new RawContainerInfo(LongFile.GetFileName(sandboxPath));
            }
        }

        /// <summary>
        /// Image names are deduplicated through a HashSet, so the order of the returned list is not
        /// defined; an empty list is returned when the container has no image names or the column
        /// is excluded.
        /// </summary>
        private List<string> _GetImages(ContainerMeta meta, ApplicationFactory factory)
        {
            if (meta.ImageNames == null || !_IsColumnIncluded(Column.Images))
                return new List<string>();

            return new HashSet<string>(meta.Images(false).Select(i => i.PrintIdentifier(TagDisplay.Trimmed))).ToList();
        }

        /// <summary>
        /// Produces a cell for every column whatever _include says; the fixed-row format drops
        /// unwanted columns later by position.
        /// </summary>
        private string[] ToDisplayArray(RawContainerInfo rawContainerInfo)
        {
            var settings = string.Join(", ", rawContainerInfo.Settings);
            var ports = _GetPortsString(rawContainerInfo.Ports);
            var objectMappings = _GetMappingsString(rawContainerInfo.ObjectMappings);
            // A null image list shows the invalid-container text instead of an empty cell.
            var images = rawContainerInfo.Images == null ? Resources.Containers_Command_Invalid_Container : string.Join(",", rawContainerInfo.Images);

            var dict = new Dictionary<Column, string>()
            {
                {Column.Id,         rawContainerInfo.Hash.ToString(!_noTruncate)},
                {Column.Name,       String.IsNullOrEmpty(rawContainerInfo.Name) ? String.Empty : rawContainerInfo.Name},
                {Column.Images,     images},
                {Column.Created,    rawContainerInfo.Created.ToLocalTime().ToString()},
                {Column.Modified,   rawContainerInfo.Modified.ToLocalTime().ToString()},
                {Column.Status,     rawContainerInfo.RunState},
                {Column.Isolate,    rawContainerInfo.Isolate.ToDisplayString()},
                {Column.Installed,  rawContainerInfo.Installed ? "Yes":"No"},
                {Column.Ports,      ports},
                {Column.Mappings,   objectMappings},
                {Column.Settings,   settings},
                {Column.VmVersion,  rawContainerInfo.VmVersion},
            };

            // Sorting by Column value keeps the cells in the same order as the headers built in
            // RunWithOutput.
            return dict.OrderBy(p => (int)p.Key).Select(p => p.Value).ToArray();
        }

        /// <summary>
        /// Works out a container's effective VM settings by combining two flag words, a uint and a
        /// ulong. Enables come from the container and every image config; then each config's
        /// disabled flags, the container's disabled settings and its force-disabled settings are
        /// cleared in turn, so any disable beats any enable. For example, a bit enabled by an image
        /// but listed in the container's disabled settings ends up cleared.
        /// </summary>
        private HashSet<VmSettings> _GetSettings(ContainerMeta meta, ApplicationFactory factory)
        {
            if (!_IsColumnIncluded(Column.Settings))
                return new HashSet<VmSettings>();

            // ToList forces every config to load before the try, so the finally block disposes all
            // of them.
            var configs = GetImageConfigs(meta, factory).ToList();
            try
            {

                var flags = meta.GetEnabledSettings().MakeFlagsFromSettingsList();
                var flagsEx = meta.GetEnabledSettings().MakeFlagsExFromSettingsList();

                foreach(var c in configs)
                {
                    uint fl; ulong flEx;
                    c.GetFlags(out fl, out flEx);
                    flags |= fl;
                    flagsEx |= flEx;
                }

                foreach(var c in configs)
                {
                    uint fl = 0; ulong flEx = 0;
                    c.GetDisabledFlags(out fl, out flEx);
                    flags &= ~fl;
                    flagsEx &= ~flEx;
                }


                flags &= ~meta.GetDisabledSettings().MakeFlagsFromSettingsList();
                flagsEx &= ~meta.GetDisabledSettings().MakeFlagsExFromSettingsList();

                flags &= ~meta.GetForceDisabledSettings().MakeFlagsFromSettingsList();
                flagsEx &= ~meta.GetForceDisabledSettings().MakeFlagsExFromSettingsList();

                var result = new HashSet<VmSettings>();
                VirtualAppSession.MakeSettingsListFromFlags(flags).ForEach(s => result.Add(s));
                VirtualAppSession.MakeSettingsListFromFlagsEx(flagsEx).ForEach(s => result.Add(s));
                // The two override settings are always removed from the displayed set, even when
                // their flags survive.
                result.Remove(VmSettings.RootOverride);
                result.Remove(VmSettings.RootRedirectorOverride);

                return result;
            }
            finally
            {
                configs.ForEach(c => c.Dispose());
            }
        }

        /// <summary>
        /// Port mappings are looked up only for running containers whose Ports column is included;
        /// a lookup error is logged as a warning and gives an empty list, so the container's other
        /// details are kept.
        /// </summary>
        public List<RuntimePortMapping> _GetPortMappings(string containerId, bool running, Paths paths)
        {
            if (!running)  //stopped containers don't have any active ports or mappings
               return new List<RuntimePortMapping>();

            if (_IsColumnIncluded(Column.Ports))
            {
                try
                {
                    return PortMappings.GetPortMappings(containerId, paths).ToList();
                }
                catch (Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Exception while getting port maps for container {0}: {1}\n{2}",
                        containerId, e.Message, e.StackTrace);
                    return new List<RuntimePortMapping>();
                }
            }
            else
            {
                return new List<RuntimePortMapping>();
            }
        }

        /// <summary>
        /// Unlike the port lookup, errors here are not caught locally; they reach
        /// LoadRawContainerInfo's catch, which replaces the whole record with a bare one.
        /// </summary>
        public List<RuntimeObjectMapping> _GetObjectMappings(string containerId, bool running, Paths paths)
        {
            if (!running)  //stopped containers don't have any active mappings
                return new List<RuntimeObjectMapping>();

            if (_IsColumnIncluded(Column.Mappings))
            {
                return ObjectMappings.GetObjectMappings(containerId, paths).ToList();
            }
            else
            {
                return new List<RuntimeObjectMapping>();
            }
        }

        /// <summary>
        /// Ports are sorted by original port, then protocol, and each is followed by a comma; the
        /// final comma is removed when the builder is not empty.
        /// </summary>
        private string _GetPortsString(List<RuntimePortMapping> list)
        {
            StringBuilder builder =  list.OrderBy(mapping => mapping.OriginalPort)
                                         .ThenBy(mapping => mapping.Protocol)
                                         .Aggregate(new StringBuilder(), (buffer, arg) => FormatPort(buffer, arg).Append(','));
            if(builder.Length > 0)
            {
                builder.Remove(builder.Length - 1, 1);
            }
            return builder.ToString();
        }

        private StringBuilder FormatPort(StringBuilder builder, RuntimePortMapping port)
        {
            // TCP mappings show just "original:mapped", while other protocols get a lowercased
            // suffix, so UDP 53 to 5353 becomes "53:5353/udp".
            builder.AppendFormat("{0}:{1}{2}", port.OriginalPort, port.MappedPort, (port.ProtocolEnum == ProtocolType.Tcp ? "" : "/" + port.ProtocolEnum.ToString().ToLowerInvariant()));
            return builder;
        }

        /// <summary>
        /// Mappings are sorted by object type, then name, written with their own string form, and
        /// joined with commas, and TrimEnd strips the trailing separator.
        /// </summary>
        private string _GetMappingsString(List<RuntimeObjectMapping> list)
        {
            return list.OrderBy(mapping => mapping.ObjectTypeEnum)
                       .ThenBy(mapping => mapping.NameString)
                       .Aggregate(new StringBuilder(), (buffer, arg) => buffer.Append(arg).Append(','))
                       .ToString().TrimEnd(',');
        }

        /// <summary>
        /// Resolves the container's images through a quiet image downloader and returns the loaded
        /// configurations. Exceptions from the download call are logged as errors and give an empty
        /// sequence, but the config files themselves are loaded only when the caller enumerates the
        /// result.
        /// </summary>
        IEnumerable<Configuration> GetImageConfigs(ContainerMeta meta, ApplicationFactory factory)
        {
            ImageDownloader images = factory.GetImageDownloader(Verbosity.Quiet);
            try
            {
                var configs = images.DownloadImagesOrConfig(meta.Images(false), true).Select(resolvedImg => resolvedImg.Path);
                return _LoadConfigs(configs);
            }
            catch(Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Couldn't find images of container {0}: {1}", meta.Id, ex);
                return Enumerable.Empty<Configuration>();
            }
        }

        IEnumerable<Configuration> _LoadConfigs(IEnumerable<string> configPaths)
        {
            // Null or empty paths and paths to files that do not exist are skipped before loading.
            return configPaths.Where(path => !String.IsNullOrEmpty(path) && LongFile.FileExists(path))
                              .Select(ConfigurationLoader.Get);
        }

        #region Supporting Types

        /// <summary>
        /// Maps a container id to an RPC status by asking a CmdClient; a container whose client
        /// reports not running is treated as Stopping.
        /// </summary>
        sealed class ContainerStatus
        {
            public static RpcContainerStatus Query(string containerId)
            {
                //make a CmdClient
                var client = new CmdClient(containerId);

                //check if container is running
                RpcContainerStatus status;
                if (client.IsRunning())
                {
                    try
                    {
                        //ask the agent about the container status
                        status = client.GetContainerStatus();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        //Presumably another CLI session called "container stop" when we were in the middle of a status query.
                        status = RpcContainerStatus.Stopping;
                    }
                }
                else
                {
                    //the container is not running
                    return RpcContainerStatus.Stopping;
                }

                return status;
            }

            /// <summary>
            /// Converts an enum representing some state of a container into a display-friendly string.
            /// </summary>
            public static string GetPritableStatus(RpcContainerStatus status)
            {
                switch (status)
                {
                    case RpcContainerStatus.Running:
                        return Resources.Containers_Command_Status_Running;
                    case RpcContainerStatus.Paused:
                        return Resources.Containers_Command_Status_Paused;
                    default:
                        return Resources.Containers_Command_Status_Stopped;
                }
            }
        }

        /// <summary>
        /// The constructor fills every member with a non-null default so a record built from a
        /// failed load can still be formatted; Modified is left at the DateTime default.
        /// </summary>
        class RawContainerInfo
        {
            public RawContainerInfo(string sandboxHash)
            {
                Id = string.Empty;
                Name = string.Empty;
                Created = DateTime.MinValue;
                Running = false;
                Images = new List<string>();
                Hash = new Hash(sandboxHash);
                Settings = new List<string>();
                RunState = string.Empty;
                Ports = new List<RuntimePortMapping>();
                ObjectMappings = new List<RuntimeObjectMapping>();
                Isolate = IsolationSetting.Default;
                Installed = false;
                VmVersion = string.Empty;
            }

            public string Id {get; set;}
            public string Name {get; set;}
            public List<string> Images {get; set;}
            public DateTime Created {get; set;}
            public DateTime Modified {get; set;}
            public Hash Hash {get; set;}
            public bool Running {get; set;}
            public List<string> Settings {get; set;}
            public string RunState {get; set;}
            public List<RuntimePortMapping> Ports {get; set;}
            public List<RuntimeObjectMapping> ObjectMappings {get; set;}
            public IsolationSetting Isolate {get; set;}
            public bool Installed {get; set;}
            public string VmVersion {get; set;}
        }

        /// <summary>
        /// The numeric order of these values fixes the table's column order and the indices used to
        /// drop columns.
        /// </summary>
        enum Column
        {
            Id,
            Name,
            Images,
            Created,
            Modified,
            Status,
            Isolate,
            Installed,
            Ports,
            Mappings,
            Settings,
            VmVersion
        }

        /// <summary>
        /// The header text is also the vocabulary for --include names, matched case-insensitively
        /// in _GetColumnsFromList.
        /// </summary>
        readonly Dictionary<Column, string> _columnHeaders = new Dictionary<Column, string>()
        {
            { Column.Id, Resources.Containers_Command_Id_Column },
            { Column.Name, Resources.Command_Name_Column },
            { Column.Images, Resources.Containers_Command_Images_Column },
            { Column.Created, Resources.Containers_Command_Created_Column },
            { Column.Modified, Resources.Containers_Command_Modified_Column },
            { Column.Status, Resources.Containers_Command_Status_Column },
            { Column.Isolate, Resources.Containers_Command_Isolate_Column },
            { Column.Installed, Resources.Containers_Command_Installed_Column },
            { Column.Ports, Resources.Containers_Command_Ports_Column },
            { Column.Mappings, Resources.Containers_Command_Mappings_Column },
            { Column.Settings, Resources.Command_Settings_Column },
            { Column.VmVersion, Resources.Containers_Command_Xvm_Column }
        };

        #endregion
    }
}
