/*
 * Builds a sorted list of file-tree changes by comparing sandbox trees against a set of already
 * known items, and hands each one to a caller's callback. Deletion markers are gathered from one
 * set of search roots and present leaves and folders from another, each root opened as a Tree
 * through TreeFactory. Items are classified against _existingItems: a deletion marker counts only
 * if the item is known, and a present item is Added when unknown and Changed otherwise. Paths are
 * normalized only for sorting and output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Cmd.Commands.Diff
{
    class DiffProcessor
    {
        public delegate bool ProcessCallback(Change change);

        private TreeType _tree;
        private string[] _deletedSearchPaths;
        private string[] _changedSearchPaths;
        private HashSet<string> _existingItems;
        private Func<string, string> _pathNormalizer;

        public DiffProcessor(TreeType tree, string[] deletedSearchPaths, string[] changedSearchPaths, HashSet<string> existingItems, Func<string, string> pathNormalizer)
        {
            _tree = tree;
            _deletedSearchPaths = deletedSearchPaths;
            _changedSearchPaths = changedSearchPaths;
            _existingItems = existingItems;
            _pathNormalizer = pathNormalizer;
        }

        /// <summary>
        /// OrderBy buffers the whole sequence, so every tree is walked before the first callback
        /// runs; it is stable, so for equal normalized paths deleted entries stay ahead of changed
        /// ones. Distinct then drops pairs identical in both path and type, such as the same file
        /// found under two search roots, but keeps one path reported with two different types.
        /// Returning false from the callback stops at once and makes Process return false.
        /// </summary>
        public bool Process(ProcessCallback callback, string path = "")
        {
            foreach (var kvp in GetChangedItems(path).OrderBy(x => _pathNormalizer(x.Key)).Distinct())
            {
                if (!callback(new Change(kvp.Value, _pathNormalizer(kvp.Key))))
                {
                    return false;
                }
            }

            return true;
        }

        public IEnumerable<KeyValuePair<string, ChangeType>> GetChangedItems(string path)
        {
            foreach (var kvp in _GetDeletedItems(path))
            {
                yield return kvp;
            }

            foreach (var kvp in _GetChangedItems(path))
            {
                yield return kvp;
            }
        }

        private KeyValuePair<string, ChangeType> _MakeItem(string path, ChangeType changeType)
        {
            return new KeyValuePair<string, ChangeType>(path, changeType);
        }

        private IEnumerable<KeyValuePair<string, ChangeType>> _GetDeletedItems(string path)
        {
            foreach (var searchPath in _deletedSearchPaths)
            {
                Tree tree = TreeFactory.CreateTree(_tree, searchPath);
                foreach (var kvp in _GetDeletedItemsFromPath(tree, path))
                {
                    yield return kvp;
                }
            }
        }

        private IEnumerable<KeyValuePair<string, ChangeType>> _GetDeletedItemsFromPath(Tree tree, string path)
        {
            foreach (var item in tree.GetDeletedItems(path))
            {
                if (_existingItems.Contains(item))
                {
                    yield return _MakeItem(item, ChangeType.Deleted);
                }
            }

            // Each sub-node path is fed back in as the next path, walking the whole subtree depth
            // first.
            foreach (var item in tree.GetSubNodes(path))
            {
                foreach (var kvp in _GetDeletedItemsFromPath(tree, item))
                {
                    yield return kvp;
                }
            }
        }

        private IEnumerable<KeyValuePair<string, ChangeType>> _GetChangedItems(string path)
        {
            foreach (var searchPath in _changedSearchPaths)
            {
                Tree tree = TreeFactory.CreateTree(_tree, searchPath);
                foreach (var kvp in _GetChangedItemsFromPath(tree, path))
                {
                    yield return kvp;
                }
            }
        }

        private IEnumerable<KeyValuePair<string, ChangeType>> _GetChangedItemsFromPath(Tree tree, string path)
        {
            // Becomes true once anything below this node has been emitted; it decides whether the
            // node itself is reported.
            bool isChanged = false;
            foreach (var item in tree.GetLeaves(path))
            {
                bool added = !_existingItems.Contains(item);
                yield return _MakeItem(item, added ? ChangeType.Added : ChangeType.Changed);
                isChanged = true;
            }

            foreach (var item in tree.GetSubNodes(path))
            {
                foreach (var kvp in _GetChangedItemsFromPath(tree, item))
                {
                    yield return kvp;
                    isChanged = true;
                }
            }

            // Cannot have added a top-level branch without at least one file per branch
            // Only care about nonempty top-level branches if we're at the root of the search

            // This allows us to delete empty branches with impunity
            if (!string.IsNullOrEmpty(path))
            {
                // Example: folder "a" holding one new file "a\x" emits "a\x" as Added, then "a" as
                // Changed if known or Added if not. A known empty folder emits nothing; an unknown
                // empty folder is still Added.
                bool added = !_existingItems.Contains(path);

                // If tree is changed, and this entry does not already exist; emit it
                if (isChanged || added)
                {
                    yield return _MakeItem(path, added ? ChangeType.Added : ChangeType.Changed);
                }
            }
        }
    }
}
