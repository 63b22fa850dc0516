using Braretro.Common;

namespace TelvoVex.Common
{
   using System;
   using System.IO;
   using System.Runtime.Serialization;
   using System.Runtime.Serialization.Json;
   using Braretro.Cmd;
   using TelvoVex.Common.Logging;
   using PelvaZa.Config;

   /// <summary>
   /// Logic for determining when a project needs to be built ("Out of date") and when
   /// it can be skipped as an optimization.
   /// 
   /// IMPORTANT: This is _NOT_ a security measure - the user can always build a project
   /// by an external means if they really want to, so the protection here against
   /// circumvention is not high at all.
   /// </summary>
   public class BuildInfo
   {
      public const string FileName = ".buildinfo.json";

      public static bool ShouldBuild(Configuration config)
      {
         // Unsaved edits count first, since the hashes below only see what is on disk.
         if (config.Changed)
         {
            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Build required since config has unsaved changes.");
            return true;
         }

         // Without an output there is nothing to compare, so no data file is read.
         if (!File.Exists(config.CalculatedOutputFilePath))
         {
            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Build required since output file does not exist.");
            return true;
         }

         string buildInfoFile = Path.Combine(config.BasePath, BuildInfo.FileName);

         // A missing record file means no successful build was recorded for this project.
         if (!File.Exists(buildInfoFile))
         {
            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Build required since last build data not found.");
            return true;
         }

         // Any failure while reading or hashing falls through to the catch and forces a build, so
         // a corrupt record never skips one.
         try
         {
            // Read data file

            BuildInfoData buildInfoData;
            using (FileStream stream = File.OpenRead(buildInfoFile))
            {
               DataContractJsonSerializer serializer =
                  new DataContractJsonSerializer(typeof(BuildInfoData));
               buildInfoData = (BuildInfoData)serializer.ReadObject(stream);
            }

            // Calculate hashes for current files

            string currentOutputHash =
               Util.GetHash(config.CalculatedOutputFilePath);

            string currentConfigFileHash =
               Util.GetHash(config.Filename);

            // Both hashes must match; a change to either the output or the config file forces a
            // rebuild.
            if (buildInfoData.OutputHash != currentOutputHash ||
               buildInfoData.ConfigHash != currentConfigFileHash)
            {
               // The stored hashes for output and config file do not match the actual files on disk.
               // this is a guarantee that the saved setting do not match the actual state
               // (in most cases, the state is less recent than when the build was run)

               LogManager.Current.Trace(LogManager.TraceLevel.Info,
                  "Build required since stored hashes do not match currently existing files on disk.");
               return true;
            }

            // LastBuildTime is stored in UTC and _GetDirLastWrite returns UTC, so the comparison
            // needs no time zone conversion.
            if (Directory.Exists(config.FilesRootPath) &&
               DateTime.Compare(buildInfoData.LastBuildTime, _GetDirLastWrite(config.FilesRootPath)) < 0)
            {
               // The last write inside the "Files" directory of the project root has occurred after the last build time

               LogManager.Current.Trace(LogManager.TraceLevel.Info,
                  "Build required since project's Files directory has writes more recent than last build time.");
               return true;
            }
         }
         catch (Exception e)
         {
            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Exception while checking last build data: {0}", e);
            return true;
         }

         return false;
      }

      /// <summary>
      /// Records hashes of the output and config file as they are right now, so call this only
      /// after a build has finished writing its output.
      /// </summary>
      public static void Write(Configuration config)
      {
         try
         {
            string buildInfoFile = Path.Combine(config.BasePath, BuildInfo.FileName);
            // OpenOrCreate does not truncate, so a shorter JSON than the old file leaves old
            // trailing bytes in place.
            using (FileStream stream = new FileStream(buildInfoFile,
               FileMode.OpenOrCreate, FileAccess.Write))
            {
               BuildInfoData data = new BuildInfoData()
               {
                  LastBuildTime = DateTime.UtcNow,
                  OutputHash = Util.GetHash(config.CalculatedOutputFilePath),
                  ConfigHash = Util.GetHash(config.Filename),
               };

               DataContractJsonSerializer serializer =
                  new DataContractJsonSerializer(typeof(BuildInfoData));
               serializer.WriteObject(stream, data);
            }

            // Mark hidden to keep project directory clean from unnecessary files

            File.SetAttributes(buildInfoFile, File.GetAttributes(buildInfoFile) |
               System.IO.FileAttributes.Hidden);
         }
         catch (Exception e)
         {
            // A failure is only logged; the next ShouldBuild then finds no or an unreadable record
            // and builds again.
            LogManager.Current.Trace(LogManager.TraceLevel.Info,
               "Exception while writing last build data: {0}", e);
         }
      }

      #region Auxiliary

      /// <summary>
      /// Obtain last write time of any object in the directory and its tree
      /// </summary>
      private static DateTime _GetDirLastWrite(string path)
      {
         DateTime dtLastWrite = Directory.GetLastWriteTimeUtc(path);

         // Go through directories

         foreach (string subdir in Directory.GetDirectories(path))
         {
            // Recurses into every subdirectory; the newest time anywhere in the tree wins.
            DateTime dtLocalLastWrite = _GetDirLastWrite(subdir);
            if (DateTime.Compare(dtLastWrite, dtLocalLastWrite) < 0)
            {
               dtLastWrite = dtLocalLastWrite;
            }
         }

         // Go through files, since an edit in place leaves the directory's time unchanged

         foreach (string file in Directory.GetFiles(path))
         {
            DateTime dtFileLastWrite = File.GetLastWriteTimeUtc(file);
            if (DateTime.Compare(dtLastWrite, dtFileLastWrite) < 0)
            {
               dtLastWrite = dtFileLastWrite;
            }
         }

         return dtLastWrite;
      }

      /// <summary>
      /// Field names are the JSON keys, so renaming them makes existing record files unreadable and
      /// forces one rebuild.
      /// </summary>
      [DataContract]
      private class BuildInfoData
      {
         [DataMember]
         public DateTime LastBuildTime;
         [DataMember]
         public string OutputHash;
         [DataMember]
         public string ConfigHash;
      }

      #endregion Auxiliary
   }
}
