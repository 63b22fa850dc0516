/*
 * Packs a freshly built image into a standalone setup executable. EmbedIntoBraretroSetup fetches
 * the latest setup layer and resolves the image's dependencies, adding the full-isolation set when
 * the output options allow it. It then merges the setup layer into a new configuration built by
 * _PrepareSetupConfig. Image copies, EULA texts, an after-install command file and launch settings
 * are written into a temporary folder, and each is mapped into the virtual @APPDIR@ tree. The
 * configuration is then built and the result moved to the output path. The two _Add helpers copy
 * each image file and append its identifier#hash to the import argument list as they go, so call
 * order sets the import order: xvm first, then dependencies, then the built image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Properties;
using static Braretro.Cmd.Repository.Eulas;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using PelvaZa;
using PelvaZa.Build;

namespace Braretro.Cmd
{
	public class Exporter
	{
		public static Return EmbedIntoBraretroSetup(Uri hub, Image image, ImageDownloader resolver, String imagePath, Configuration imageJustBuilt, string outputImage, Braretro.Common.Utility.Progress progress)
		{
			//download braretro.exe
			progress.StartMarqueePhase(Resources.DownloadingSetupLayer);
			var latestRelease = DownloadSetupLayer.GetLatest(DownloadUrl, SetupLayerCache);

			progress.StartMarqueePhase(Resources.DownloadingBaseImages);
			var ret = resolver.DownloadRunnableImageSet(
					DependencyReader.DependenciesOf(imageJustBuilt),
					Enumerable.Empty<Image>(), //no overlays atm
					ImageFetchRule.AutoUpdate,
					IsolationLevel.WriteCopy
			);
			if (ret.IsFailure)
				return ret.AsFailed();

			var xvm = ret.Value.Xvm;
			Dictionary<String, DownloadedImages> dependencies = new Dictionary<string, DownloadedImages>(StringComparer.OrdinalIgnoreCase);
			// Keyed by hash text with case ignored; when two entries share a hash, the later one
			// overwrites the earlier.
			ret.Value.ImagesFlattened.ToList().ForEach(di => dependencies[di.Hash.ToString()] = di);

			//get full isolation dependencies if needed
			if (imageJustBuilt.Output.BraretroExeOutputOptions.AllowFullIsolation)
			{
				ret = resolver.DownloadRunnableImageSet(
					Enumerable.Empty<Image>(),//no direct dependencies
					Enumerable.Empty<Image>(), //no overlays atm
					ImageFetchRule.AutoUpdate,
					IsolationLevel.Full
				);
				if (ret.IsFailure)
					return ret.AsFailed();

				// Full-isolation images are only added when their hash is not already present, so
				// the write-copy entry is kept for shared hashes.
				foreach (DownloadedImages di in ret.Value.ImagesFlattened)
					if (!dependencies.ContainsKey(di.Hash.ToString()))
						dependencies.Add(di.Hash.ToString(), di);
			}

			// buildTempDir receives the built setup.exe and setupTempDir holds the files mapped
			// into the package. The final move happens inside these using blocks, before the
			// temporary directories are disposed.
			using (TempDirectory buildTempDir = new TempDirectory(Path.Combine(TempDir.TempDirLocation, "Temp-Build", Guid.NewGuid().ToString())))
			using (TempDirectory setupTempDir = new TempDirectory(Path.Combine(TempDir.TempDirLocation, "Temp-Build", Guid.NewGuid().ToString())))
			using (var setupConfig = ConfigurationLoader.GetFull(latestRelease))
			{
				Configuration braretroConfig = _PrepareSetupConfig(buildTempDir.TempPath);
				braretroConfig.ConfigId = imageJustBuilt.ConfigId; //make sure this is set to the image that was built and not something else

				if (!imageJustBuilt.Output.BraretroExeOutputOptions.IncludeRuntimeDotNetImage)
				{
					//take away the dotnet image to reduce size of file
					System.Text.RegularExpressions.Regex dotnet = new Regex(@"dotnet.*\.svm.zip", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// Removes at most the first file whose name matches dotnet.*\.svm.zip; the
					// break also stops enumerating Items right after the node has been taken out
					// of that collection.
					foreach (VirtualFileNode vfNode in ((VirtualContainerNode)setupConfig.Layers.DefaultLayer.Filesystem.GetDir(PathReplacer.TokenAppDir, false, null)).Items)
						if (dotnet.IsMatch(vfNode.Name))
						{
							vfNode.RemoveSelf();
							break;
						}
				}

				// The setup layer is merged under a unique GUID-suffixed name, with a fresh
				// Progress so the merge does not report on the caller's progress.
				Merger.FastMergeConfigs(new Braretro.Common.Utility.Progress(), braretroConfig, new List<PelvaZa.Config.Config.NamedConfiguration>(new[] {new PelvaZa.Config.Config.NamedConfiguration("braretro-setup-layer-" + Guid.NewGuid(), setupConfig)}), true, true);
				braretroConfig.VirtualMachine.CompressPayload = false;

				braretroConfig.StandardMetadata.Title = imageJustBuilt.StandardMetadata.Title;
				braretroConfig.StandardMetadata.Version = imageJustBuilt.StandardMetadata.Version;
				braretroConfig.StandardMetadata.Description = imageJustBuilt.StandardMetadata.Description;
				braretroConfig.StandardMetadata.Publisher = imageJustBuilt.StandardMetadata.Publisher;
				braretroConfig.StandardMetadata.Website = imageJustBuilt.StandardMetadata.Website;
				braretroConfig.IconResource = imageJustBuilt.GetResourceIcon();

				StartupFile mainProgram = braretroConfig.StartupFiles.GetDefaultFile(); //start file will be modified to change parameters

				string appTitle = imageJustBuilt.StandardMetadata.Title; //backup the app title that won't be written over by braretro.exe settings
				// Example: if the start file's command line is empty, the result is
				// --sandbox="<sandbox>\<namespace/name>" --skip-version-installed
				// --app-title=<title>. The sandbox path is quoted by hand, while the other two
				// switches go through ArgvToCommandLine.
				string turboargs = Util.ArgvToCommandLine(new[] { "--skip-version-installed", "--app-title=" + appTitle});

				string sandBoxDir = Path.Combine(imageJustBuilt.VirtualMachine.SandboxLocation, image.NamespaceAndName); //avoids including version number in the path
				turboargs = mainProgram.CommandLine + " --sandbox=\"" + sandBoxDir + "\" " + turboargs;
				mainProgram.CommandLine = turboargs.Trim();

				// Files written under this sandbox mods path are not packaged directly; each is
				// attached through a SourcePath on the matching @APPDIR@ node below.
				string normalizedPath = Path.Combine(Paths.GetRoamingModsPathFromSandbox(setupTempDir.TempPath), PathReplacer.ReplacePath(PathReplacer.TokenAppDir));
				string images = Path.Combine(normalizedPath, "images");
				Directory.CreateDirectory(images);

				var reader = new ApplicationFactory();
				var eula = new Eula(null, reader.GetLocalRepositories(), reader.GetHubApi(), reader.GetCredential(false));

				List<ImageWithEula> eulas = new List<ImageWithEula>();
				// Union adds the built image itself to the dependency sources without repeating
				// it; only images that actually have a EULA are kept.
				foreach (Image imga in dependencies.Values.Select(d => d.Source).Union(new[] { image }))
				{
					ImageWithEula iweula = eula.FetchEula(imga);
					if (iweula.HasEula)
						eulas.Add(iweula);
				}

				VirtualFilesystem vfs = braretroConfig.Layers.DefaultLayer.Filesystem;
				// The eulas folder is created and mapped only when at least one EULA exists, and
				// each text is saved as <image hash>.txt.
				if (eulas.Count > 0)
				{
					string destEula = Path.Combine(images, "eulas");
					Directory.CreateDirectory(destEula);
					vfs.GetDir(@"@APPDIR@\images\eulas", true, PelvaZa.Config.VirtualNodeIsolation.Merge).SourcePath = destEula;
					foreach (ImageWithEula e in eulas)
						File.WriteAllText(Path.Combine(destEula, e.Image.Hash + ".txt"), e.Eula);
				}

				StringBuilder commands = new StringBuilder();
				// The first command line reads: import imagemeta --format=rpc, followed by one
				// identifier#hash per embedded image.
				List<String> afterInstallCommands = new List<string>(new[] {"import", "imagemeta", "--format=rpc"});
				_AddEmbeddedImage(xvm, images, afterInstallCommands);
				foreach (DownloadedImages di in dependencies.Values)
					_AddEmbeddedImage(di, images, afterInstallCommands);
				string NameAndTagFull = image.PrintIdentifier(TagDisplay.Full, false);
				// Unlike the dependencies, the built image is copied under its hash name, so the
				// import entry and the file name both carry the same hash.
				_AddJustBuiltImage(images, imagePath, NameAndTagFull, image.Hash.ToString(false), afterInstallCommands);
				
				vfs.GetDir(@"@APPDIR@\images", true, PelvaZa.Config.VirtualNodeIsolation.Merge).SourcePath = images;

				commands.AppendLine(Util.ArgvToCommandLine(afterInstallCommands));
				// The second line runs the built image with write-copy isolation on the xvm tag,
				// e.g. run --isolate=write-copy --format=rpc --vm=<tag> --name=<title>
				// <name:tag>#<hash>.
				commands.AppendLine(Util.ArgvToCommandLine(new[]
				{
					"run", "--isolate=write-copy", "--format=rpc", "--vm=" + xvm.Source.Tag, "--name=" + appTitle, NameAndTagFull + "#" + image.Hash.ToString(false)
				}));

				string commandsToExecAfterInstall = Path.Combine(normalizedPath, "after-install-commands.txt");
				File.WriteAllText(commandsToExecAfterInstall, commands.ToString(), Encoding.UTF8);
				vfs.GetFile(@"@APPDIR@\after-install-commands.txt", true).SetSourcePath(commandsToExecAfterInstall);

				// This writes the hub onto the caller's configuration before the settings object
				// is built from it, so setting.json carries the hub.
				imageJustBuilt.Output.BraretroExeOutputOptions.Hub = hub.AbsoluteUri;
				BraretroExeLaunchSettings setting = new BraretroExeLaunchSettings(imageJustBuilt.Output.BraretroExeOutputOptions);
				string settingsPath = Path.Combine(normalizedPath, "setting.json");
				setting.Save(settingsPath);
				vfs.GetFile(@"@APPDIR@\setting.json", true).SetSourcePath(settingsPath);

				// These values are copied back from the setup layer after the merge. The sandbox
				// gets a GUID suffix, so each build uses its own sandbox, and that sandbox is
				// marked for deletion.
				braretroConfig.VirtualMachine.ChildProcessVirtualization.SpawnVm = setupConfig.VirtualMachine.ChildProcessVirtualization.SpawnVm;
				braretroConfig.WorkingDirectory.SpecificDirectory = setupConfig.WorkingDirectory.SpecificDirectory;
				braretroConfig.VirtualMachine.ReadOnlyVirtualization = setupConfig.VirtualMachine.ReadOnlyVirtualization;
				braretroConfig.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecificDirectory;
				braretroConfig.EnvironmentVariableExGlobalSettings.IsolationMode = setupConfig.EnvironmentVariableExGlobalSettings.IsolationMode;
				braretroConfig.VirtualMachine.SandboxLocation = sandBoxDir + "-braretro-installer-" + Guid.NewGuid();
				braretroConfig.VirtualMachine.DeleteSandbox = true;

				using (TempFileStream ms = new TempFileStream())
				{
					braretroConfig.Save(ms);
					// The stream must be rewound after Save, otherwise the build would read from
					// the end of the data just written.
					ms.Seek(0, SeekOrigin.Begin);
					BuildHelper.Build(progress, braretroConfig, ms);
				}

				//User may have supplied output file with .exe extension
				if (LongFile.FileExists(outputImage))
					LongFile.DeleteFile(outputImage);
				else
					LongFile.CreateDirectory(LongFile.GetDirectoryName(outputImage));
				// The source is buildTempDir\setup.exe, as set by _PrepareSetupConfig.
				LongFile.Move(Path.Combine(braretroConfig.OutputLocation, braretroConfig.OutputFile), outputImage);
			}
			return Return.Success();
		}


		/// <summary>
		/// Both the output location and the configuration root point at the same working folder, so
		/// the built setup.exe lands where the final move expects it.
		/// </summary>
		private static Configuration _PrepareSetupConfig(string workingDir)
		{
			Configuration ret = new Configuration();
			ret.OutputLocation = workingDir;
			ret.OutputFile = "setup.exe";
			ret.ProjectType = ProjectTypeEnum.Application;
			ret.SetConfigurationRootDirPath(workingDir);
			return ret;
		}

		private static void _AddJustBuiltImage(string images, string theImage, string name, string hash, List<string> imagesToAdd)
		{
			string hashedPath = Path.Combine(images, hash + ".svm"); //proper naming
					
			LongFile.CopyFile(theImage, hashedPath);
			imagesToAdd.Add(name + "#" + hash);
		}

		private static void _AddEmbeddedImage(DownloadedImages img, string imagesDir, List<string> addImages)
		{
			// Dependency files keep their downloaded file name, and their import entry is
			// identifier#hash.
			LongFile.CopyFile(img.Path, Path.Combine(imagesDir, Path.GetFileName(img.Path)));
			addImages.Add(img.Source.PrintIdentifier(TagDisplay.Full, false) + "#" + img.Hash);
		}

		/// <summary>
		/// Cache folder passed together with DownloadUrl to DownloadSetupLayer.GetLatest.
		/// </summary>
		public static readonly String SetupLayerCache = Path.Combine(TempDir.TempDirLocation, "BraretroExeBase");

		public static readonly Uri DownloadUrl = new Uri("https://start.vendor.example/install?setup-exe=true");
	}
}
