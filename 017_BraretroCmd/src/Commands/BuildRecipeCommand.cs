/*
 * Implements the hidden harvest command. It resolves a remote image name and asks the hub API for
 * that image's recipes. It then picks the revision whose release fits the image's tag and hash,
 * and syncs that recipe into a working directory. Unless --no-run is given, it builds the
 * braretro.me script from the recipe using the shared BuildSettings. The image name is captured
 * during argument handling, before RunWithOutput. Each stage reports failure as a Return or Result
 * value, and exceptions from the hub call are converted to such failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Output;
using Braretro.Common.Logging;
using Braretro.Sync;
using Braretro.Common.Utility;
using ConsoleHelpError = ManyConsole.ConsoleHelpError;
using Image = Braretro.Cmd.Images.Image;
using Credential = Braretro.Common.Shared.Credential;
using ResultMessage = ManyConsole.ResultMessage;
using HubApi = Braretro.Cmd.Hub.HubApi;
using RecipeMeta = Braretro.Cmd.Hub.RecipeMeta;
using RecipeRevision = Braretro.Cmd.Hub.RecipeRevision;

namespace Braretro.Cmd.Commands
{
	public class BuildRecipeCommand : BuildCommandBase
	{
		/// <summary>
		/// Set by OverrideAfterHandlingArgumentsBeforeRun; the run steps expect it to hold the
		/// single image argument.
		/// </summary>
		private string _imageName;
		/// <summary>
		/// Null unless --working-dir is given, in which case the recipe is synced there and left in
		/// place instead of in a temporary directory.
		/// </summary>
		private string _workingDirectory;
		private bool _noRun;
		private bool _noDefaultNamespace;

		public BuildRecipeCommand()
		{
			IsCommand("harvest", Properties.Resources.BuildRecipe_Command_Help);
			HasOption("working-dir=", Properties.Resources.BuildRecipe_Command_WorkingDir, v => _workingDirectory = v);
			HasOption("no-run", Properties.Resources.BuildRecipe_Command_NoRun, ignore => _noRun = true);
			HasOption("no-default-namespace", Properties.Resources.Push_Command_NoDefault, ignore => _noDefaultNamespace = true);
			AllowsAnyAdditionalArguments(Properties.Resources.BuildRecipe_Command_AdditionalArguments);

			Hidden = true;
		}

		public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
		{
			// A value of the named argument image is appended to the positional arguments, so
			// exactly one source of the name is allowed. For example, one positional name plus
			// image=x gives two values and fails.
			var potentialImageNames = new[]
			{
				"image"
			}.Select(name => GetNamedArg(name, null)).Where(value => value != null);

			var args = remainingArguments.Concat(potentialImageNames).ToArray();

			if(args.Count() != 1)
			{
				return new ConsoleHelpError(Properties.Resources.Command_NoParams);
			}

			_imageName = args.ToArray()[0];

			return null;
		}

		public override Braretro.Cmd.Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory applicationFactory, LineOutput lineOutput)
		{
			// When settings require elevation and the process is not elevated, the command
			// relaunches itself as admin with the original arguments and returns that outcome
			// instead of running here.
			if (BuildSettings.RunAsAdmin && !Braretro.Common.Shared.Util.IsAdmin())
			{
				return Util.RestartAsAdmin(OriginalArguments, Util.WaitAfter.WaitAfterExit);
			}

			if (_workingDirectory != null)
			{
				var workingDir = Util.GetFullPathToExistingDirectory(_workingDirectory);
				if (workingDir.IsFailure) return Cmd.Output.Result.Failed(workingDir.ErrorMsg);
				return _RunWithWorkingDir(workingDir, applicationFactory, lineOutput);
			}

			// Without --working-dir the recipe goes into a temporary directory. The finally
			// restores the original current directory before the temporary directory is disposed.
			using (var tempDir = new TempDir())
			{
				var origDir = System.IO.Directory.GetCurrentDirectory();
				try
				{
					return _RunWithWorkingDir(tempDir.Path, applicationFactory, lineOutput);
				}
				finally
				{
					Environment.CurrentDirectory = origDir;
				}
			}
		}

		/// <summary>
		/// Runs the steps in order: resolve the image, download the recipe, then harvest it. The
		/// first failure becomes the command result, and with --no-run the command succeeds right
		/// after the download.
		/// </summary>
		private Output.Result _RunWithWorkingDir(string workingDir, ApplicationFactory applicationFactory, LineOutput lineOutput)
		{
			var image = _GetRemoteImage(applicationFactory);
			if(image.IsFailure)
			{
				return image.ToResult();
			}

			var scriptResult = _DownloadRecipe(workingDir, image, applicationFactory, lineOutput);
			if(scriptResult.IsFailure)
			{
				return scriptResult.ToResult();
			}
			lineOutput.OutputLine(Properties.Resources.Pull_Command_PullComplete);

			if(_noRun) return Cmd.Output.Result.Success();

			var imageResult = _HarvestImage(scriptResult, image, applicationFactory, lineOutput);
			if(imageResult.IsFailure)
			{
				return imageResult.ToResult();
			}

			return Cmd.Output.Result.Success();
		}

		/// <summary>
		/// Fills the shared BuildSettings with the resolved image as the base and the downloaded
		/// script. The image name defaults to the trimmed identifier when unset. Then it parses the
		/// settings, runs the script builder, and turns the built image's namespace, name, tag and
		/// hash into the result.
		/// </summary>
		private Return<Image> _HarvestImage(string scriptPath, Image image, ApplicationFactory applicationFactory, LineOutput lineOutput)
		{
			BuildSettings.WithInitialImage(image).WithScriptFile(scriptPath);

			if (string.IsNullOrEmpty(BuildSettings.ImageName))
			{
				BuildSettings.WithImageName(image.PrintIdentifier(TagDisplay.Trimmed, false)); // don't convert to Windows paths
			}

			// The Contains check keeps the C: drive mount from being added a second time when the
			// settings already carry it.
			var mountString = "C:\\=" + FileSystemImporter.CDriveMountPoint;
			if (!BuildSettings.MountStrings.Contains(mountString))
				BuildSettings.WithMountString(mountString);

			var parseResult = BuildSettings.Parse();
			if(parseResult.IsFailure) return parseResult.AsFailed();

			var scriptBuilder = new ScriptBuilder(BuildSettings, applicationFactory, lineOutput);

			var scriptResult = scriptBuilder.Run();
			if (scriptResult.IsFailure)
			{
				return Return.Failed(scriptResult.ErrorMessage);
			}

			return Return.Success(
				Image.Create(scriptResult.Image.Namespace, scriptResult.Image.Name, 
					new Release(scriptResult.Image.Tag), new Hash(scriptResult.Image.Hash)));
		}

		private Return<Image> _GetRemoteImage(ApplicationFactory applicationFactory)
		{
			// A parse failure is returned unchanged; otherwise the name is resolved against the
			// remote, honouring --no-default-namespace.
			var image = Image.Parse(_imageName);
			if (image.IsFailure) return image;

			var utils = new PushCommandUtils(applicationFactory);
			return utils.GetRemoteImage(image, null, _noDefaultNamespace);
		}

		/// <summary>
		/// Shows a marquee while it fetches the best-matching recipe, picks the revision that fits
		/// the requested tag and hash, and syncs it into workingDir. On success it returns the path
		/// of the recipe's braretro.me script.
		/// </summary>
		private Return<string> _DownloadRecipe(string workingDir, Image image, ApplicationFactory applicationFactory, LineOutput lineOutput)
		{
			// Download with ksync
			var hubApi = applicationFactory.GetHubApi();
			var kSyncMessage = string.Format(Properties.Resources.BuildRecipe_Command_DownloadingRecipe2,
				image.PrintNameTag(TagDisplay.Trimmed), image.GetRemoteDisplayName(hubApi));
			using (var marquee = lineOutput.OutputMarquee(kSyncMessage))
			{
				var recipeResult = _GetRecipe(image, hubApi, applicationFactory.GetCredential(false));
				if (recipeResult.IsFailure) return recipeResult.AsFailed();
				var recipe = recipeResult.Value;
				// Takes the revision whose release matches the requested tag and hash.
				var releases = recipe.Revisions
					.Select(r => string.IsNullOrEmpty(r.Release)
						? new MatchingRelease(Release.Unspecified, recipe)
						: new MatchingRelease(new Release(r.Release), recipe))
					.ToArray();
				// The matcher gets a copy sorted by descending tag, but the match is looked up in
				// the unsorted array so its index lines up with recipe.Revisions. For example,
				// with revisions [A "1.0", B ""], a match on B's entry gives index 1 and selects
				// revision B.
				var match = ReleaseMatchingRules.ReleaseForTagAndHash(
					releases.OrderByDescending(t => t.Tag).ToArray(), image.Tag, image.Hash);
				// IndexOf compares MatchingRelease objects by reference, and the sorted copy holds
				// the same objects, so sorting does not break the mapping.
				var revision = recipe.Revisions.ElementAt(Array.IndexOf(releases, match));
				// The download URL is built from the recipe id, treated as a hash, and the chosen
				// revision.
				var url = hubApi.RemoteRecipeUrl(image, new Hash(recipe.RecipeId), revision.Revision);
				// Sync progress is shown through the marquee opened above.
				var progress = SyncProgressWrapper.Transfer(marquee);
				var downResult = SyncOperations.DownSyncSandbox(
					workingDir, 
					url,
					SyncOperations.SnapshotSync(applicationFactory.GetCredential(false), Enumerable.Empty<string>()),
					progress.Progress);
				if(downResult.IsFailure)
				{
					// The sync's own error is not shown; the user gets the generic download-failed
					// message.
					return Return.Failed(Properties.Resources.BuildRecipe_Command_DownloadFailed);
				}

				// A download counts as failed unless the recipe contains a braretro.me script at its
				// root.
				var scriptPath = Path.Combine(workingDir, "braretro.me");
					if(!File.Exists(scriptPath))
					{
						LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to find the braretro.me file in recipe directory {0}", workingDir);
						return Return.Failed(Properties.Resources.BuildRecipe_Command_DownloadFailed);
					}

				return Return.Success(scriptPath);
			}
		}

		/// <summary>
		/// Fails with the no-recipes message both when the hub returns no recipes and when no
		/// revision of any recipe fits the tag and hash. Otherwise it returns the recipe that owns
		/// the best-matching revision.
		/// </summary>
		private Return<RecipeMeta> _GetRecipe(Image image, HubApi hubApi, Credential creds)
		{
			// Hit the hub API to get a recipe
			var recipesResult = _GetRecipes(hubApi, creds, image);
			if(recipesResult.IsFailure) return recipesResult.AsFailed();

			if(!recipesResult.Value.Any())
			{
				return Return.Failed(Properties.Resources.BuildRecipe_Command_NoRecipes1,
					image.PrintIdentifier(TagDisplay.Trimmed));
			}

			// Find a recipe that matches what we're looking for
			var bestMatch = ReleaseMatchingRules.ReleaseForTagAndHash(
				recipesResult.Value.SelectMany(recipe => recipe.Revisions.Select(revision =>
					                                               string.IsNullOrEmpty(revision.Release)
						                                               ? new MatchingRelease(Release.Unspecified, recipe)
						                                               : new MatchingRelease(new Release(revision.Release), recipe))).OrderByDescending(r=>r.Tag).ToArray(),image.Tag, image.Hash);

			if(bestMatch == null)
			{
				return Return.Failed(Properties.Resources.BuildRecipe_Command_NoRecipes1, 
					image.PrintIdentifier(TagDisplay.Trimmed));
			}
				
			return Return.Success(bestMatch.Recipe);
		}

		/// <summary>
		/// Wraps the hub call so exceptions become failures. A WebException maps to the
		/// network-error message, and any other exception maps to the general one. The exception
		/// details go only to the verbose trace.
		/// </summary>
		private Return<IEnumerable<RecipeMeta>> _GetRecipes(HubApi hubApi, Credential creds, Image image)
		{
			try
			{
				var res = hubApi.GetRecipes(image, creds);
				return Return.Success(res);
			}
			catch(Exception e)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Failed to get recipes for the image {0}: {1}", image, e);

				if(e is WebException)
				{
					return Return.Failed(Properties.Resources.BuildRecipe_Command_GetRecipeFailed_NetworkError);
				}
				return Return.Failed(Properties.Resources.BuildRecipe_Command_GetRecipeFailed);
			}
		}

		/// <summary>
		/// Adapts one recipe revision for ReleaseMatchingRules. Tag is the revision's release, or
		/// Unspecified when it is empty, and Hash is the owning recipe's id, so all revisions of a
		/// recipe share one hash.
		/// </summary>
		class MatchingRelease : ReleaseMatchingRules.IWithRevision
		{
			private readonly Release _release;
			private readonly RecipeMeta _recipe;

			public MatchingRelease(Release release, RecipeMeta recipe)
			{
				_release = release;
				_recipe = recipe;
			}

			public RecipeMeta Recipe
			{
				get { return _recipe; }
			}

			public Release Tag
			{
				get { return _release; }
			}

			public Hash Hash
			{
				get { return new Hash(_recipe.RecipeId); }
			}
		}
	}
}
