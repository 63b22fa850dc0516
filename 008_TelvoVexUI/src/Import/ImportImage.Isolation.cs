/*
 * Turns a container image into a saved package configuration and loads it into the caller's
 * configuration. When the image has no local path, it signs in and pulls the image through an
 * external process, turning the reported download percentages into progress. It then reads the
 * local package, can rewrite isolation levels across its layers, exports the result as an .xappl
 * file in the output folder and loads that file into config. _IsolateRecurse is the shared helper
 * that walks a node tree and raises isolation levels. Exceptions are logged and reported as false
 * rather than thrown.
 */
namespace TelvoVex.UI.Import
{
	using System;
	using System.IO;
	using Braretro.Cmd.Output;
	using Braretro.Common.Shared;
	using Braretro.Common.Utility;
	using TelvoVex.Common;
	using TelvoVex.Common.Logging;
	using TelvoVex.Common.Container;
	using PelvaZa.Config;
	using PelvaZa.Import;

	public class ImportImage
	{
		public delegate bool DoImportImageDelegate(Configuration config, string containerImage, string outputFolder, bool importAsPrefab, Progress status);

		/// <summary>
		/// Returns true only after the exported file has been loaded into config. Every failure
		/// path logs through ImportLog, which is reset first so the log covers just this call.
		/// </summary>
		public static bool DoImport(Configuration config, string containerImage, string outputFolder, bool importAsPrefab, Progress status)
		{
			ImportLog.Reset();
			Progress.EnsureNonNull(ref status);
			try
			{
				// Two phases when the image is already local (the marquee import and the save).
				// This is raised to three below when a pull is needed.
				status.SetPhaseCount(2);
				
				// An empty path means the image is not in the local cache, so it must be pulled
				// before it can be read.
				string svmPath = ContainerUtil.GetSvmPathForImage(containerImage);
				if(string.IsNullOrEmpty(svmPath))
				{
					StudioCredential login = LoginControl.TryGetLogin(null);
					if(null == login)
					{
						ImportLog.LogError("{0} Server login required", StringTable.Get("BrandName"));
						return false;
					}

					/// Image isn't in local cache, so get it from the repository.
					status.SetPhaseCount(3);
					// The phase is sized at 100 so that the percentage increments reported below
					// add up to the whole phase.
					status.StartPhase("Pulling image " + containerImage, 100);
					using(var proc = new RpcBraretroProcess())
					{
						// The pull reports absolute percentages, while StartObject takes an
						// amount. The handler therefore passes the difference from the last value:
						// reports of 10, 35 and 100 advance by 10, 25 and 65.
						long lastPerc = 0;
						proc.DataReceived += delegate(RpcBraretroProcess p, RpcOutput d)
							{
								try
								{
									long pct;
									if(
										d.Event == "downloading"
										&& long.TryParse(d.Percentage, out pct)
										)
									{
										long increment = pct - lastPerc;
										lastPerc = pct;
										status.StartObject(increment, "");
									}
								}
								catch(UserCancelledException)
								{
									// StartObject can throw this when the user cancels. Killing
									// the process makes Start fail below, where status.Cancelled
									// turns the failure into a UserCancelledException; the outer
									// catch then logs it and returns false.
									proc.Kill();
								}
								catch(Exception ex)
								{
									LogManager.Current.Trace(LogManager.TraceLevel.ERROR, "Exception while handling braretro command output: {0}", ex);
								}
							};

						if(!proc.Start("pull " + containerImage, login, true))
						{
							if(status.Cancelled)
							{
								throw new UserCancelledException();
							}
							else
							{
								ImportLog.LogError(ImportImageResources.UnableToOpenRepositoryImage);
								return false;
							}
						}
					}
				}

				// Checked again because a successful pull is only proven by the image now having a
				// local path.
				svmPath = ContainerUtil.GetSvmPathForImage(containerImage);
				if(string.IsNullOrEmpty(svmPath))
				{
					ImportLog.LogError(ImportImageResources.UnableToOpenRepositoryImage);
					return false;
				}

				status.StartMarqueePhase(ImportImageResources.ImportingImageFromLocalRepository);

				//Create configuration file
				string fileName = containerImage.Replace('/', ' ').Replace(':', ' ') + ".xappl";
				// Slashes and colons in the image name become spaces, so "repo/app:1.0" is saved
				// as "repo app 1.0.xappl".
				string outputFilePath = Path.Combine(outputFolder, fileName);
				using(Configuration fromConfig = ConfigStreamerBinary.GetPackageConfig(svmPath, false))
				{
					status.StartMarqueePhase(ImportImageResources.ConfigurationSave);

					fromConfig.OutputLocation = outputFolder;
					fromConfig.ProjectType = FeatureFlags.TranslateProjectType(ProjectTypeEnum.Sandbox);
					// For a prefab import, every layer except the default is made fully isolated.
					// Then, in every layer, the listed user folders and both program files trees
					// are set to merge.
					if(importAsPrefab)
					{
						fromConfig.VirtualMachine.LaunchChildProcsAsUser = true;
						foreach(var layer in fromConfig.Layers)
						{
							if(layer != fromConfig.Layers.DefaultLayer)
							{
								/// All layers are private for LCA
								foreach(var root in layer.Filesystem.Roots)
								{
									_IsolateRecurse(root, VirtualNodeIsolation.Full, true);
								}

								foreach(var root in layer.Registry.Roots)
								{
									_IsolateRecurse(root, VirtualNodeIsolation.Full, true);
								}
							}

							/// All user root dirs must be public or they won't be visible in the FDMLX GUI
							foreach(string dirName in new string[]
							{
								"@DESKTOP@",
								"@DESKTOPCOMMON@",
								"@DOCUMENTS@",
								"@DOCUMENTSCOMMON@",
								"@PICTURES@",
								"@PICTURESCOMMON@",
								"@MUSIC@",
								"@MUSICCOMMON@",
								"@VIDEOS@",
								"@TEMPLATES@",
								"@TEMPLATESCOMMON@",
								"@DOWNLOADS@",
							})
							{
								// Assigned directly rather than through _IsolateRecurse. This
								// replaces whatever level the earlier pass gave that folder, and
								// its subfolders keep their own levels.
								VirtualDirNode dirNode = layer.Filesystem.GetDir(dirName);
								if(null != dirNode)
								{
									dirNode.Isolation = VirtualNodeIsolation.Merge;
								}
							}

							/// program files folder has to be PUBLIC so it and its descendants will be visible in FDLMX
							VirtualRootDirNode programFilesDir = layer.Filesystem.Roots["@PROGRAMFILESX86@"];
							if(null != programFilesDir)
							{
								// includeRoot is false, so the root keeps its level and only the
								// folders under it can be raised.
								_IsolateRecurse(programFilesDir, VirtualNodeIsolation.Merge, false);
							}

							programFilesDir = layer.Filesystem.Roots["@PROGRAMFILES@"];
							if(null != programFilesDir)
							{
								_IsolateRecurse(programFilesDir, VirtualNodeIsolation.Merge, false);
							}
						}
					}
					fromConfig.Export(outputFilePath);
				}

				//Load new package
				config.Load(outputFilePath);

				return true;

			}
			catch(Exception ex)
			{
				ImportLog.LogError(string.Format(ImportImageResources.ExceptionFormat, ex.Message));
				LogManager.Current.Trace(LogManager.TraceLevel.ERROR, ImportImageResources.ExceptionFormat, ex);
				return false;
			}
		}

		/// <summary>
		/// Depth-first walk over container children. A node's level is changed only when it
		/// compares below the requested one, so it is never lowered. With includeRoot false, a node
		/// without a parent is skipped, but its children are still visited.
		/// </summary>
		private static void _IsolateRecurse(VirtualContainerNode node, VirtualNodeIsolation isolation, bool includeRoot)
		{
			/// Only if the node is not a root or we're including root do we actually set the isolation level.
			if(includeRoot || null != node.Parent)
			{
				if(node.Isolation < isolation)
				{
					node.Isolation = isolation;
				}
			}
			foreach(VirtualContainerNode child in node.Containers)
			{
				_IsolateRecurse(child, isolation, includeRoot);
			}
		}
	}
}
