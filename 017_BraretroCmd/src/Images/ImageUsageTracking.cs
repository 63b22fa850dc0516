/*
 * Records, per image hash, when an image was last used and under which namespace and name, and
 * keeps these records in "image-usage.json" under the local repository root. The constructor loads
 * the file into a dictionary keyed by hash. Touch overwrites entries in memory, and Save rewrites
 * the whole file from that dictionary. The static TouchImages methods run the load, touch and save
 * sequence in one call and log any exception instead of throwing. LastUsedImages and
 * LastUsedByHash read only the in-memory dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


namespace Braretro.Cmd.Images
{
    public class ImageUsageTracking
    {
        /// <summary>
        /// JSON record for one hash. The hash is stored as a string under "image" and turned back
        /// into a Hash key when loaded.
        /// </summary>
        [DataContract]
        private class StorableImageUsed
        {
            /// <summary>
            /// Private, so JSON carries the time as round-trip "o" text. On read it is parsed and
            /// converted to UTC, and Touch stores UtcNow, so LastUsed values are compared in UTC.
            /// </summary>
            [DataMember(Name = "lastuse")]
            private string _formattedLastUsedTime
            {
                get { return LastUsed.ToString("o", CultureInfo.InvariantCulture); }
                set { LastUsed = DateTime.Parse(value).ToUniversalTime(); }
            }

            public DateTime LastUsed { get; set; }


            private RepoName _lastUsedImageName = new RepoName();
            
            /// <summary>
            /// DataContractJsonSerializer does not run constructors or field initializers when it
            /// reads, so the backing field can be null after loading. The getter then hands out a
            /// fresh empty RepoName instead.
            /// </summary>
            [DataMember(Name = "lastImageName")]
            public RepoName LastUsedImageName
            {
                get { return this._lastUsedImageName == null ? new RepoName() : this._lastUsedImageName; } 
                set { this._lastUsedImageName = value; }
            }            

            [DataMember(Name = "image")]
            public string Hash { get; set; }

            public StorableImageUsed()
            {
                LastUsedImageName = new RepoName();
            }

            public StorableImageUsed(string hash, DateTime lastUsed, RepoName name)
            {
                LastUsed = lastUsed;
                Hash = hash;
                LastUsedImageName = name;                
            }

            public override string ToString()
            {                
                return String.Format("{0} {1} {2}", LastUsedImageName, Hash, LastUsed);
            }
        }

        [DataContract]
        private class RepoName 
        { 
            public RepoName() 
            {
                Namespace = "";
                Name = "";
            }

            public RepoName(Namespace ns, Name name)
            {
                Namespace = (string)ns;
                Name = (string)name;
            }

            [DataMember(Name = "namespace")]
            public string Namespace { get; set; }
            
            [DataMember(Name = "name")]
            public string Name { get; set; }

            /// <summary>
            /// Gives "name" when the namespace is null or empty, otherwise "namespace/name".
            /// LastUsedImages shows this text.
            /// </summary>
            public override string ToString()
            {
                if (String.IsNullOrEmpty(Namespace))
                    return Name;
                return Namespace + "/" + Name;
            }


        }

        private const string _trackingFile = "image-usage.json";
        private readonly string _path;        

        public class ImageUsed
        {
            private readonly DateTime _lastUsed;
            private readonly Hash _hash;
            private readonly string _lastRepoName;

            public ImageUsed(Hash hash, DateTime lastUsed, string lastRepoName)
            {
                _lastUsed = lastUsed;
                _lastRepoName = lastRepoName;
                _hash = hash;
            }

            public DateTime LastUsed
            {
                get { return _lastUsed; }
            }

            public Hash Hash
            {
                get { return _hash; }
            }

            public string LastUsedName
            {
                get { return _lastRepoName; }
            }
        }

        /// <summary>
        /// Opens the file with OpenOrCreate and closes it at once, so the file exists afterwards
        /// and existing contents are kept. Returns the full path.
        /// </summary>
        public static string CreateTrackingFileIf(string localRepoRootDir)
        {
            var trackingFile = Path.Combine(localRepoRootDir, _trackingFile);
            using (File.Open(trackingFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read)) { }
            return trackingFile;
        }

        /// <summary>
        /// Converts each downloaded record through Image.Create, so the hash it carries is what
        /// Touch checks and stores.
        /// </summary>
        public static void TouchImages(IEnumerable<DownloadedImage> images) 
        {
            TouchImages(images.Select(d => Image.Create((Namespace)d.Namespace, d.Name, d.Release, d.Hash)));
        }

        /// <summary>
        /// Every exception from loading, touching or saving is logged and swallowed, so the caller
        /// is never interrupted by tracking failures.
        /// </summary>
        public static void TouchImages(IEnumerable<Image> images)
        {
            try
            {
                var tracker = new ImageUsageTracking();
                tracker.Touch(images);
                tracker.Save();
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception in ImageUsageManager worker thread: {0}", ex);
            }
        }

        private readonly IDictionary<Hash, StorableImageUsed> _imageUsedLastTime = 
            new Dictionary<Hash, StorableImageUsed>();

        /// <summary>
        /// The path comes from Paths.Current when the object is built. Records already on disk are
        /// loaded here so that Save, which rewrites the file, keeps them.
        /// </summary>
        public ImageUsageTracking()
        {
            _path = Path.Combine(Paths.Current.LocalRepoRootDir, _trackingFile);
            _imageUsedLastTime = LoadFromFile(_path);
        }

        /// <summary>
        /// Throws on the first image without a hash. Images before it in the sequence are already
        /// updated in memory.
        /// </summary>
        public void Touch(IEnumerable<Image> images)
        {
            foreach (var image in images)
            {
                if (!image.Hash.IsSpecified)
                    throw new ArgumentException("Image specified without a hash defined");
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Touched image {0}", image.Hash);
                var repoName = new RepoName(image.Namespace, image.Name);
                var imageUsed = new StorableImageUsed(image.Hash.ToString(), DateTime.UtcNow, repoName);                
                // One record per hash: the latest touch replaces both the time and the recorded
                // namespace and name.
                _imageUsedLastTime[image.Hash] = imageUsed; // Overwrite any prior entries
            }
        }

        /// <summary>
        /// Truncates and rewrites the file with every in-memory record as a JSON array, which
        /// ReadJson reads back as a List.
        /// </summary>
        public void Save()
        {
            var serializer = new DataContractJsonSerializer(typeof(IEnumerable<StorableImageUsed>));
            var recordsToStore = _imageUsedLastTime.Values;
            using (var file = FileExt.RetryingCreate(_path))
            {
                serializer.WriteObject(file, recordsToStore);
            }
        }

        /// <summary>
        /// A missing file gives an empty dictionary. Duplicate hash entries in the file would make
        /// ToDictionary throw, and that exception leaves the constructor.
        /// </summary>
        private static IDictionary<Hash, StorableImageUsed> LoadFromFile(string pathToFile)
        {
            return LongFile.FileExists(pathToFile)
                    ? ReadJson(pathToFile).ToDictionary(d => new Hash(d.Hash), d => d)
                    : new Dictionary<Hash,StorableImageUsed>();
        }

        /// <summary>
        /// XML, IO and serialization errors are logged and give an empty sequence. The next Save
        /// then overwrites the unreadable file, so its old records are lost.
        /// </summary>
        private static IEnumerable<StorableImageUsed> ReadJson(string pathToFile)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(List<StorableImageUsed>));
                IEnumerable<StorableImageUsed> records;
                using (var file = FileExt.RetryingOpenRead(pathToFile)) 
                {
                    records = (List<StorableImageUsed>)serializer.ReadObject(file);
                }
                return records;
            }
            catch (System.Xml.XmlException e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to load file {0}. Will use default values. Data will be lost. Exception {1} {2}", pathToFile, e.Message, e.StackTrace);
                return Enumerable.Empty<StorableImageUsed>();
            }
            catch (IOException e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to load file {0}. Will use default values. Data will be lost. Exception {1} {2}", pathToFile, e.Message, e.StackTrace);
                return Enumerable.Empty<StorableImageUsed>();
            }
            catch (SerializationException e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to load file {0}. Will use default values. Data will be lost. Exception {1} {2}", pathToFile, e.Message, e.StackTrace);
                return Enumerable.Empty<StorableImageUsed>();
            }
        }

        /// <summary>
        /// Leaves out records whose stored name is exactly "xvm", orders the rest newest first, and
        /// keeps at most the given number. A value of zero gives an empty list.
        /// </summary>
        public ICollection<ImageUsed> LastUsedImages(int amount)
        {
            return _imageUsedLastTime.Where( i => i.Value.LastUsedImageName.Name != "xvm" ).OrderByDescending(i => i.Value.LastUsed).Select(
                (i) => new ImageUsed(i.Key, i.Value.LastUsed, i.Value.LastUsedImageName.ToString())
            ).Take(amount).ToList();
        }

        /// <summary>
        /// Copies into a new dictionary, so callers can change the result without touching the
        /// tracker's state.
        /// </summary>
        public Dictionary<Hash, DateTime> LastUsedByHash()
        {
            var dict = new Dictionary<Hash, DateTime> ();
            foreach (var x in _imageUsedLastTime)
            {
                dict.Add(x.Key, x.Value.LastUsed);
            }
            return dict;
        }
    }
}
