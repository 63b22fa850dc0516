/*
 * Records the machine-level and user-level environment variables under two fixed root items, saves
 * and loads them as XML, and turns the difference between a later snapshot and an earlier one into
 * environment variable entries in a recipe's "Default" layer. The constructor builds the two
 * roots. TakeSnapshot fills children under them from the live environment, and LoadFromXml fills
 * the collection from saved XML instead. ComputeDelta is called on the newer snapshot with the
 * older one as its argument. For Path and PathExt, the new value is narrowed against the old value
 * through EnvironmentVariable.ParseNewPaths before it is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Braretro.Common.Shared;
using Environment = System.Environment;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Snapshot
{
    public class EnvVarSnapshot : ObjectSnapshot
    {
        public SnapshotItemCollection EnvVars { get; private set; }

        /// <summary>
        /// Both roots are created here rather than in TakeSnapshot, so a snapshot filled by
        /// LoadFromXml still holds the same two roots, and SaveToXml leaves them out of its output.
        /// </summary>
        public EnvVarSnapshot( LogManager logger, Progress progress )
            : base( null, logger, progress )
        {
            EnvVars = new SnapshotItemCollection();
            _systemVariables = new EnvironmentVariableSnapshotItem( null, "SystemVariables", null );
            _systemVariables.IsRoot = true;
            EnvVars.Add( _systemVariables );
            _userVariables = new EnvironmentVariableSnapshotItem( null, "UserVariables", null );
            _userVariables.IsRoot = true;
            EnvVars.Add( _userVariables );
        }

        public override void TakeSnapshot( IHost host )
        {
            Logger.Trace( LogManager.TraceLevel.Status, "Begin environment variable snapshot" );
            // System variables are read first, then user variables, and each one becomes a child
            // of the matching root inside the same EnvVars collection.
            _SnapEnvironmentVariable( _systemVariables, EnvironmentVariableTarget.Machine );
            _SnapEnvironmentVariable( _userVariables, EnvironmentVariableTarget.User );
            Logger.Trace( LogManager.TraceLevel.Status, "Environment variable snapshot complete" );
        }

        public override void ComputeDelta( ObjectSnapshot originalSnapshot, Configuration recipe )
        {
            // Compute the diff.
            EnvVarSnapshot original = originalSnapshot as EnvVarSnapshot;
            // The cast gives null both for a null argument and for any other snapshot type, and
            // both cases are rejected rather than treated as an empty original.
            if ( original == null )
            {
                throw new InvalidOperationException( "Can only diff against env var snapshot" );
            }
            foreach ( EnvironmentVariableSnapshotItem current in EnvVars )
            {
                // Each item of this newer snapshot, roots included, is checked against the
                // original collection, and only items for which Diff reports a change reach the
                // recipe. A variable present only in the original is never visited, because the
                // loop runs over current items.
                if ( original.EnvVars.Diff( current ) )
                {
                    // The looked-up original may be null when there is no match or it is not an
                    // environment item, and the helper then keeps the full new value.
                    _AddEnvironmentVariableItem( original.EnvVars.GetItem( current.FullPath, false ) as EnvironmentVariableSnapshotItem, current, recipe.Layers[ "Default" ].EnvironmentVariables );
                }
            }
        }

        public override void SaveToXml( XmlTextWriter writer )
        {
            // Root items are skipped because the constructor always recreates them.
            foreach ( EnvironmentVariableSnapshotItem item in EnvVars )
            {
                if ( !item.IsRoot )
                {
                    item.SaveToXml( writer );
                }
            }
        }

        public override void LoadFromXml( XmlTextReader reader )
        {
            // An empty element has no end tag, so without this check the loop would read on past
            // it into the content that follows.
            if ( !reader.IsEmptyElement )
            {
                // Each child element is handed to the item reader, and the first end tag seen here
                // ends the loop, so each child must be read through to its own end for the loop to
                // stop at the parent's end.
                while ( reader.Read() )
                {
                    if ( reader.NodeType == XmlNodeType.Element )
                    {
                        EnvironmentVariableSnapshotItem.ReadFromXml( EnvVars, reader );
                    }
                    else if ( reader.NodeType == XmlNodeType.EndElement )
                    {
                        break;
                    }
                }
            }
        }

        #region Private Members

        private EnvironmentVariableSnapshotItem _userVariables;
        private EnvironmentVariableSnapshotItem _systemVariables;

        private void _SnapEnvironmentVariable( EnvironmentVariableSnapshotItem item, EnvironmentVariableTarget target )
        {
            // GetEnvironmentVariables returns a non-generic IDictionary of the variables stored
            // for that target, keyed by name, and the as-cast takes each value as a string.
            IDictionary environment = Environment.GetEnvironmentVariables( target );
            foreach ( string variable in environment.Keys )
            {
                EnvironmentVariableSnapshotItem newItem = new EnvironmentVariableSnapshotItem( item, variable, environment[variable] as string );
                Logger.Trace( LogManager.TraceLevel.Debug, "Adding env var '{0}'", newItem.FullPath );
                EnvVars.Add( newItem );
            }
        }

        private void _AddEnvironmentVariableItem( EnvironmentVariableSnapshotItem originalItem, EnvironmentVariableSnapshotItem changedItem, EnvironmentVariableCollection environmentVariables )
        {
            string updatedValue = changedItem.Value;
            // A null original means the variable did not exist before, so its whole value is used.
            // For an existing variable, only Path and PathExt are narrowed, and the names are
            // compared case-insensitively, so "PATH" also matches.
            if ( originalItem != null )
            {
                // if its a path or pathext, we need to check for appended data
                if ( String.Compare( changedItem.Name, "Path", true ) == 0 ||
                     String.Compare( changedItem.Name, "PathExt", true ) == 0 )
                {
                    // parse new/changed entries in the environment variable. delimiter is ';'.
                     updatedValue = EnvironmentVariable.ParseNewPaths( originalItem.Value, changedItem.Value );
                }
            }
            // The value, narrowed or not, passes through PathReplacer.ReplacePath before it is
            // stored, and each changed variable adds exactly one entry to the collection.
            updatedValue = PathReplacer.ReplacePath( updatedValue );
            environmentVariables.Add( new EnvironmentVariable( changedItem.Name, updatedValue ) );
        }

        #endregion
    }
}
