/*
 * Walks configured filesystem roots through an IHost and records the directories and files it
 * finds as items in one collection. It saves and loads those items as XML and turns the items that
 * differ from an older snapshot into nodes of the recipe's default-layer virtual filesystem. The
 * constructor creates one root item per configured root whose reverted path is not empty.
 * TakeSnapshot recurses from each root, sharing one seen-set across all of them. ComputeDelta maps
 * each distinct root to a recipe directory and then passes changed items to
 * AddSnapItemDiffToRecipe, which creates each node through _AddSnapItemToRecipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Snapshot
{
	public class FileSnapshot : ObjectSnapshot
	{
		public SnapshotItemCollection Files { get; private set; }
		/// <summary>
		/// Set to false in the constructor and passed to every non-root item that _SnapDirectory
		/// creates.
		/// </summary>
		public bool QuickSnapshot { get; set; }

		public FileSnapshot( SnapshotSettings settings, LogManager logger, Progress progress )
			: base( settings, logger, progress )
		{
			QuickSnapshot = false;
			Files = new SnapshotItemCollection();
			// The settings are read directly, so they must not be null. Roots that revert to an
			// empty path are dropped, so Files can hold fewer roots than FileRoots lists.
			foreach ( string root in settings.FileRoots )
			{
				string rootPath = PathReplacer.RevertPath( root, false );
				if ( !string.IsNullOrEmpty( rootPath ) )
				{
					var fs = new FilesystemSnapshotItem( rootPath, rootPath, true, null, false );
					fs.IsRoot = true;
					Files.Add( fs );
				}
			}
		}


		public override void TakeSnapshot( IHost host )
		{
			Logger.Trace( LogManager.TraceLevel.Status, "Begin filesystem snapshot" );
			// One case-insensitive seen-set is shared across all roots, so a directory reached
			// from two overlapping roots, or spelled with different case, is snapped only once.
			var seenItems = new Dictionary<string, bool>( StringComparer.InvariantCultureIgnoreCase );
			// ToList copies the items first because the walk adds to Files, so the loop visits
			// only the items present before it starts.
			foreach ( FilesystemSnapshotItem item in Files.ToList() )
			{
				Progress.StartMarqueePhase( Resources.FilesystemPhase );
				_SnapDirectory( host, item, seenItems );
			}
			Logger.Trace( LogManager.TraceLevel.Status, "Filesystem snapshot complete" );
		}

		public override void ComputeDelta( ObjectSnapshot snapshot, Configuration recipe )
		{
			// Compute the diff.
			var  original = snapshot as FileSnapshot;
			if ( original == null )
			{
				throw new InvalidOperationException( "Can only diff against file snapshot" );
			}
			// Several configured roots can revert to the same path, and only the first one gets
			// mapped to a recipe directory.
			var visited = new CaseInsensativeHashSet();
			var roots = new Dictionary<SnapshotItem, VirtualNode>();
			VirtualFilesystem fs = recipe.Layers.DefaultLayer.Filesystem;
			foreach ( string fileRoot in Settings.FileRoots )
			{
				string rootPath = PathReplacer.RevertPath( fileRoot, false );
				if ( !string.IsNullOrEmpty( rootPath ) )
				{
					// A root that PathReplacer flags as native 64-bit is mapped only when
					// Util.IsRunning64Bit is true.
					if ( Util.IsRunning64Bit || !PathReplacer.IsNative64BitRoot( fileRoot ) )
					{
						if ( !visited.Contains( rootPath ) )
						{
							visited.Add( rootPath );
							// The recipe directory is fetched by the configured, unreverted root,
							// while the snapshot item is looked up by the reverted path it was
							// created with.
							VirtualNode parent = fs.GetDir( fileRoot, true );
							// These root-to-directory entries seed the dictionary that stops the
							// parent recursion in AddSnapItemDiffToRecipe.
							roots[ Files.GetItem( rootPath, true ) ] = parent;
						}
					}
				}
			}
			foreach ( FilesystemSnapshotItem item in Files )
			{
				// Every changed item is added with isolate set to true. Roots have no parent, so
				// the base method passes over them.
				if ( original.Files.Diff( item ) )
				{
					AddSnapItemDiffToRecipe( item, Files, roots, true, _AddSnapItemToRecipe );
				}
			}
		}

		public override void SaveToXml( XmlTextWriter writer )
		{
			foreach ( FilesystemSnapshotItem item in Files )
			{
				if ( !item.IsRoot )
				{
					item.SaveToXml( writer );
				}
			}
		}


		public override void LoadFromXml( XmlTextReader reader )
		{
			if ( !reader.IsEmptyElement )
			{
				while ( reader.Read() )
				{
					if ( reader.NodeType == XmlNodeType.Element )
					{
						FilesystemSnapshotItem.ReadFromXml( Files, reader );
					}
					else if ( reader.NodeType == XmlNodeType.EndElement )
					{
						break;
					}
				}
			}
		}

		#region Private Members


		private void _SnapDirectory( IHost host, FilesystemSnapshotItem item, Dictionary<string, bool> seenDirs )
		{
			// The three early returns skip empty paths, excluded paths and directories already
			// walked.
			if ( string.IsNullOrEmpty( item.FullPath ) )
			{
				return;
			}
			if ( Settings.ExcludedPaths.Contains( item.FullPath ) )
			{
				Logger.Trace( LogManager.TraceLevel.Info, "Path '{0}' excluded from snapshot", item.FullPath );
				return;
			}
			// A directory already in the seen-set returns before it is added, so no item is
			// duplicated and no subtree is walked twice.
			if ( seenDirs.ContainsKey( item.FullPath ) )
			{
				return;
			}

			Logger.Trace( LogManager.TraceLevel.Info, "Snapping directory '{0}'", item.FullPath );

			// Roots are already in Files from the constructor, so only non-root directories are
			// added here, and each is added before its contents.
			if ( !item.IsRoot )
			{
				Progress.StartObject( item.FullPath );
				Logger.Trace( LogManager.TraceLevel.Debug, "Adding directory '{0}'", item.FullPath );
				Files.Add( item );
			}

			seenDirs.Add( item.FullPath, true );

			string dirPath = item.FullPath;

			// The trailing backslash is added before calling the host, and NativeHost trims it off
			// again before sending the command.
			if ( !dirPath.EndsWith( @"\" ) )
			{
				dirPath += @"\";
			}

			try
			{
				// A null result, which NativeHost returns when the scanner reports a negative
				// count, means there are no files to add.
				IEnumerable<string> files = host.GetFiles( dirPath );

				if ( files != null )
				{
					foreach ( var subFile in files )
					{
						try
						{
							if ( Settings.ExcludedPaths.Contains( subFile ) )
							{
								Logger.Trace( LogManager.TraceLevel.Info, "Path '{0}' excluded from snapshot", subFile );
								continue;
							}
							Progress.StartObject( subFile );
							var t = new FilesystemSnapshotItem( Path.GetFileName( subFile ), subFile, false, item, QuickSnapshot );
							Logger.Trace( LogManager.TraceLevel.Debug, "Adding file '{0}'", t.FullPath );
							Files.Add( t );
						}
						catch ( UserCancelledException )
						{
							// Cancellation is rethrown so that it ends the whole walk, while any
							// other failure is logged and skips only this one file.
							throw;
						}
						catch ( Exception e )
						{
							Logger.Trace( LogManager.TraceLevel.Critical, "Exception while snapping file '{0}': {1}", subFile, e );
						}
					}
				}
			}
			catch ( UserCancelledException )
			{
				throw;
			}
			catch ( Exception e )
			{
				Logger.Trace( LogManager.TraceLevel.Critical, "Exception while snapping files in directory '{0}': {1}", item.FullPath, e );
			}

			try
			{
				IEnumerable<string> subDirs = host.GetDirectories( dirPath );

				if ( subDirs != null )
				{
					foreach ( var subDir in subDirs )
					{
						try
						{
							// Subdirectories recurse depth-first with this directory as parent and
							// the same seen-set. A failure in one branch is logged, and the next
							// sibling is still snapped.
							var t = new FilesystemSnapshotItem( Path.GetFileName( subDir ), subDir, true, item, QuickSnapshot );

							_SnapDirectory( host, t, seenDirs );
						}
						catch ( UserCancelledException )
						{
							throw;
						}
						catch ( Exception e )
						{
							Logger.Trace( LogManager.TraceLevel.Critical, "Exception while snapping subdir '{0}': {1}", subDir, e );
						}
					}
				}
			}
			catch ( UserCancelledException )
			{
				throw;
			}
			catch ( Exception e )
			{
				Logger.Trace( LogManager.TraceLevel.Critical, "Exception while snapping subdirs of directory '{0}': {1}", item.FullPath, e );
			}
		}

		/// <summary>
		/// Adds the snapshot item as a node under the recipe node of its parent item.
		/// </summary>
		private VirtualNode _AddSnapItemToRecipe( SnapshotItem snapItem, IDictionary<SnapshotItem, VirtualNode> seenItems, bool isolate )
		{
			// Files always get Full isolation, and a directory gets Full only when isolate is set,
			// otherwise Merge. For example, a folder added as a parent with isolate false becomes
			// Merge, while a changed file inside it is Full.
			VirtualNodeIsolation iso = ( isolate || !snapItem.IsContainer ) ? VirtualNodeIsolation.Full : VirtualNodeIsolation.Merge;
			// The parent's node must already be in seenItems, which AddSnapItemDiffToRecipe
			// ensures by adding parents before children, and it must be a directory node for the
			// cast to succeed.
			var dir = (VirtualDirNode)seenItems[snapItem.Parent];
			return dir.GetNode( Path.GetFileName( snapItem.Name ), !snapItem.IsContainer, true, iso );
		}


		#endregion

	}
}
