/*
 * Keeps an in-memory view of local image repositories, namely a list of ordinary repositories plus
 * one separate Xvm repository, read from a LocalExclusiveStorage, and answers lookups by
 * namespace, name, tag and hash. Every mutating method first calls LoadRepositories, which
 * replaces the in-memory state with freshly read data. It then changes that state and calls Store
 * before the storage is disposed. Read-only lookups use whatever the last Reload or mutating call
 * loaded. GetOneBestMatch chains the lookups: exact tag match, then tag or hash prefix match, then
 * a search of all hashes by the raw pattern, and finally a not-found message with fuzzy
 * suggestions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.XenoStream;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Xvm;
using Braretro.Cmd.Install;
using Braretro.Cmd.Properties;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Repository
{
    public class LocalRepositories
    {
        /// <summary>
        /// Both paths are handed to LocalExclusiveStorage; the all-users path is passed only when a
        /// caller asks to include all users, otherwise null is passed.
        /// </summary>
        readonly string _localRepoPath;
        readonly string _allUsersRepoPath;


        /// <summary>
        /// Non-Xvm repositories, replaced wholesale on every LoadRepositories; GetOrCreateRepo and
        /// _Delete change this list in place before it is stored.
        /// </summary>
        private List<LocalRepository> Images { get; set; }

        /// <summary>
        /// The single Xvm repository, kept apart from Images: GetRepo returns it whenever
        /// XvmImage.IsXvm matches, and only GetRepos(true) and GetImagesFromHash scan it alongside
        /// Images.
        /// </summary>
        private LocalRepository Xvm { get; set; }

        /// <summary>
        /// Assumes valid guid path
        /// </summary>
        /// <param name="localRepoPath"></param>
        public LocalRepositories(string localRepoPath, string allUsersRepoPath)
        {
            _localRepoPath = localRepoPath;
            _allUsersRepoPath = allUsersRepoPath;
            // Loads at construction with all-users data included, so lookups work without a
            // separate Reload call.
            Reload();
        }

        public void Reload(bool includeAllUsers = true)
        {
            // The storage is opened only to refresh Images and Xvm and is disposed at once without
            // calling Store, so nothing is written.
            using (LoadRepositories(includeAllUsers))
            {
            }
        }

        public void UpdateImage(Image img, Hash hash,
                                IEnumerable<string> streams,
                                DateTime created,
                                LocalRepositoryMeta meta,
                                DateTime? lastOnlineCheck = null,
                                bool pin = false)
        {
            // Only the local path is loaded here, so Store writes back state that was read from
            // the local repository alone.
            using (var store = LoadRepositories(false))
            {
                // A false pin is passed as null, which leaves an existing Pinned flag untouched
                // instead of clearing it; the previous hash returned by UpdateImagesState is
                // discarded.
                UpdateImagesState(img, hash, streams, created, meta, lastOnlineCheck,pin ? (bool?)true : null);
                store.Store(Images, Xvm);
            }
        }

        public void UpdateRepo(Namespace ns, Name name, bool? eulaAccpeted = null, DateTime? lastOnlineCheck = null)
        {
            using (var store = LoadRepositories(false))
            {
                var repo = GetRepo(ns, name);
                if (repo == null)
                {
                    repo = new LocalRepository(ns, name, new LocalRepositoryMeta());
                }

                // Null arguments keep the stored values, so a caller can change the EULA flag or
                // the check time independently.
                repo.AcceptedEula = eulaAccpeted ?? repo.AcceptedEula;
                repo.LastOnlineCheck = lastOnlineCheck ?? repo.LastOnlineCheck;

                store.Store(Images, Xvm);
            }
        }

        /// <summary>
        /// In contrast to GetExactMatch, this considers wildcards and hash prefixes when looking for a match
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public Return<LocalImage> GetBestMatch(Image img)
        {
            // Each candidate repository's tags are ordered newest-first and given to
            // ReleaseMatchingRules.ReleaseForTagAndHash, which picks at most one tag per
            // repository; repositories without a pick are dropped, and the rest are ordered by
            // that tag descending so the highest release comes first.
            var matching = FindBestMatching(img.Namespace, img.Name)			                            
                                    .Select(repo => new { repo, tagsLatestFirst = repo.Tags.OrderByDescending(t=>t.Created)})
                                    .Select(a => new { a, bestTag = ReleaseMatchingRules.ReleaseForTagAndHash(a.tagsLatestFirst, img.Tag, img.Hash) })
                                    .Where(a => a.bestTag != null)
                                    .OrderByDescending(a => a.bestTag.Tag)
                                    .Select(a => new LocalImage(img.Update(a.a.repo.Namespace, a.a.repo.Name, a.bestTag.Tag), a.bestTag, a.a.repo));

            // With a hash given, hits in more than one repository are ambiguous and fail with a
            // listing; without a hash the first, highest-tagged hit wins. The query is lazy, so
            // Count and FirstOrDefault each evaluate it again.
            if (img.Hash.IsSpecified && matching.Count() > 1)
            {
                var text = Resources.Generic_MultipleImageMatch;
                var matches = _MatchLines(matching, img.Hash.IsSpecified);
                return Return.Failed(text, img.PrintIdentifierFull, matches);
            }

            return Return.Success(matching.FirstOrDefault());
        }

        /// <summary>
        /// Unlike GetBestMatch(), this only matches exact tags and supports partial hashes at the end of the tag for debuggability sake
        /// e.g. mount app1#7f                   gets a match if there's a tag like myhash_7f in app1
        /// e.g. mount ns/app1:d161e#f76           gets a match if there's a tag like d161ee1388f76369657495b866c7836f1c965f95_f76
        ///                     
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public LocalImage GetExactMatch(Image img)
        {
            var exact = GetExactMatches(img);
            // Null is returned both when nothing matches and when several tags match, so callers
            // cannot tell an ambiguous pattern from a missing one.
            if (exact.Count() > 1)
            {
                return null;
            }
            return exact.SingleOrDefault();
        }

        /// <summary>
        /// Gets all the exact matches
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public IEnumerable<LocalImage> GetExactMatches(Image img)
        {
            var hash = img.Hash;            

            // GetRepo resolves Xvm names to the Xvm repository, so exact matching covers Xvm
            // images too.
            var repo = GetRepo(img.Namespace, img.Name);
            if (repo == null)
            {
                return Enumerable.Empty<LocalImage>();
            }
            // Tags without Meta are skipped, and each resulting image takes its tag from the
            // stored tag rather than from the pattern.
            return repo.FindExactTags(img.Tag, hash)
                       .Where(t => t.Meta != null)
                       .Select(t => new LocalImage(img.Update(img.Namespace,null,t.Tag,null),t, repo));
        }

        Return _FailIfMultipleMatches(IEnumerable<LocalImage> matching, Image searchPattern)
        {
            if (matching.Count() > 1)
            {
                // Hashes are printed when stripping them leaves duplicates or when the search
                // itself named a hash; e.g. app:1#ab and app:1#cd both reduce to app:1, giving 1
                // distinct against 2 matches, so the hashes are needed to tell them apart.
                bool includeHash = matching.Select(i => i.Source.Update(null,null,null,Hash.Unspecified)).Distinct().Count() < matching.Count() || searchPattern.Hash.IsSpecified;
                var text = Resources.Generic_MultipleImageMatch;
                var matches = _MatchLines(matching, includeHash);
                return Return.Failed(text, searchPattern.PrintIdentifierFull, matches);
            }

            return Return.Success();
        }

        string _MatchLines(IEnumerable<LocalImage> matches, bool includeHash)
        {
            // The printed hash is the stored LocalImage.Hash, not whatever hash the matched source
            // image carried.
            return _MatchLines(matches.Select(i=>i.Source.Update(null,null,null,i.Hash)), includeHash);
        }

        string _MatchLines(IEnumerable<Image> matches, bool includeHash)
        {
            // Entries are joined with no separator, so any break between lines must come from the
            // Generic_ImageNewline format.
            return String.Join("", matches.Select(i => String.Format(Resources.Generic_ImageNewline, i.PrintIdentifier(TagDisplay.Full, includeHash))));
        }       

        public Return<LocalImage> GetOneBestMatch(string pattern)
        {
            var parsed = Image.Parse(pattern);            
            if (parsed.IsFailure)
            {
                // On a parse failure no Image exists, so suggestions are computed from the raw
                // pattern text alone.
                return Return.Failed(SuggestNotFoundImage(pattern, null));
            }
            var searchPattern = parsed.Value;

            // An exact match wins outright; the looser searches below run only when it yields
            // nothing, including when it was ambiguous.
            var exact = GetExactMatch(searchPattern);
            if (exact!=null)
            {
                return exact;
            }

            var matching = GetBestMatches(searchPattern);
            var fail = _FailIfMultipleMatches(matching, searchPattern);
            if (fail.IsFailure)
            {
                return fail;
            }

            // The whole raw pattern, not the parsed one, is tried as a hash prefix when name and
            // tag matching found nothing.
            if (matching.Count() == 0)
            {
                matching = GetImageFromHashPrefix(pattern);
            }

            // Checked again because one hash prefix can match several stored hashes.
            fail = _FailIfMultipleMatches(matching, searchPattern);
            if (fail.IsFailure)
            {
                return fail;
            }

            // At most one element remains after the checks above, so SingleOrDefault cannot throw
            // here.
            var img = matching.SingleOrDefault();
            if (img != null)
            {
                return img;
            }

            else if (img == null)
            {
                // When the repository exists and has tags, the message lists its non-empty tags
                // highest first; otherwise it falls back to fuzzy suggestions.
                var tags = GetRepoTags(searchPattern.Namespace, searchPattern.Name);
                string msg;
                if (tags.Any())
                {
                    msg = String.Format(Resources.Generic_ImageNotFound1, searchPattern.PrintIdentifier(TagDisplay.Full, true), String.Join(", ", tags));
                }
                else
                {
                    msg = SuggestNotFoundImage(pattern, searchPattern);
                }
                return Return.Failed(msg);
            }

            return img;
        }

        string SuggestNotFoundImage(string pattern, Image imageOptional)
        {
            // Each image is compared in four forms (full identifier with trimmed tag and hash,
            // name with tag, namespace with name, bare name) so a typo in any of those shapes can
            // still produce a suggestion.
            var matcher = new LevenshteinDistanceMatcher<Image>(i => new string[] { i.PrintIdentifier(TagDisplay.Trimmed, true), i.PrintNameTag(TagDisplay.Trimmed), i.NamespaceAndName, i.Name });

            // Candidates come from Images only; the Xvm repository is not offered as a suggestion.
            IEnumerable<Image> all = GetImages();
            var alts = matcher.GetBestMatches(all, pattern);

            var imgText = imageOptional == null ? pattern : imageOptional.PrintIdentifier(TagDisplay.Full, true);
            // Hashes appear in the suggestions only when the parsed pattern itself carried one.
            var hasHash = imageOptional != null && imageOptional.Hash.IsSpecified;
            var msg = String.Format(Resources.Generic_ImageNotFound, imgText);
            if (alts.Count > 0)
            {
                var altMatches = _MatchLines(alts, hasHash);                
                msg += "\n" + String.Format(Resources.Images_DidYouMean1, altMatches);
            }
            return msg;
        }

        public IEnumerable<LocalImage> GetBestMatches(Image img)
        {
            // Two passes: the first keeps tags that match the requested tag exactly, or any tag
            // when only a hash was given; the second runs only if the first finds nothing and
            // accepts tags that start with the requested tag. Both passes require the requested
            // hash to prefix the stored hash, and both order by creation time, newest first.
            var found = FindBestMatching(img.Namespace, img.Name);
            var exactMatches = found.SelectMany(repo => repo.Tags, (repo, tag) => new { repo, tag })
                                              .Where(a =>
                                                     {                                                         
                                                         // This first pass keeps a tag only if its hash
                                                         // starts with the requested hash and the tag is
                                                         // equal to the requested one, or the tag is empty
                                                         // and a hash was given.
                                                         if (img.Hash.IsPrefixOf(a.tag.Meta.Hash))
                                                         {
                                                             if (a.tag.Tag.Equals(img.Tag) || ((img.Tag.IsEmpty && img.Hash.IsSpecified)))
                                                             {
                                                                 return true;
                                                             }
                                                         }
                                                         return false;
                                                     })                                              
                                              .OrderByDescending(a => a.tag.Created)
                                              .Select(a => new LocalImage(img.Update(a.repo.Namespace, a.repo.Name, a.tag.Tag), a.tag, a.repo));

            var matches = exactMatches;
            // The result is a lazy query: Count here and every later enumeration by callers run
            // the filtering again over the current Images.
            if (matches.Count() == 0)
            {
                matches = found.SelectMany(repo => repo.Tags, (repo, tag) => new { repo, tag })
                                          .Where(a => a.tag.Tag.StartsWith(img.Tag) && img.Hash.IsPrefixOf(a.tag.Meta.Hash))
                                          .OrderByDescending(a => a.tag.Created)
                                          .Select(a => new LocalImage(img.Update(a.repo.Namespace, a.repo.Name, a.tag.Tag), a.tag, a.repo));
            }
            return matches;
        }

        public List<LocalImage> GetImageFromHashPrefix(string hashPrefix)
        {
            var list = new List<LocalImage>();
			// Each distinct matching hash is tried once; it is skipped unless its svm file exists,
			// checked against the repository's AllUsers flag, or its stream directory is on disk.
			foreach(var kv in GetReposFromHashPrefix(hashPrefix))
			{
                var hash = kv.Key;
				if (!SvmStorage.Exists(hash,kv.Value.AllUsers) && !Streams.IsStreamDirOnDisk(hash))
                {
                    continue;
                }
                // The first image carrying that hash is resolved through GetExactMatch so the
                // result includes the stored tag data.
                var img = GetImagesFromHash(hash).FirstOrDefault();
				if (img!=null)
	    		{
					var localImage = GetExactMatch(img);								
			        list.Add(localImage);					 
				}                                   
            }
            return list;
        }


        IEnumerable<LocalRepository> FindBestMatching(Namespace ns, Name name)
        {
            // An exact namespace and name hit wins; with a global or unspecified namespace, every
            // repository with the given name is returned, or all repositories when no name is
            // given; any other namespace yields nothing.
            var match = GetRepo(ns, name);
            if (match!=null)
            {
                return new LocalRepository[] { match };
            }

            else if (ns.IsGlobalOrUnspecified)
            {
                return Images.Where(r =>!name.IsSpecified || r.Name.Equals(name));
            }            
            return Enumerable.Empty<LocalRepository>();
        }

        public bool Exists(Image img)
        {
            return GetExactMatches(img).Any();
        }

        public IEnumerable<Image> GetImages()
        {
            return Images.SelectMany(r => r.Tags, (r, t) => Image.Create(r.Namespace, r.Name, t.Tag));
        }

        public IEnumerable<LocalRepository> GetRepos(bool includeXvm = false)
        {
            // The Xvm repository is appended only on request, so default enumeration covers
            // ordinary images alone.
            return includeXvm ? Images.Concat(new[]{Xvm}) : Images;
        }

		/// <summary>Finds all repos by hash or partial hashes</summary>
		/// <returns>The repos from hash prefix.</returns>
		/// <param name="hashPrefix">Hash prefix.</param>
		Dictionary<Hash, LocalRepository> GetReposFromHashPrefix(string hashPrefix)
		{
		    // An empty prefix would match every tag, so it is rejected.
		    if (String.IsNullOrEmpty(hashPrefix))
	        {
				throw new ArgumentException("hashPrefix");
	        }

			var found = new Dictionary<Hash, LocalRepository>();
	        foreach (var r in Images)
	        {
	            foreach (var tag in r.Tags)
				{
					// The comparison is ordinal and ignores case, so the prefix "7F" matches a
					// stored hash starting with "7f".
					if (tag.Meta.Hash.StartsWith(hashPrefix, StringComparison.OrdinalIgnoreCase))
					{
						// A hash carried by several tags is kept once, mapped to the last repository seen.
						found[new Hash(tag.Meta.Hash)] = r;
					}
		        }
	        }

			return found;
		}
		/// <summary>Gets all images that are associated (by hash) with the given hash
		/// in all namespaces and repos
		/// E.g. If the given hash is free space, all xvms that have the free space hash
		/// will be returend e.g. win8.1/free_space:rtm , win8.0/free_space:RC, developer/free_space:tip etc.
		/// </summary>
		/// <returns>The image from hash.</returns>
		/// <param name="hash">Hash.</param>
		public List<Image> GetImagesFromHash(Hash hash)
        {            
            // Stored hashes are compared exactly against hash.ToString() across Images and Xvm, so
            // one hash can yield several images in different namespaces.
            var hashString = hash.ToString();
            var images = Images.Concat(new[]{Xvm}).SelectMany(r => r.Tags, (r, t) => new {r,t})
                       .Where(a=>a.t.Meta.Hash==hashString)
                       .Select(a=>Image.Create(a.r.Namespace,a.r.Name,a.t.Tag,hash));
            return images.ToList();
        }

        public IEnumerable<Release> GetRepoTags(string ns, string name)
        {
            var repo = GetRepo(ns, name);
            if (repo == null)
            {
                return new List<Release>();
            }
            // Tags with an empty release are omitted, and the rest are sorted descending.
            return repo
                .Tags
                .Select(t => t.Tag)
                .Where(t => !t.IsEmpty)
                .OrderByDescending(t => t);
        }

        public LocalRepository GetRepo(string ns, string name)
        {
            // The Xvm check comes first, so an Xvm namespace and name is never searched in Images;
            // other lookups ignore case and return the first hit.
            if (XvmImage.IsXvm(ns, name))
            {
                return Xvm;
            }

            return Images.FirstOrDefault(r => r.Namespace.CaseInsensitiveEquals(ns) && r.Name.CaseInsensitiveEquals(name));
        }

        // This function returns the Hash value the image tag associated with before the update
        Hash UpdateImagesState(Image img, 
                               Hash hash, 
                               IEnumerable<string> streams, 
                               DateTime created, 
                               LocalRepositoryMeta meta,
                               DateTime? lastOnlineCheck,
                               bool? pinned)
        {
            // The image's own hash must prefix the full hash being stored; e.g. an image hash "ab"
            // with a full hash "abcd…" passes, while "ac" throws.
            if (!img.Hash.IsPrefixOf(hash))
            {
                throw new ArgumentException(String.Format("The image hash and local stored hash miss match. " +
                                                          "That means the image with the given hash would be " +
                                                          "assiciated with the wrong hash." +
                                                          "Image: {0}, Image's hash {1}. Hash to update {2}.",img,img.Hash,hash));
            }

            var repo = GetOrCreateRepo(img, meta);
            var tags = repo.FindTagsByPrefix(img.Hash).Where(t => t.Tag.Equals(img.Tag));
            // Among tags with this tag and hash prefix, one whose stored hash equals the new hash
            // is preferred, otherwise the first; updating with a new hash therefore overwrites
            // that tag's hash rather than adding a second tag.
            var tag = tags.FirstOrDefault(t => t.Meta.Hash.Equals(hash.ToString())) ?? tags.FirstOrDefault();
            Hash retVal;
            if (tag == null)
            {
                tag = new LocalRepositoryTag(img.Tag);
                // Unspecified is returned when the tag is new; otherwise the hash it held before
                // this update is returned.
                retVal = Hash.Unspecified;
                repo.Tags.Add(tag);
            }
            else
            {
                retVal = new Hash(tag.Meta.Hash);
            }
            
            // Meta is replaced as a whole, so the previous streams list and creation time are
            // overwritten.
            tag.Meta = new LocalRepositoryTagMeta(hash.ToString(), streams, created);
            tag.LastOnlineCheck = lastOnlineCheck ?? tag.LastOnlineCheck;
            if (pinned.HasValue)
            {
                tag.Pinned = pinned.Value;
            }
            return retVal;
        }

        LocalRepository GetOrCreateRepo(Image img, LocalRepositoryMeta meta)
        {
            var repo = GetRepo(img.Namespace, img.Name);
            if (repo == null)
            {
                // A new Xvm repository takes the single Xvm slot; any other new repository is
                // appended to Images.
                repo = new LocalRepository(img.Namespace, img.Name, meta);
                if (XvmImage.IsXvm(img))
                {
                    Xvm = repo;
                }
                else
                {
                    Images.Add(repo);
                }
            }
            // The repository's Meta is always overwritten, even for an existing repository, and a
            // null meta resets it to a fresh default.
            if (meta == null)
            {
                repo.Meta = new LocalRepositoryMeta();
            }
            else
            {
                repo.Meta = meta;
            }
            return repo;
        }

        bool _Delete(Image img)
        {
            var repo = GetRepo(img.Namespace, img.Name);
            var deleted = false;
            if (repo == null)
            {
                return false;
            }
            // Only the first tag with an equal tag is removed, and only if no hash was given or
            // the given hash prefixes the stored one; the loop stops after one removal.
            for (int i = 0; i < repo.Tags.Count; i++)
            {
                var hash = new Hash(repo.Tags[i].Meta.Hash);
                if (repo.Tags[i].Tag.Equals(img.Tag))
                {
                    if (!img.Hash.IsSpecified || img.Hash.IsPrefixOf(hash))
                    {
                        repo.Tags.RemoveAt(i);
                        deleted = true;
                        break;
                    }
                }
            }

            // A repository left with no tags is removed from Images, and the result then reports
            // whether that removal happened.
            if (repo.Tags.Count == 0)
            {
                deleted = Images.Remove(repo);
            }
            return deleted;
        }

        /// <summary>
        /// Deletes the image from the database
        /// </summary>
        /// <param name="img">An exact search pattern such that no patterns or defaults will be filled out from the current work dir</param>
        public void Delete(Image img, bool includeAllUsers = false)
        {
            using (var store = LoadRepositories(includeAllUsers))
            {
                // The result of _Delete is ignored; Store runs whether or not anything was
                // removed.
                _Delete(img);
                store.Store(Images, Xvm);
            }
        }

        public void Delete(IEnumerable<Image> images, bool includeAllUsers)
        {
            using (var store = LoadRepositories(includeAllUsers))
            {
                // All removals are applied in memory and written by a single Store call.
                foreach (var img in images)
                {
                    _Delete(img);
                }
                store.Store(Images, Xvm);
            }
        }

        public void ImportSvm(string svmFileName, Hash hash, Image image, LocalRepositoryMeta meta)
        {
            // The file's location is derived from the hash, and an existing file is left in place,
            // so importing the same content twice copies it only once.
            var file = SvmStorage.GetPath(hash);            
            LongFile.CreateDirectory(LongFile.GetDirectoryName(file), true);

            if (!LongFile.FileExists(file))
            {
                LongFile.CopyFile(svmFileName, file, false);
            }
            var createTimeUtc = DateTime.UtcNow;

            // An existing exact match keeps its original creation time; this lookup uses the state
            // loaded before UpdateImage reloads.
            var existingLocalImage = GetExactMatch(image);
            if (existingLocalImage != null)
            {
                createTimeUtc = existingLocalImage.Created;
            }
            if (meta == null)
            {
                meta = new LocalRepositoryMeta();
            }
            // FileExtensions is overwritten with the registration entries for this hash, whatever
            // the caller's meta held.
            meta.FileExtensions = Extensions.GetRegistrationEntries(new[] {hash}).ToArray();            
            // UpdateImage reloads only the local repository and stores the result.
            UpdateImage(image, hash, new List<string>(), createTimeUtc, meta);          
        }

        public void ImportMeta(Image img, bool includeAllUsers = false)
        {
            // A hash is required because the svm file is located by hash before anything is
            // written.
            if (!img.Hash.IsSpecified)
            {
                throw new ArgumentException("Image needs a hash specified");
            }

            if (!SvmStorage.Exists(img.Hash))
            {
                throw new FileNotFoundException("Image not found at " + SvmStorage.GetPath(img.Hash));
            }
            
            //Image already present
            if (GetExactMatch(img) != null)
            {
                return;
            }

            using(var store = LoadRepositories(includeAllUsers))
            {                
                // A fresh LocalRepositoryMeta is passed, so an existing repository's Meta is reset
                // here.
                var repo = GetOrCreateRepo(img, new LocalRepositoryMeta());
                var tag = new LocalRepositoryTag(img.Tag);
                tag.LastOnlineCheck = DateTime.UtcNow;
                tag.Meta = new LocalRepositoryTagMeta(img.Hash.ToString(false), Enumerable.Empty<string>(), DateTime.UtcNow);
                repo.Tags.Add(tag);
                store.Store(Images, Xvm);
            }
        }

        /// <summary>
        /// Each call replaces Xvm and Images with data read from storage, discarding unsaved
        /// in-memory changes. The caller owns the returned storage and must dispose it, and changes
        /// persist only through Store.
        /// </summary>
        private LocalExclusiveStorage LoadRepositories(bool includeAllUsers)
        {
            LocalExclusiveStorage store;
            if (includeAllUsers)
            {
                store = new LocalExclusiveStorage(_localRepoPath, _allUsersRepoPath);
            }
            else
            {

                store = new LocalExclusiveStorage(_localRepoPath, null);
            }
            Xvm = store.LoadXvms();

            Images = store.LoadImages().ToList();
            
            return store;
        }
    }
}
