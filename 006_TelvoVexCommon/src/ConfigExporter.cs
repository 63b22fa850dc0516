/*
 * Writes the contents of a virtualized configuration onto the real machine: files and directories,
 * registry values, environment variables and services from each layer whose condition holds on the
 * current host. Export first counts files and registry keys to size the progress, enables backup,
 * restore and take-ownership privileges, then hands each layer to the _Export overloads, which
 * recurse through directory and key trees. The configuration and the progress object live in
 * static fields shared by all helpers. Failures on single items are logged and skipped. Where
 * access is denied, helpers take ownership, grant the current user full control and retry once.
 */
namespace TelvoVex.Common
{
   using System;
   using System.IO;
   using System.Linq;
   using System.Security.AccessControl;
   using System.Security.Principal;
   using Microsoft.Win32;
   using Braretro.Common.Utility;
   using TelvoVex.Common.Logging;
   using TelvoVex.Common.Properties;
   using TelvoVex.Common.Utility;
   using PelvaZa.Config;

   /// <summary>
   /// Creates live installations based on a current <see cref="Configuration"/>
   /// </summary>
   public class ConfigExporter
   {
      #region Type Declarations

      /// <summary>
      /// Defines a delegate according to which the live installation is run.
      /// </summary>
      /// <param name="config">The current <see cref="Configuration"/></param>
      /// <param name="status"></param>
      public delegate void ExportDelegate(Configuration config, Progress status);

      #endregion Type Declarations

      #region Public Methods

      /// <summary>
      /// Creates live installations based on a current <see cref="Configuration"/>
      /// </summary>
      /// <param name="config">The current <see cref="Configuration"/></param>
      /// <param name="status"></param>
      public static void Export(Configuration config, Progress status)
      {
         // Passed by reference so that a null status argument can be replaced before it is stored;
         // the steps below call _status without null checks.
         Progress.EnsureNonNull(ref status);

         // Remember configuration
         
         _config = config;
         // Stored in static fields because the recursive helpers read them. A second Export
         // running at the same time would overwrite both fields.
         _status = status;

         // Calculate steps based on configuration
         try
         {
            // Adds one progress step per file and per registry key of each matching layer. For
            // example, a matching layer with 3 files and 2 keys plus a skipped layer gives a count
            // of 5.
            int progressCount = 0;
            foreach (Layer layer in _config.Layers)
            {
               // The same host condition is tested again before exporting, so the layers counted
               // here are the ones exported below, provided the host state does not change in
               // between.
               if (layer.TestCondition(EnvironmentStats.FromHost()))
               {
                  progressCount += layer.Filesystem.Files().Count();
                  progressCount += layer.Registry.Keys().Count();
               }
            }
            _status.SetPhaseCount(progressCount);

            //NOTE: we are assume that we are running as Administrator 
            // or else we might want to start and host this operation in the BrokerService 
            TokenPrivileges.EnablePrivilege("SeBackupPrivilege");
            TokenPrivileges.EnablePrivilege("SeRestorePrivilege");
            TokenPrivileges.EnablePrivilege("SeTakeOwnershipPrivilege");

            // Recurse the configuration trees
            if (config != null)
            foreach (Layer layer in _config.Layers)
            {
               if (layer.TestCondition(EnvironmentStats.FromHost()))
               {
                  _Export(layer);
               }
            }
            // Closes the last phase and ends progress reporting; this is reached only when no
            // exception escaped the layer loop.
            _status.PhaseDone();
            _status.End();
         }
         catch (Exception e)
         {
            // Errors that reach this point, as opposed to the per-item errors the helpers log and
            // swallow, mark the status as failed, are logged as critical and are rethrown to the
            // caller.
            _status.Exception = true;
            LogManager.Current.Trace(LogManager.TraceLevel.Critical,
               "Exception while exporting configuration: {0}", e);
            throw;
         }
      }

      #endregion Public Methods

      #region Protected Methods

      /// <summary>
      /// Writes one layer in a fixed order: filesystem roots, the four registry hives, environment
      /// variables, then services.
      /// </summary>
      private static void _Export(Layer layer)
      {
         //NOTE: we are assume that we are running as Administrator 
         // or else we might want to start and host this operation in the BrokerService 
         TokenPrivileges.EnablePrivilege("SeBackupPrivilege");
         TokenPrivileges.EnablePrivilege("SeRestorePrivilege");
         TokenPrivileges.EnablePrivilege("SeTakeOwnershipPrivilege");
         foreach (VirtualDirNode node in layer.Filesystem.Roots)
         {
            // Only roots whose path becomes absolute after placeholder reversion are written; a
            // root that still resolves to a relative path is skipped.
            if (Path.IsPathRooted(PathReplacer.RevertAllPath(node.GetFullPath(), false)))
            {
               _Export(node);
            }
         }

         // Each virtual hive is paired with the matching real root key, so its values land
         // directly under that hive.
         _Export(layer.Registry.Classes, Registry.ClassesRoot);
         _Export(layer.Registry.CurrentUser, Registry.CurrentUser);
         _Export(layer.Registry.LocalMachine, Registry.LocalMachine);
         _Export(layer.Registry.Users, Registry.Users);

         foreach (EnvironmentVariableEx ev in layer.EnvironmentVariablesEx)
         {
            _Export(ev);
         }

         foreach (Service service in layer.Services)
         {
            try
            {
               // Path placeholders in the service command line are reverted before installing. A
               // failed install is logged and the next service is still tried.
               HostServiceInstaller.Install(PathReplacer.RevertAllPath(
                  service.CommandLine, false),
                  service.Name, service.FriendlyName, service.AutoStart);
            }
            catch (Exception e)
            {
               LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                  "Unable to install service '{0}': {1}", service.Name, e);
            }
         }
      }

      private static void _Export(VirtualDirNode node)
      {
         // Virtual placeholder paths are turned back into real host paths before any disk access.
         string sPath = PathReplacer.RevertPath(node.GetFullPath(), false);
         // A failed directory creation is logged and processing continues, so each file below then
         // succeeds or fails and is logged on its own.
         try
         {
            _CreateDirectoryFullControl(sPath);
         }
         catch (Exception e)
         {
            LogManager.Current.Trace(LogManager.TraceLevel.Critical,
               "Unable to create directory '{0}': {1}", node.GetFullPath(), e);
         }

         // Process files
         foreach (VirtualFileNode file in node.Items)
         {
            try
            {
               // Each file opens its own progress phase sized by the source file's length;
               // _ProgressCopy then reports the bytes it copies into that phase.
               _status.StartPhase(Resources.ExportFilesystemStatus,
                  LongFile.GetFileSize(file.SourcePath));
               _ProgressCopyFullControl(file.SourcePath, 
                  PathReplacer.RevertPath(file.GetFullPath(), false));
            }
            catch (Exception e)
            {
               LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                  "Unable to export file '{0}': {1}", file.SourcePath, e);
            }
         }

         // Process subdirs
         foreach (VirtualDirNode dir in node.Containers)
         {
            // Subdirectories are walked depth first, after all files of the current directory.
            _Export(dir);
         }
      }

      /// <summary>
      /// Creates the directory. On access denial it takes ownership of the parent, grants the
      /// current user full control on it and tries once more; a second failure propagates to the
      /// caller.
      /// </summary>
      private static void _CreateDirectoryFullControl(string path)
      {
         try
         {
            Directory.CreateDirectory(path);
         }
         catch (UnauthorizedAccessException)
         {
            // Try to elevate into taking permissions if initial did not succeed.

            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Taking ownership and changing permissions of directory '{0}' since access was initially denied.",
               Directory.GetParent(path).FullName);

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
               string parentPath = Directory.GetParent(path).FullName;

               // Temporarily install permissions to be able to delete files.

               DirectorySecurity dirSecurity1 = new DirectorySecurity();
               // Ownership is taken first because the owner can then change the access rules in
               // the next step.
               dirSecurity1.SetOwner(identity.User);
               Directory.SetAccessControl(parentPath, dirSecurity1);

               // The current rules are read back and one full-control allow rule for the current
               // user is added, so the parent's existing entries are kept.
               DirectorySecurity dirSecurity2 = Directory.GetAccessControl(parentPath);
               dirSecurity2.AddAccessRule(new FileSystemAccessRule(identity.User,
                  FileSystemRights.FullControl, AccessControlType.Allow));
               Directory.SetAccessControl(parentPath, dirSecurity2);

               // Create directory

               Directory.CreateDirectory(path);
            }
         }
      }

      /// <summary>
      /// Copies in 10240-byte chunks until the source position reaches its length, reporting each
      /// chunk's size to the current progress phase. Both files are opened with FileShare.None for
      /// the whole copy.
      /// </summary>
      private static void _ProgressCopy(string sSourcePath, string sDestinationPath)
      {
         sDestinationPath = Path.GetFullPath(sDestinationPath);
         using (LongFileStream sourceStream = LongFile.Open(sSourcePath, FileMode.Open, FileAccess.Read, FileShare.None))
         {
            using (LongFileStream destinationStream = LongFile.Open(sDestinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
               byte[] buffer = new byte[10240];
               while (sourceStream.Position < sourceStream.Length)
               {
                  // Only nRead bytes are written and reported. For example, a 25000-byte file
                  // typically goes in chunks of 10240, 10240 and 4520.
                  int nRead = sourceStream.Read(buffer, 0, buffer.Length);
                  _status.StartObject(nRead, sDestinationPath);
                  destinationStream.Write(buffer, 0, nRead);
               }
            }
         }
      }

      /// <summary>
      /// Uses the same ownership-and-full-control retry as for directories, applied to the
      /// destination file if it exists, or otherwise to its parent directory; a second failure
      /// propagates.
      /// </summary>
      private static void _ProgressCopyFullControl(string sSourcePath, string sDestinationPath)
      {
         try
         {
            _ProgressCopy(sSourcePath, sDestinationPath);
         }
         catch (UnauthorizedAccessException)
         {
            // Try to elevate into taking permissions if initial did not succeed

            bool bDestExists = File.Exists(sDestinationPath);

            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Taking ownership and changing permissions of '{0}' since access was initially denied.",
               bDestExists ? sDestinationPath : Path.GetDirectoryName(sDestinationPath));

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
               // Temporarily install permissions to be able to delete files

               FileSecurity fileSecurity1 = new FileSecurity();
               fileSecurity1.SetOwner(identity.User);
               if (bDestExists)
               {
                  File.SetAccessControl(sDestinationPath, fileSecurity1);
               }
               else
               {
                  File.SetAccessControl(Path.GetDirectoryName(sDestinationPath), fileSecurity1);
               }

               FileSecurity fileSecurity2 = bDestExists ? File.GetAccessControl(sDestinationPath)
                  : File.GetAccessControl(Path.GetDirectoryName(sDestinationPath));
               fileSecurity2.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
               if (bDestExists)
               {
                  File.SetAccessControl(sDestinationPath, fileSecurity2);
               }
               else
               {
                  File.SetAccessControl(Path.GetDirectoryName(sDestinationPath), fileSecurity2);
               }

               // Copy file

               _ProgressCopy(sSourcePath, sDestinationPath);
            }
         }
      }

      private static void _Export(VirtualKeyNode node)
      {
         // Resolves the real key for the node by walking up its parents, then writes its values
         // and subkeys.
         _Export(node, _CreateKeyIf(node));
      }

      private static void _Export(VirtualKeyNode node, RegistryKey key)
      {
         // Keys

         foreach (VirtualValueNode value in node.Items)
         {
            try
            {
               // Each value counts as one progress object within the phase started for its key.
               _status.StartObject(value.Name);

               object objectValue;
               RegistryValueKind valueKind = RegistryValueKind.Unknown;
               if (value.StringValue != null)
               {
                  // String, expandable-string and multi-string values have their path placeholders
                  // reverted; numeric and binary values are written unchanged.
                  objectValue = PathReplacer.RevertAllPath(value.StringValue, false);
                  valueKind = RegistryValueKind.String;
               }
               else if (value.ExpandStringValue != null)
               {
                  objectValue = PathReplacer.RevertAllPath(value.ExpandStringValue, false);
                  valueKind = RegistryValueKind.ExpandString;
               }
               else if (value.UInt32Value != null)
               {
                  // The unsigned values are cast to the signed types that SetValue takes for DWord
                  // and QWord; in an unchecked context the bits are kept, so 0xFFFFFFFF becomes
                  // -1.
                  objectValue = (int)value.UInt32Value.Value;
                  valueKind = RegistryValueKind.DWord;
               }
               else if (value.UInt64Value != null)
               {
                  objectValue = (long)value.UInt64Value.Value;
                  valueKind = RegistryValueKind.QWord;
               }
               else if (value.BlobValue != null)
               {
                  objectValue = value.BlobValue;
                  valueKind = RegistryValueKind.Binary;
               }
               else if (value.StringArrayValue != null)
               {
                  string[] arRetVal = new string[value.StringArrayValue.Length];
                  for (int i = 0; i < arRetVal.Length; i++)
                  {
                     arRetVal[i] = PathReplacer.RevertAllPath(value.StringArrayValue[i], false);
                  }
                  objectValue = arRetVal;
                  valueKind = RegistryValueKind.MultiString;
               }
               else
               {
                  LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                     "Unknown registry type: {0}", value.GetFullPath());
                  // This return leaves the whole method, so the remaining values and all subkeys
                  // of this node are not written.
                  return;
               }

               key.SetValue(value.Name, objectValue, valueKind);
            }
            catch (Exception e)
            {
               LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                  "Unable to export value '{0}': {1}", value.GetFullPath(), e);
            }
         }

         // Subkeys

         foreach (VirtualKeyNode subkey in node.Containers)
         {
            // The subkey's phase is sized by its own value count and starts before the recursive
            // call writes those values.
            _status.StartPhase(Resources.ExportRegistryStatus, subkey.Items.Count);
            try
            {
               // A failure while creating or exporting one subkey is logged and its siblings are
               // still processed.
               RegistryKey subKey = _CreateSubKeyFullControl(key, subkey.Name);
               _Export(subkey, subKey);
            }
            catch (Exception e)
            {
               LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                  "Unable to export key '{0}': {1}", subkey.GetFullPath(), e);
            }
         }
      }

      private static RegistryKey _CreateKeyIf(VirtualNode node)
      {
         if (node == null)
         {
            return null;
         }

         RegistryKey parentKey = _CreateKeyIf(node.Parent);
         if (parentKey == null)
         {
            switch (node.Name)
            {
               case "@HKLM@": return Registry.LocalMachine;
               case "@HKCU@": return Registry.CurrentUser;
               case "@HKCR@": return Registry.ClassesRoot;
               case "@HKU@": return Registry.Users;
               default: return null;
            }

         }
         else
         {
            return parentKey.CreateSubKey(node.Name);
         }
      }

      /// <summary>
      /// Creates the subkey. On access denial it takes ownership of the existing key, reopens it to
      /// add a full-control rule for the current user, then retries creation once.
      /// </summary>
      private static RegistryKey _CreateSubKeyFullControl(RegistryKey key, string subKey)
      {
         try
         {
            return key.CreateSubKey(subKey);
         }
         catch (UnauthorizedAccessException)
         {
            // Try to elevate into taking permissions if initial did not succeed

            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Taking ownership and changing permissions of registry key '{0}' since access was initially denied.",
               key.Name + "\\" + subKey);

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
               // Temporarily install permissions to be able to create key
               RegistryKey openKey = key.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                  RegistryRights.TakeOwnership);
               // A null result means the key does not exist, so there is nothing to take over and
               // the original denial is rethrown.
               if (openKey == null)
               {
                  throw;
               }
               RegistrySecurity registrySecurity1 = new RegistrySecurity();
               registrySecurity1.SetOwner(identity.User);
               openKey.SetAccessControl(registrySecurity1);
               // The key is closed and reopened because the handle opened with only TakeOwnership
               // rights cannot read or change the key's access rules.
               openKey.Close();
               openKey = key.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                  RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);

               RegistrySecurity registrySecurity2 = openKey.GetAccessControl();
               registrySecurity2.AddAccessRule(new RegistryAccessRule(identity.User,
                  RegistryRights.FullControl, AccessControlType.Allow));
               openKey.SetAccessControl(registrySecurity2);

               openKey.Close();

               // Retry key creation

               return key.CreateSubKey(subKey);
            }
         }
      }

      /// <summary>
      /// Writes the reverted value back into ev.Value, then merges it with the variable's current
      /// machine-level and user-level values.
      /// </summary>
      private static void _Export(EnvironmentVariableEx ev)
      {
         ev.Value = PathReplacer.RevertAllPath(ev.Value, false);
         try
         {
            string sLM = Environment.GetEnvironmentVariable(ev.Name, EnvironmentVariableTarget.Machine);
            string sCU = Environment.GetEnvironmentVariable(ev.Name, EnvironmentVariableTarget.User);
            // MergeValue receives each scope's current value, which is null when the variable is
            // not set there. A null or empty merge result leaves that scope untouched.
            string sLMnew = ev.MergeValue(sLM);
            string sCUnew = ev.MergeValue(sCU);
            if(!String.IsNullOrEmpty(sLMnew))
            {
               Environment.SetEnvironmentVariable(ev.Name, sLMnew, EnvironmentVariableTarget.Machine);
            }
            if (!String.IsNullOrEmpty(sCUnew))
            {
               Environment.SetEnvironmentVariable(ev.Name, sCUnew, EnvironmentVariableTarget.User);
            }
         }
         catch (Exception e)
         {
            LogManager.Current.Trace(LogManager.TraceLevel.Critical,
               "Unable to set environment variable '{0}' with value '{1}': {2}",
               ev.Name, ev.Value, e);
         }
      }

      #endregion Protected Methods

      #region Data Members

      /// <summary>
      /// Shared by the helper methods for the duration of one Export call, which sets both fields
      /// at its start.
      /// </summary>
      private static Configuration _config;
      private static Progress _status;

      #endregion Data Members
   }
}
