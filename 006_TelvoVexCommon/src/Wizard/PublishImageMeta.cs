using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Braretro.Cmd;
using Braretro.Cmd.Images;

namespace TelvoVex.Common.Wizard
{
    /// <summary>
    /// Derives image references (namespace/name:release) for publish-like wizard pages.
    /// One or more branches ("layers") are tracked as editable rows; the image reference
    /// is derived from a combined namespace/name/release plus optional layer selection.
    /// Images are parsed with empty and existing references not allowed, so callers
    /// can display error tokens.
    /// </summary>
    public sealed class PublishImageMeta
    {
        #region Constructor

        /// <summary>
        /// Tracks the given layers as rows, initially included and sharing the
        /// (empty) namespace/name/release.
        /// </summary>
        public PublishImageMeta(IEnumerable<string> layerNames)
        {
            // The rows are fixed at construction; the other fields are only reset, and _UpdateRows
            // fills each row from them.
            Layers = layerNames.Select(n => new LayerRow(n)).ToList().AsReadOnly();
            _namespace = string.Empty;
            _name = string.Empty;
            _release = string.Empty;
            // Fills the rows at once, so even a new instance has sanitized per-layer names (the
            // bare layer names while Name is blank).
            _UpdateRows();
        }

        #endregion

        #region Properties

        /// <summary>Editable layer rows, one per layer name.</summary>
        public IReadOnlyList<LayerRow> Layers { get; private set; }

        private string         _namespace;
        private string         _name;
        private string         _release;
        private bool           _mergeLayers;

        /// <summary>Raw combined namespace text, shared by all layer rows.</summary>
        public string Namespace
        {
            get
            {
                return _namespace;
            }
            set
            {
                _namespace = value ?? string.Empty;
                _UpdateRows();
            }
        }

        /// <summary>Raw combined name text, re-sanitized per layer unless MergeLayers.</summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value ?? string.Empty;
                _UpdateRows();
            }
        }

        /// <summary>Raw combined release text.</summary>
        public string Release
        {
            get
            {
                return _release;
            }
            set
            {
                _release = value ?? string.Empty;
                _UpdateRows();
            }
        }

        /// <summary>When true, all included layers use the merged image and the rows are read-only.</summary>
        public bool MergeLayers
        {
            get
            {
                return _mergeLayers;
            }
            set
            {
                _mergeLayers = value;
                _UpdateRows();
            }
        }

        /// <summary>Validated merged image reference from the combined fields.</summary>
        public Return<Image> Image
        {
            get
            {
                return CreateImage(_namespace, _name, _release);
            }
        }

        /// <summary>Validated images for included layers (merged image when <see cref="MergeLayers"/>).</summary>
        public IList<KeyValuePair<string, Return<Image>>> IncludedLayers
        {
            get
            {
                var image = Image;

                // Builds a new list on every read, and each read parses every included row again,
                // so callers should keep the result instead of reading it repeatedly.
                return Layers
                    .Where(l => l.Include)
                    .Select(l => new KeyValuePair<string, Return<Image>>(l.LayerName, _mergeLayers ? image : l.GetImage()))
                    .ToList();
            }
        }

        /// <summary>Whether the merged image and all included layers are valid.</summary>
        public bool IsValid
        {
            get
            {
                // Image is checked even when MergeLayers is off, so the combined fields must parse
                // on their own as well as every included layer.
                return Image.IsSuccess && LayersError == null;
            }
        }

        /// <summary>Error token shown when no layer is selected or a layer would clash.</summary>
        public string LayersError
        {
            get
            {
                var included = IncludedLayers;

                if (!included.Any())
                {
                    return "At least one layer must be selected";
                }

                // With merged layers every included row maps to the same image, so parse failures
                // and duplicates are left to the check on Image in IsValid.
                if (_mergeLayers)
                {
                    return null;
                }

                foreach (var layer in included)
                {
                    if (layer.Value.IsFailure)
                    {
                        // Only the first failing layer is reported; a later duplicate is not
                        // checked until every earlier parse error is gone.
                        return RemoveErrorMarks(layer.Value.ErrorMsg);
                    }
                }

                // Case is ignored, so "Tools:1" and "tools:1" count as the same layer ID.
                var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var layer in included)
                {
                    // Safe to use Value here because the loop above has already returned on any
                    // failure.
                    var nameRelease = layer.Value.Value.ToString();

                    if (!refs.Add(nameRelease))
                    {
                        return "Duplicate layer ID: " + nameRelease;
                    }
                }

                return null;
            }
        }

        #endregion

        #region Methods

        /// <summary>Error token for the namespace text (blank allowed), or null if valid.</summary>
        public static string NamespaceError(string value)
        {
            // A blank namespace is parsed as an empty string and accepted; "image name" is the
            // label passed along for the parse error text.
            var result = Braretro.Cmd.Images.Namespace.Parse(value ?? string.Empty, "image name");

            return result.IsFailure ? RemoveErrorMarks(result.ErrorMsg) : null;
        }

        /// <summary>Error token for the name text ("missing" when blank), or null if valid.</summary>
        public static string NameError(string value, string missing)
        {
            // A blank name returns the caller's text without parsing, so each page chooses its own
            // wording.
            if (string.IsNullOrEmpty(value))
            {
                return missing;
            }

            var result = Braretro.Cmd.Images.Name.Parse(value);

            return result.IsFailure ? RemoveErrorMarks(result.ErrorMsg) : null;
        }

        /// <summary>Error token for the release text (blank allowed), or null if valid.</summary>
        public static string ReleaseError(string value)
        {
            var result = Braretro.Cmd.Images.Release.Parse(value ?? string.Empty, true);

            return result.IsFailure ? RemoveErrorMarks(result.ErrorMsg) : null;
        }

        /// <summary>Validated image; parts are concatenated as namespace/name:release.</summary>
        public static Return<Image> CreateImage(string ns, string name, string release)
        {
            var sb = new StringBuilder();

            // Each separator is added only when its part is present, so ("", "app", "") gives
            // "app" and ("ns", "app", "1.0") gives "ns/app:1.0".
            if (!string.IsNullOrEmpty(ns))
            {
                sb.AppendFormat("{0}/", ns);
            }

            sb.Append(name);

            if (!string.IsNullOrEmpty(release))
            {
                sb.AppendFormat(":{0}", release);
            }

            // The name is appended even when empty, so a blank name reaches the parser and comes
            // back as a failure instead of throwing.
            return Braretro.Cmd.Images.Image.Parse(sb.ToString(), null, false);
        }

        /// <summary>Strips &lt;e&gt; error marks from an error message.</summary>
        public static string RemoveErrorMarks(string errorMsg)
        {
            // Error text marks the bad part with <e>...</e>; the tags are removed so the plain
            // text can be shown directly.
            return errorMsg == null ? null : Regex.Replace(errorMsg, "</?e>", "");
        }

        private void _UpdateRows()
        {
            foreach (var layer in Layers)
            {
                if (_mergeLayers)
                {
                    // Merged rows are cleared and made read-only; IncludedLayers then gives them
                    // the combined image and ignores their own parts.
                    layer.SetImageParts(null, null, null, true);

                    continue;
                }

                string layerName;

                // With no combined name each row uses its own layer name, so blank input still
                // gives distinct rows.
                if (string.IsNullOrEmpty(_name))
                {
                    layerName = layer.LayerName;
                }
                else if (layer.LayerName == "Default")
                {
                    layerName = _name;
                }
                else
                {
                    layerName = _name + "-" + layer.LayerName;
                }

                // Every setting change overwrites all rows, so edits made directly on a row last
                // only until the next change to Namespace, Name, Release or MergeLayers.
                layer.SetImageParts(_namespace, Braretro.Cmd.Images.Name.SanitizeName(layerName), _release, false);
            }
        }

        #endregion

        /// <summary>One selectable image branch ("layer") tracked as a multi-image row.</summary>
        public sealed class LayerRow : INotifyPropertyChanged
        {
            #region Constructors

            public LayerRow(string layerName)
            {
                LayerName = layerName;
            }

            #endregion

            #region Properties

            /// <summary>Layer display name.</summary>
            public string LayerName { get; private set; }

            private string  _namespace;
            private string  _name;
            private string  _release;
            private bool    _include = true;
            private bool    _isReadOnly;

            /// <summary>Whether the layer is included.</summary>
            public bool Include
            {
                get
                {
                    return _include;
                }
                set
                {
                    _Set(ref _include, value, "Include");
                }
            }

            /// <summary>Raw per-layer namespace text.</summary>
            public string Namespace
            {
                get
                {
                    return _namespace;
                }
                set
                {
                    _Set(ref _namespace, value, "Namespace");
                }
            }

            /// <summary>Raw per-layer name text.</summary>
            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    _Set(ref _name, value, "Name");
                }
            }

            /// <summary>Raw per-layer release text.</summary>
            public string Release
            {
                get
                {
                    return _release;
                }
                set
                {
                    _Set(ref _release, value, "Release");
                }
            }

            /// <summary>True when the row shows a merged combined image.</summary>
            public bool IsReadOnly
            {
                get
                {
                    return _isReadOnly;
                }
                private set
                {
                    _Set(ref _isReadOnly, value, "IsReadOnly");
                }
            }

            #endregion

            #region Events

            public event PropertyChangedEventHandler PropertyChanged;

            #endregion

            #region Methods

            /// <summary>Validated image for this row (empty/existing not allowed).</summary>
            public Return<Image> GetImage()
            {
                return CreateImage(_namespace, _name, _release);
            }

            internal void SetImageParts(string ns, string name, string release, bool isReadOnly)
            {
                Namespace  = ns;
                Name       = name;
                Release    = release;
                IsReadOnly = isReadOnly;
            }

            public override string ToString()
            {
                return LayerName;
            }

            private void _Set<T>(ref T field, T value, string property)
            {
                // PropertyChanged is raised only for a real change, so setting the same parts
                // again does not notify bound views.
                if (EqualityComparer<T>.Default.Equals(field, value))
                {
                    return;
                }

                field = value;

                // The handler is copied first so that a subscriber removed on another thread
                // between the check and the call cannot cause a null call.
                var handler = PropertyChanged;

                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(property));
                }
            }

            #endregion
        }
    }
}
