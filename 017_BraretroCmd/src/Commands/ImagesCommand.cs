/*
 * Lists locally stored images as a table and returns them as result objects. RunWithOutput loads
 * the local repositories and passes them to ImagesGroupedByHashName, which pairs every repository
 * with each of its tags, sorts the pairs newest first and groups them by content hash plus
 * namespace and name. Each tag becomes a RawImageInfo through _GetRawImageInfo, which reads the
 * size from disk and the dependencies, flags and startup files from the image configuration.
 * ToDisplayArray turns each group into one table row, and the csv and no-trunc options together
 * with interactivity pick the table format. The table is printed only in interactive mode, but the
 * returned result lists every tag of every group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using PelvaZa.Config;
using PelvaZa;
using Braretro.Cmd.XenoStream;

namespace Braretro.Cmd.Commands
{
    public class ImagesCommand : OutputCommand
    {
        /// <summary>
        /// Set by the csv option; when true it overrides any other format choice.
        /// </summary>
        private bool _csv;
        private bool _noTruncate;
        /// <summary>
        /// The headers are sorted by the integer value of their Column key, so their order matches
        /// the order of the array built by ToDisplayArray.
        /// </summary>
        private readonly Dictionary<Column, string> _columnHeaders = new Dictionary<Column, string>()
            {
                {Column.Id, Properties.Resources.Images_Command_Id_Column},
                {Column.Name, Properties.Resources.Command_Name_Column},
                {Column.Release, Properties.Resources.Images_Command_Release_Column},
                {Column.Dependencies, Properties.Resources.Images_Command_Dependencies_Column},
                {Column.Created, Properties.Resources.Images_Command_Created_Column},
                {Column.Size, Properties.Resources.Images_Command_Size_Column},
                {Column.AllUsers, Properties.Resources.Images_Command_AllUsers_Column},
                {Column.StartupFiles, Properties.Resources.Images_Command_StartupFiles_Column},
                {Column.Settings, Properties.Resources.Command_Settings_Column}
            };

        public ImagesCommand() : base(true)
        {
            IsCommand("images", Properties.Resources.Images_Command_ShortDescription);
            // The option value is ignored; naming the option is enough to set the flag.
            HasOption("csv", Properties.Resources.Command_Help_CSV, (v) => _csv = true);
            HasOption("no-trunc", Properties.Resources.Command_Help_NoTrunc, (v) => _noTruncate = true);
        }

        public override Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var images = factory.GetLocalRepositories().GetRepos(false);
            if(!Interactive)
            {
                // The change is stored in the field, so it stays in effect for later runs of this
                // instance. It also turns off hash shortening in ToDisplayArray.
                _noTruncate = true;
            }
            // Returns early with an empty list when there are no repositories at all.
            if (images.Count() == 0)
            {
                lineOutput.OutputLine(Properties.Resources.Images_Command_NoImages);
                return new Output.Result{ Images = new List<ImageResult>()};
            }
            FormattedTableBuilder.FixRowFormatting fixedRowPostWidth = null;
            var formatter = FormattedTableBuilder.WithHeaders(_columnHeaders
                .OrderBy(p => (int)p.Key).Select(p => p.Value).ToArray());


            // Repositories that have tags add no pairs to the query, so this second check catches
            // repositories that all lack tags. The groups are read here, again for the rows and
            // again for the result.
            var groupsOfImages = ImagesGroupedByHashName(images).ToLazyMemorized();
            if (!groupsOfImages.Any())
            {
                lineOutput.OutputLine(Properties.Resources.Images_Command_NoImages);
                return new Output.Result{ Images = new List<ImageResult>()};
            }

            // The projection is lazy, so ToDisplayArray runs only when the formatter reads the
            // data.
            var data = groupsOfImages.Select(imageGroup => ToDisplayArray(imageGroup));
            formatter.WithData(data);

            if(_csv)
                formatter.Formatting = FormattedTableBuilder.Format.Csv;
            else if(_noTruncate)
                formatter.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
            else
            {
                // The default format is given the indexes 3, 7 and 8 (Dependencies, StartupFiles,
                // Settings). Column 1 (Name) gets a minimum length.
                fixedRowPostWidth = FormattedTableBuilder.Format.FixedRowWithDroppedColumns(
                    new[] {Column.Dependencies, Column.StartupFiles, Column.Settings}.Cast<int>().ToArray());
                fixedRowPostWidth.SetMinLength(1, FormattedTableBuilder.MinNameLength);
                formatter.Formatting = fixedRowPostWidth;
            }

            if (Interactive)
                formatter.PrintTo(lineOutput);
            
            // Flattens the groups, so the result has one entry per tag rather than one per
            // displayed row.
            var all = from theGroup in groupsOfImages
                      from img in theGroup
                      select img;
            
            return new Output.Result{ Images =  _ResultFromImages(all)};
        }

        /// <summary>
        /// Id uses the trimmed tag display, while Tag uses the full display.
        /// </summary>
        private List<ImageResult> _ResultFromImages(IEnumerable<RawImageInfo> rawImageInfos)
        {
            var tagDisplayType = TagDisplay.Full;
            List<ImageResult> images = new List<ImageResult>();
            foreach (var rawImageInfo in rawImageInfos)
            {
                images.Add(new FullImageResult{
                    Id= rawImageInfo.Image.PrintIdentifier(TagDisplay.Trimmed),
                    Hash = rawImageInfo.Hash,
                    Namespace= (string)rawImageInfo.Image.Namespace,
                    Name= (string)rawImageInfo.Image.Name,
                    Tag= rawImageInfo.Image.PrintTag(tagDisplayType),
                    Dependencies= rawImageInfo.Dependencies,
                    Created = rawImageInfo.Created,
                    Size= rawImageInfo.Size,
                    AllUsers = rawImageInfo.AllUsers,
                    Flags= rawImageInfo.Flags,
                    StartupFiles = rawImageInfo.StartupFiles.Select(sf => StartupFileResult.FromStartupFile(sf)).ToList()
                });
            }
            return images;
        }

        /// <summary>
        /// Each value is the position of the column in both the header array and the row array.
        /// </summary>
        enum Column
        {
            Id = 0,
            Name = 1,
            Release = 2,
            Dependencies = 3,
            Created = 4,
            Size = 5,
            AllUsers = 6,
            StartupFiles = 7,
            Settings = 8
        }

        /// <summary>
        /// Data for one repository tag, gathered by _GetRawImageInfo.
        /// </summary>
        private class RawImageInfo
        {
            public Image Image { get; set; }
            public string Hash { get; set; }
            public DateTime Created { get; set; }
            public long Size { get; set; }
            public bool AllUsers { get; set; }
            public List<string> Dependencies { get; set; }
            public List<string> Flags { get; set; }
            public List<StartupFile> StartupFiles { get; set; }
        }
        /// <summary>
        /// Grouping keeps the order in which each key first appears, so the groups come out newest
        /// first. For example, tags 1.0 and latest of a/b with hash H form one group. The same hash
        /// under c/d forms a separate group, because the key also holds the namespace and name,
        /// with the release set to Unspecified.
        /// </summary>
        private IEnumerable<IEnumerable<RawImageInfo>> ImagesGroupedByHashName(IEnumerable<LocalRepository> images)
        {
            return from image in images
                from tag in image.Tags
                select new
                    {
                        image = image,
                        tag = tag
                    }
                into imageAndTag
                orderby imageAndTag.tag.Meta.Created descending
                select new
                    {
                        imageAndTag,
                        key = Tuple.Create(imageAndTag.tag.Meta.Hash, Image.Create((Namespace)imageAndTag.image.Namespace, (Name)imageAndTag.image.Name, Release.Unspecified).NamespaceAndName)
                    }
                into a
                    group a.imageAndTag by a.key
                    into byHashRepo
                select new {byHashRepo, rawInfo = from img in byHashRepo
                                                  select _GetRawImageInfo(img.image, img.tag) } into a
                select a.rawInfo.ToLazyMemorized();
        }
        /// <summary>
        /// Skips null and empty entries, so a missing dependency adds no empty item between commas.
        /// </summary>
        private static string FormatList(IEnumerable<string> allTags)
        {
            return String.Join(", ", allTags.Where(t => !String.IsNullOrEmpty(t)));
        }

        /// <summary>
        /// Disk and configuration lookups use tag.Hash, but the stored Hash comes from
        /// tag.Meta.Hash. Created is converted to local time.
        /// </summary>
        private RawImageInfo _GetRawImageInfo(LocalRepository meta, LocalRepositoryTag tag)
        {
            var imagePrintStyle = TagDisplay.Trimmed;
            var image = Image.Create((Namespace)meta.Namespace, (Name)meta.Name, tag.Tag);
            var hash = tag.Hash;
            var created = tag.Meta.Created.ToLocalTime();
            var allUsers = meta.AllUsers;
            long size = 0;

            // This call sits outside the try block, so its exceptions are not caught here.
            var path = SvmStorage.FindSvmPath(hash, meta.AllUsers);
            try
            {
                // Only an IOException is caught, including a missing cache directory, and the size
                // then stays 0. Any other exception propagates.
                size = _GetImageSize(hash, path);
            }
            catch (IOException)
            {
            }
            Configuration configuration = null;
            var dependencies = new List<string>();
            var flags = new List<string>();
            if (path != null)
            {
                var configPath = path.FilePath;
                // When the file at the svm path is missing, the stream repository config path is
                // tried. If that file is missing too, the original path is kept.
                if (!File.Exists(configPath))
                {
                    var otherConfigPath = StreamRepoPaths.Current.GetConfigPath(hash);
                    if (File.Exists(otherConfigPath))
                    {
                        configPath = otherConfigPath;
                    }
                }
                configuration = ConfigurationLoader.GetNoThrow(configPath);
                // If no configuration is loaded, dependencies and flags stay as empty lists and no
                // startup files are listed.
                if (configuration != null)
                {
                    dependencies = DependencyReader.DependenciesOf(configuration).Select(d => d.PrintIdentifier(imagePrintStyle, false)).ToList();
                    flags = _GetImageFlags(configuration).Select(vm => vm.ToString()).ToList();
                }
            }

            return new RawImageInfo{
                Image = image,
                Hash =  tag.Meta.Hash,
                Created = created,
                Size = size,
                AllUsers = allUsers,
                Dependencies = dependencies,
                Flags = flags,
                StartupFiles = configuration == null || configuration.StartupFiles == null ? new List<StartupFile>() : configuration.StartupFiles.ToList()

            };
        }
        /// <summary>
        /// Uses the length of the svm file when that file exists. Otherwise it sums the lengths of
        /// every file under the cache directory, including subdirectories.
        /// </summary>
        private static long _GetImageSize(Hash hash, SvmPath svmPath)
        {
            if (svmPath != null)
            {
                var info = new FileInfo(svmPath.FilePath);
                if (info.Exists)
                {
                    return info.Length;
                }
            }
            return Streams.GetCacheDir(hash)
                .GetFiles("*", SearchOption.AllDirectories)
                .Select(file => file.Length)
                .Sum();
        }

        /// <summary>
        /// The Release cell joins the tags of every entry in the group. All other cells come from
        /// the entry with the latest Created value.
        /// </summary>
        private string[] ToDisplayArray(IEnumerable<RawImageInfo> groupOfImages)
        {
            var printStyle = TagDisplay.Full;
            var tempGrouped = groupOfImages.ToList();
            var t = tempGrouped.Select(d => d.Image.Tag);

            var g = tempGrouped.OrderByDescending(img => img.Created).ToList().First();
           
            var created = "";
            // Dates within one year of DateTime.MinValue are treated as unset and shown as blank.
            if(g.Created > DateTime.MinValue.AddYears(1))
                created = g.Created.ToString();
            // The hash is shortened unless _noTruncate is set. The size is shown in mebibytes with
            // one decimal, for example 5,242,880 bytes becomes "5.0MB". AllUsers shows "True" or
            // blank.
            return new[]{
                Hash.FormatHash(g.Hash, !_noTruncate), 
                g.Image.NamespaceAndName, 
                string.Join(",", t.Select(tag => tag.PrintTag(printStyle))), 
                FormatList(g.Dependencies), 
                created, 
                (((double)g.Size)/1024/1024).ToString("F1") + "MB" , 
                g.AllUsers ? "True": "",
                _GetStartupFiles(g.StartupFiles),
                String.Join(", ", g.Flags)};
        }

        private static string _GetStartupFiles(List<StartupFile> startupFiles)
        {
            var sb = new StringBuilder();
            foreach (var sf in startupFiles)
            {
                if(sb.Length > 0) sb.Append("; ");
                if(!string.IsNullOrEmpty(sf.Tag))
                    sb.AppendFormat("{0}@", sf.Tag);
                sb.Append(sf.FullPath);
                if(!string.IsNullOrEmpty(sf.CommandLine))
                    sb.AppendFormat(" {0}", sf.CommandLine);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Combines the settings decoded from both flag words into one set, so a setting reported
        /// by both appears once. Two settings are then removed, and they never appear in the
        /// Settings column.
        /// </summary>
        private static HashSet<VmSettings> _GetImageFlags(Configuration config)
        {
            if (config == null)
            {
                return new HashSet<VmSettings>();
            }
            uint flags;
            ulong flagsEx;
            config.GetFlags(out flags, out flagsEx);
            var settings = new HashSet<VmSettings>();
            VirtualAppSession.MakeSettingsListFromFlags(flags).ForEach(s => settings.Add(s));
            VirtualAppSession.MakeSettingsListFromFlagsEx(flagsEx).ForEach(s => settings.Add(s));

            settings.Remove(VmSettings.ForceWriteCopyIsolation);
            settings.Remove(VmSettings.NoCow);

            return settings;
        }
    }
}
