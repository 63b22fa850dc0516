using System;
using System.Collections.Generic;

namespace TelvoVex.Common.Capture
{
    /// <summary>
    /// Resolves the masked registry paths that use KCB handles.
    /// </summary>
    /// <remarks>
    /// <para>A registry event may name its key relative to a kernel control block handle
    /// rather than by an absolute path.</para>
    ///
    /// <para>The <see cref="OpKcbCreate"/>, <see cref="OpKcbDelete"/> and
    /// <see cref="OpKcbRundownEnd"/> events mark the lifetime of each handle and carry the
    /// key's name at its start and end. A relative name is resolved against the lifetime
    /// of its handle, and an event whose lifetime has no name is dropped. A key whose start
    /// and end names differ was renamed, and paths under its start name are mapped onto its
    /// end name.</para>
    /// </remarks>
    internal sealed class RegistryKcbResolver
    {
        /// <summary>The captured opcodes that open or modify a key or a value.</summary>
        public const string OpCreate = "Create";
        public const string OpSetValue = "SetValue";
        /// <summary>The captured opcodes that remove a key or a value.</summary>
        public const string OpDelete = "Delete";
        public const string OpDeleteValue = "DeleteValue";

        /// <summary>
        /// The captured KCB opcodes — kernel operations, not operations on
        /// a key.
        /// </summary>
        public const string OpKcbCreate = "KCBCreate";
        public const string OpKcbDelete = "KCBDelete";
        public const string OpKcbRundownEnd = "KCBRundownEnd";

        /// <summary>Root of an absolute registry path.</summary>
        private const string RegistryRoot = @"\REGISTRY";
        private readonly List<Op> _ops = new List<Op>();
        private readonly List<Lifetime> _lifetimes = new List<Lifetime>();

        /// <summary>Each KCB handle's current lifetime.</summary>
        private readonly Dictionary<ulong, Lifetime> _live = new Dictionary<ulong, Lifetime>();

        /// <summary>Each KCB handle's final lifetime, the latest ended by <see cref="OpKcbRundownEnd"/>.</summary>
        private readonly Dictionary<ulong, Lifetime> _rundown = new Dictionary<ulong, Lifetime>();
        private long _seq;

        public void Clear()
        {
            _ops.Clear();
            _lifetimes.Clear();
            _live.Clear();
            _rundown.Clear();
            _seq = 0;
        }

        /// <summary>
        /// Events must be added in the order they occurred: the running sequence number stands for
        /// time in every later comparison.
        /// </summary>
        public void Add(string opcode, ulong keyHandle, string keyName, string valueName, string processName)
        {
            long seq = _seq++;
            keyName = (keyName ?? string.Empty).TrimEnd('\\');

            if (Is(opcode, OpKcbCreate))
            {
                Lifetime lifetime;
                // A lifetime already named, or already ended, is not reused; only the unnamed
                // placeholder created for an earlier unknown handle gets named here.
                if (!_live.TryGetValue(keyHandle, out lifetime) || lifetime.StartName != null || lifetime.EndName != null)
                {
                    lifetime = NewLifetime();
                    _live[keyHandle] = lifetime;
                }

                lifetime.StartName = keyName;
                lifetime.StartSeq = seq;
                return;
            }

            if (Is(opcode, OpKcbDelete) || Is(opcode, OpKcbRundownEnd))
            {
                Lifetime lifetime;
                // An end with no recorded start gets a fresh lifetime, so a key opened before
                // capture began still gets its end name.
                if (!_live.TryGetValue(keyHandle, out lifetime))
                {
                    lifetime = NewLifetime();
                }

                lifetime.EndName = keyName;
                lifetime.EndSeq = seq;
                // The handle is free from here on; a later event with the same handle falls back
                // to its rundown lifetime or gets a new one.
                _live.Remove(keyHandle);

                if (Is(opcode, OpKcbRundownEnd))
                {
                    _rundown[keyHandle] = lifetime;
                }
                return;
            }

            if (!Is(opcode, OpCreate) && !Is(opcode, OpSetValue) &&
                !Is(opcode, OpDelete) && !Is(opcode, OpDeleteValue))
            {
                return;
            }

            Lifetime parent = null;
            // Names not under \REGISTRY are taken as relative to the handle's key and resolved
            // later.
            if (!keyName.StartsWith(RegistryRoot, StringComparison.OrdinalIgnoreCase))
            {
                if (keyHandle == 0)
                {
                    // No handle and no absolute path — nothing to resolve it against.
                    return;
                }

                if (!_live.TryGetValue(keyHandle, out parent) &&
                    !_rundown.TryGetValue(keyHandle, out parent))
                {
                    // A handle with no KCB lifetime yet: register an unnamed one, which a
                    // later KCBCreate can name; until then its events stay unresolved.
                    parent = NewLifetime();
                    _live[keyHandle] = parent;
                }
            }

            _ops.Add(new Op
            {
                Seq = seq,
                ProcessName = processName ?? string.Empty,
                Opcode = opcode,
                KeyName = keyName,
                ValueName = valueName ?? string.Empty,
                Parent = parent
            });
        }

        /// <summary>
        /// The processes that created a key or set a value, in order of first appearance.
        /// </summary>
        public IEnumerable<string> GetProcessNames()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Op op in _ops)
            {
                if (Is(op.Opcode, OpCreate) || Is(op.Opcode, OpSetValue))
                {
                    if (op.ProcessName.Length > 0 && seen.Add(op.ProcessName))
                    {
                        yield return op.ProcessName;
                    }
                }
            }
        }

        /// <summary>
        /// The captured registry operations, each with its masked key resolved to a real,
        /// absolute path where possible.
        /// </summary>
        /// <remarks>
        /// <para>An operation whose key cannot be tied to a real path is dropped. Only key
        /// creations and value sets are returned, in order. One is dropped when its key, or a
        /// key above it, is deleted later, and a value set is dropped when that value is
        /// deleted after its last set.</para>
        /// </remarks>
        public List<Item> Resolve()
        {
            // A lifetime renames the lifetimes contained in it, so take the longest start
            // names first. The start and end names generally have different numbers of
            // components, so replace the prefix rather than the whole string.
            List<Lifetime> renamed = new List<Lifetime>();
            foreach (Lifetime lifetime in _lifetimes)
            {
                if (lifetime.StartName != null && lifetime.EndName != null &&
                    !string.Equals(lifetime.StartName, lifetime.EndName, StringComparison.OrdinalIgnoreCase))
                {
                    renamed.Add(lifetime);
                }
            }

            // Longest start names first; Rename depends on this order to stop early.
            renamed.Sort(delegate (Lifetime a, Lifetime b)
                {
                    return b.StartName.Length.CompareTo(a.StartName.Length);
                });

            string[] paths = new string[_ops.Count];
            for (int i = 0; i < _ops.Count; i++)
            {
                Op op = _ops[i];

                string path;
                if (op.Parent == null)
                {
                    path = op.KeyName;
                }
                else
                {
                    string parentPath = op.Parent.Name;
                    if (parentPath == null)
                    {
                        // The handle's lifetime never got a name, so this operation is dropped.
                        continue;
                    }

                    // An empty relative name refers to the handle's key itself.
                    path = op.KeyName.Length == 0 ? parentPath : parentPath + "\\" + op.KeyName;
                }

                paths[i] = Rename(path, op.Seq, renamed);
            }

            Dictionary<string, long> setValueAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> deleteValueAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> keyDeletes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _ops.Count; i++)
            {
                if (paths[i] == null)
                {
                    continue;
                }

                Op op = _ops[i];
                if (Is(op.Opcode, OpSetValue))
                {
                    // Later operations overwrite earlier ones, so each map holds the last sequence
                    // per value or key.
                    setValueAt[ValueKey(paths[i], op.ValueName)] = op.Seq;
                }
                else if (Is(op.Opcode, OpDeleteValue))
                {
                    deleteValueAt[ValueKey(paths[i], op.ValueName)] = op.Seq;
                }
                else if (Is(op.Opcode, OpDelete))
                {
                    keyDeletes[paths[i]] = op.Seq;
                }
            }

            List<Item> items = new List<Item>();
            for (int i = 0; i < _ops.Count; i++)
            {
                if (paths[i] == null)
                {
                    continue;
                }

                Op op = _ops[i];
                bool value = Is(op.Opcode, OpSetValue);
                if (!value && !Is(op.Opcode, OpCreate))
                {
                    continue;
                }

                if (op.ProcessName.Length == 0)
                {
                    continue;
                }

                if (value)
                {
                    long delete;
                    string valueKey = ValueKey(paths[i], op.ValueName);
                    // A value is dropped only if its last delete follows its last set; a set after
                    // the delete keeps every set of that value.
                    if (deleteValueAt.TryGetValue(valueKey, out delete) && delete > setValueAt[valueKey])
                    {
                        continue;
                    }
                }

                if (DeletedAfter(paths[i], op.Seq, keyDeletes))
                {
                    continue;
                }

                items.Add(new Item(op.ProcessName, value ? OpSetValue : OpCreate, paths[i], op.ValueName));
            }

            return items;
        }

        private Lifetime NewLifetime()
        {
            Lifetime lifetime = new Lifetime();
            _lifetimes.Add(lifetime);
            return lifetime;
        }

        /// <summary>Renames <paramref name="path"/> through the latest renamed lifetime containing it active at <paramref name="seq"/>.</summary>
        private static string Rename(string path, long seq, List<Lifetime> renamed)
        {
            Lifetime found = null;
            foreach (Lifetime lifetime in renamed)
            {
                // Sorted longest first, so once a match is found the shorter start names
                // that follow are keys further up.
                if (found != null && lifetime.StartName.Length < found.StartName.Length)
                {
                    break;
                }

                // Among lifetimes with the same start-name length that cover this sequence, the
                // one that started latest wins.
                if (lifetime.StartSeq <= seq && lifetime.EndSeq >= seq &&
                    IsAtOrUnder(path, lifetime.StartName))
                {
                    if (found == null || lifetime.StartSeq > found.StartSeq)
                    {
                        found = lifetime;
                    }
                }
            }

            return found == null ? path : found.EndName + path.Substring(found.StartName.Length);
        }

        /// <summary>Whether <paramref name="path"/> is, or is in, a key deleted after <paramref name="seq"/>.</summary>
        private static bool DeletedAfter(string path, long seq, Dictionary<string, long> keyDeletes)
        {
            if (keyDeletes.Count == 0)
            {
                return false;
            }

            string key = path;
            for (;;)
            {
                long delete;
                if (keyDeletes.TryGetValue(key, out delete) && delete > seq)
                {
                    return true;
                }

                // Walk up through the parent keys.
                int i = key.LastIndexOf('\\');
                // Stops before an empty key, so the walk ends at the root component, such as
                // \REGISTRY.
                if (i <= 0)
                {
                    return false;
                }

                key = key.Substring(0, i);
            }
        }

        private static bool IsAtOrUnder(string path, string key)
        {
            // Requires a whole component match, so \REGISTRY\A\Bc is not under \REGISTRY\A\B.
            return path.StartsWith(key, StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == key.Length || path[key.Length] == '\\');
        }

        /// <summary>A single operation's target: a key, or a value in it.</summary>
        public sealed class Item
        {
            public Item(string processName, string opcode, string keyPath, string valueName)
            {
                ProcessName = processName;
                Opcode = opcode;
                KeyPath = keyPath;
                ValueName = valueName;
            }

            /// <summary>The process that performed the operation.</summary>
            public string ProcessName { get; private set; }

            /// <summary>The opcode, one of the <c>Op*</c> involving a key or a value.</summary>
            public string Opcode { get; private set; }

            /// <summary>The absolute path of the key.</summary>
            public string KeyPath { get; private set; }

            /// <summary>The value the operation was on, when it was on one rather than the key itself.</summary>
            public string ValueName { get; private set; }

            public override string ToString()
            {
                return string.IsNullOrEmpty(ValueName)
                        ? string.Format("{0} {1} ({2})", Opcode, KeyPath, ProcessName)
                        : string.Format("{0} {1} : {2} ({3})", Opcode, KeyPath, ValueName, ProcessName);
            }
        }

        /// <summary>One period a KCB handle was live, as the start and end names its creation and deletion carried.</summary>
        private sealed class Lifetime
        {
            public string StartName;
            public string EndName;

            /// <summary>The end name of the key when known, otherwise its start name.</summary>
            public string Name { get { return EndName ?? StartName; } }

            /// <summary>
            /// Defaults of -1 and long.MaxValue make a lifetime with no start or no end seen cover
            /// every sequence on that side.
            /// </summary>
            public long StartSeq = -1;
            public long EndSeq = long.MaxValue;
        }

        private sealed class Op
        {
            public long Seq;
            public string ProcessName;
            public string Opcode;
            public string KeyName;
            public string ValueName;
            public Lifetime Parent;
        }

        private static bool Is(string opcode, string expected)
        {
            return string.Equals(opcode, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string ValueKey(string path, string valueName)
        {
            // A newline joins the key and value names into one lookup key, as it is taken not to
            // occur in the key path.
            return path + "\n" + valueName;
        }
    }
}
