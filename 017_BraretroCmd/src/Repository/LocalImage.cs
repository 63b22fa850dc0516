/*
 * Wraps a locally stored repository tag as a resolved image. Hash, streams and creation time come
 * from the tag's metadata, and the size comes from the SVM file on disk.
 */
using System;
using System.Collections.Generic;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Repository
{
    public class LocalImage : ResolvedImage
    {
        private readonly LocalRepositoryTag _lrt;
        private readonly LocalRepository _repo;
        public LocalRepositoryMeta RepoMeta { get { return _repo.Meta; } }
        public bool AllUsers { get { return _repo.AllUsers; } }

        public DateTime ResolveTimeOrMin { get { return _resolveTime.Value; } }

        public LocalImage(Image source, LocalRepositoryTag lrt, LocalRepository repo)
            : base(source,
                new Hash(lrt.Meta.Hash),
                lrt.Meta.Streams ?? new List<string>(),
                lrt.Meta.Created,
                ImageSize(lrt, repo),
                new Dictionary<Hash, long>())
        {
            // An untagged source takes its resolve time from the repository's last online check; a
            // tagged one takes it from that tag's check.
            _resolveTime = source.Root.Tag.IsEmpty ? repo.LastOnlineCheck : lrt.LastOnlineCheck;
            _lrt = lrt;
            _repo = repo;
        }

        private static long ImageSize(LocalRepositoryTag lrt, LocalRepository repo)
        {
            var path = SvmStorage.GetSvmPath(lrt.Hash, repo.AllUsers);
            // A missing SVM file gives size 0 rather than an error.
            return LongFile.FileExists(path.FilePath) ? LongFile.GetFileSize(path.FilePath) : 0;
        }

        public LocalImage Update(Image source)
        {
            return new LocalImage(source, _lrt, _repo);
        }
    }
}
