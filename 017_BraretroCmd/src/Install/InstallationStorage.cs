/*
 * Keeps the list of installed items for one install directory as JSON in that directory's
 * install.json. The constructor creates the directory and a GlobalMutex with a 20-second timeout,
 * and Dispose disposes the mutex. Read returns an empty list when the file is missing, empty or
 * unreadable. ReadDictionary keys that list by InstallName. Write replaces the whole file with the
 * dictionary's values. InstalledItem and InstalledService are the data-contract shapes that go
 * into the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa;

namespace Braretro.Cmd.Install
{
    public class InstallationStorage : IDisposable
    {
        private readonly GlobalMutex _mutex;
        private readonly string _path;

        public InstallationStorage(string installDir)
        {
            // Every instance passes the same mutex name, whichever install directory it serves.
            _mutex = new GlobalMutex(TimeSpan.FromSeconds(20), "braretro-cmd-installation-storage-mutex");
            // The directory is created here so that Write's OpenOrCreate can create install.json
            // later.
            LongFile.CreateDirectory(installDir);
            _path = Path.Combine(installDir, "install.json");
        }

        public void Dispose()
        {
            _mutex.Dispose();
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes '_'. For example, "x:y" becomes
        /// "x_y". The result is a folder under the per-user or all-users installation storage
        /// directory.
        /// </summary>
        public static string GetInstallationDir(string registrationId, bool allusers)
        {
            // Registration id contains characters that are invalid in a filename
            foreach (char invalidFilenameChar in Path.GetInvalidFileNameChars())
            {
                registrationId = registrationId.Replace(invalidFilenameChar, '_');
            }

            return Path.Combine(Paths.Current.InstallationStorageDir(allusers), registrationId);
        }

        public List<InstalledItem> Read()
        {
            if (LongFile.FileExists(_path))
            {
                // FileShare.None makes any other attempt to open the file fail while this stream
                // is open.
                using (FileStream stream = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // A zero-length file is not parsed and falls through to the empty list.
                    if (stream.Length > 0)
                    {
                        try
                        {
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<InstalledItem>));
                            return (List<InstalledItem>)serializer.ReadObject(stream);
                        }
                        catch (Exception err)
                        {
                            // A parse failure is only logged, and the caller gets an empty list,
                            // so the next Write overwrites the unreadable content.
                            LogManager.Current.Trace(LogManager.TraceLevel.Low, "Exception while deserializing installed items: {0}", err);
                            // We should fallback to the code below and just write the items...
                        }
                    }
                }
            }
            return new List<InstalledItem>();
        }

        /// <summary>
        /// A null comparer gives the dictionary's default, case-sensitive string comparison.
        /// </summary>
        public Dictionary<string, InstalledItem> ReadDictionary(System.StringComparer comparer = null)
        {
            Dictionary<string, InstalledItem> inst;
            if (comparer == null)
            {
                inst = new Dictionary<string, InstalledItem>();
            }
            else
            {
                inst = new Dictionary<string, InstalledItem>(comparer);
            }
            foreach (InstalledItem item in Read())
            {
                // Add throws on a duplicate InstallName, including a duplicate under the chosen
                // comparer, and on a null InstallName.
                inst.Add(item.InstallName, item);
            }
            return inst;
        }

        public void Write(Dictionary<string, InstalledItem> installed)
        {
            using (FileStream stream = File.Open(_path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                using (var ms = new MemoryStream())
                {
                    // Write serializes an array while Read deserializes a List; both are a JSON
                    // array, so the file round-trips.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(InstalledItem[]));
                    serializer.WriteObject(ms, installed.Values.ToArray());
                    // OpenOrCreate does not truncate, so the length is reset to zero here.
                    // Otherwise a shorter new document would leave old bytes at the end.
                    // Serialization into the memory stream happens first, so a serialization
                    // failure leaves the file untouched.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.SetLength(0);
                    stream.Write(ms.ToArray(), 0, (int)ms.Length);
                }
            }
        }
    }

    /// <summary>
    /// Only members marked DataMember are stored, private fields included, under the JSON names
    /// given.
    /// </summary>
    [DataContract]
    public class InstalledItem
    {
        [DataMember(Name = "installName")]
        public string InstallName;

        /// <summary>
        /// Images are stored as their PrintIdentifierFull strings and parsed back by the Images
        /// getter.
        /// </summary>
        [DataMember(Name = "images")]
        private string[] _images;

        [DataMember(Name = "services")]
        private InstalledService[] _services;

        [DataMember(Name = "subscriptionId")]
        private string _subscriptionId;

        /// <summary>InstallState's hash of what the item was installed with.</summary>
        [DataMember(Name = "stateHash")]
        public string StateHash;

        /// <summary>
        /// Needed for the serializer and for callers that fill the public fields directly.
        /// </summary>
        public InstalledItem() { }

        public InstalledItem(string installName, List<Images.Image> images, InstalledService[] services)
        {
            this.InstallName = installName;
            // The list is converted to identifier strings at construction, so later changes to the
            // caller's list are not seen.
            _images = images.Select(i => i.PrintIdentifierFull).ToArray();
            _services = services;
        }

        /// <summary>
        /// Each get parses the stored strings into a new list, so edits to the returned list are
        /// not stored.
        /// </summary>
        public List<Images.Image> Images
        {
            get
            {
                if (_images == null)
                {
                    // Null, not an empty list, when no images were stored or deserialized.
                    return null;
                }
                else
                {
                    return _images.Select(n => { return Braretro.Cmd.Images.Image.FromString(n); }).ToList();
                }
            }
        }

        /// <summary>
        /// A null array, for example when the JSON has no "services", is replaced with an empty
        /// array on first read.
        /// </summary>
        public InstalledService[] Services { get { if (_services == null) _services = new InstalledService[0]; return _services; } set { _services = value; } }

        public Subscriptions.SubscriptionId SubscriptionId
        {
            // A new SubscriptionId is built from the stored string on every read, even when that
            // string is null.
            get { return new Subscriptions.SubscriptionId(_subscriptionId); }
            set { _subscriptionId = value.ToString(); }
        }
    }

    /// <summary>
    /// Carries only the service name, as "name" in the JSON.
    /// </summary>
    [DataContract]
    public class InstalledService
    {
        [DataMember(Name = "name")]
        public string Name;

        public InstalledService() { }
        public InstalledService(string name) { Name = name; }
    }
}
