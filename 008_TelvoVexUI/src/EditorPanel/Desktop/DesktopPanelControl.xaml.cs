/*
 * Builds a tree of desktop-integration sections for the active config layer: shortcut folders,
 * ProgIDs, extensions, and sometimes MSI. When a node is selected, its editor panel is placed in
 * the main area. RefreshSettings rebuilds every node from _configApp's config on each call. Each
 * node only points to a panel instance created once in the constructor, and selecting a node calls
 * its InitPanel to load that shared panel with the node's own data. RefreshSettings must run
 * before _RefreshProgIdTree, because it creates _progidTreeItem.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PelvaZa.Config;
using Braretro.Common.Utility;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    public partial class DesktopPanelControl : UserControl
    {
        /// <summary>
        /// A tree node that pairs a label and icon with the panel shown on selection; the base
        /// InitPanel does nothing, so plain section nodes show their panel as already loaded.
        /// </summary>
        public class DesktopTreeViewItem : BaseTreeViewItem
        {
            private string _name;
            public override string Name
            {
                get { return _name; }
            }

            private ImageSource _icon;
            public override ImageSource IconSource
            {
                get { return _icon; }
            }

            public ContentControl Panel { get; private set; }

            public DesktopTreeViewItem(string name, ImageSource icon, ContentControl panel)
            {
                this._name  = name;
                this._icon  = icon;

                this.Panel  = panel;

                // Nodes start expanded so their children are visible straight away.
                this.IsExpanded = true;
            }

            public virtual void InitPanel()
            {
            }
        }

        /// <summary>
        /// A null Shortcut marks the root "Shortcuts" node, whose children come from the active
        /// layer's shortcut list; otherwise children come from the shortcut's own Children.
        /// </summary>
        public class ShortcutTreeViewItem : DesktopTreeViewItem
        {
            public MsiShortcut Shortcut { get; private set; }

            private DesktopPanelControl _parentControl;

            public ShortcutTreeViewItem(
                string name,
                ImageSource icon,
                DesktopPanelControl parentControl,
                ShortcutPanelControl panel,
                MsiShortcut shortcut)
                : base(name, icon, panel)
            {
                this.Shortcut           = shortcut;
                this._parentControl     = parentControl;
            }

            public override void InitPanel()
            {
                // The root has no shortcut to edit, so selecting it forwards selection to its
                // first child; with no children nothing else happens and the shortcut panel stays
                // shown without a refresh.
                if (Shortcut == null)
                {
                    var item = Items.FirstOrDefault() as BaseTreeViewItem;
                    if (item != null)
                    {
                        item.IsSelected = true;
                    }
                }
                else
                {
                    ShortcutPanelControl panel = Panel as ShortcutPanelControl;
                    panel.RefreshSettings(this);
                }
            }

            /// <summary>
            /// Rebuilds only folder entries, recursing through nested folders in
            /// _AddShortcutFolder; non-folder shortcuts get no tree node.
            /// </summary>
            public void RefreshChildren()
            {
                Items.Clear();

                foreach (var s in (Shortcut == null) ? _parentControl._configApp.Config.Layers.ActiveLayer.MsiShortcuts : Shortcut.Children)
                {
                    if (s.Folder)
                    {
                        _AddShortcutFolder(this, s);
                    }
                }
            }

            private void _AddShortcutFolder(ShortcutTreeViewItem parent, MsiShortcut shortcut)
            {
                // Folders under a parent that has no Parent, as the root has while RefreshSettings
                // builds it, get the root icon; deeper folders get the folder icon.
                ImageSource icon = (parent.Parent == null) ? _parentControl._shortcutRootIcon : _parentControl._shortcutFolderIcon;
                // Every shortcut node reuses the parent's panel and owning control, and is
                // labelled with the shortcut's Filename.
                ShortcutTreeViewItem item = new ShortcutTreeViewItem(shortcut.Filename, icon, parent._parentControl, parent.Panel as ShortcutPanelControl, shortcut);
                parent.AddChild(item);

                foreach (var s in shortcut.Children)
                {
                    if (s.Folder)
                    {
                        _AddShortcutFolder(item, s);
                    }
                }
            }
        }

        /// <summary>
        /// One node per ProgID; its icon is computed inside the base constructor call, which is why
        /// _CreateProgIdIcon is static.
        /// </summary>
        public class ProgIdTreeViewItem : DesktopTreeViewItem
        {
            private MsiProgId _progId;

            public ProgIdTreeViewItem(MsiProgId progId, VerbPanelControl panel, ImageSource defaultIcon)
                : base(progId.ProgIdName, _CreateProgIdIcon(progId, defaultIcon), panel)
            {
                this._progId = progId;
            }

            public override void InitPanel()
            {
                VerbPanelControl panel = Panel as VerbPanelControl;
                panel.RefreshSettings(_progId);
            }

            /// <summary>
            /// Converts the ProgID's small resource bitmap to PNG in memory and loads it as a
            /// BitmapImage, falling back to defaultIcon when there is no resource icon.
            /// </summary>
            private static ImageSource _CreateProgIdIcon(MsiProgId progId, ImageSource defaultIcon)
            {
                if (progId.ResourceIcon != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        progId.ResourceIcon.GetSmallBitmap().Save(ms, ImageFormat.Png);

                        // Rewinds after Save so the decoder reads the PNG from its start.
                        ms.Position = 0;

                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = ms;
                        // OnLoad decodes the image fully during EndInit, so it stays usable after
                        // the using block disposes the stream.
                        image.CacheOption  = BitmapCacheOption.OnLoad;
                        image.EndInit();

                        return image;
                    }
                }

                return defaultIcon;
            }
        }

        private IConfigApp _configApp;

        /// <summary>
        /// The panels are created once and reused across every RefreshSettings; tree nodes only
        /// reference them.
        /// </summary>
        private MsiBuildPanelControl _msiControl;
        private MsiPropertiesPanelControl _msiPropertiesControl;
        private ShortcutPanelControl _shortcutControl;
        private ExtensionsPanelControl _extensionsControl;
        private VerbPanelControl _verbControl;
        private ProgIdPanelControl _progidControl;

        private DesktopTreeViewItem _progidTreeItem;
        private ShortcutTreeViewItem _shortcutsTreeItem;

        private readonly ImageSource _msiIcon;
        private readonly ImageSource _msiPropsIcon;

        private readonly ImageSource _shortcutIcon;
        private readonly ImageSource _shortcutRootIcon;
        private readonly ImageSource _shortcutFolderIcon;

        private readonly ImageSource _progidIcon;
        private readonly ImageSource _progidDefaultIcon;

        private readonly ImageSource _extensionsIcon;

        public DesktopPanelControl(IConfigApp configApp)
        {
            InitializeComponent();

            this._configApp = configApp;

            _msiIcon            = (ImageSource)Resources["icon-archive-solid"];
            _msiPropsIcon       = (ImageSource)Resources["icon-file-alt-regular"];
            _progidIcon         = (ImageSource)Resources["icon-file-code-regular"];
            _extensionsIcon     = (ImageSource)Resources["icon-file-code-regular"];
            _progidDefaultIcon  = (ImageSource)Resources["icon-file-regular"];
            _shortcutRootIcon   = (ImageSource)Resources["icon-folder-open-regular"];
            _shortcutFolderIcon = (ImageSource)Resources["icon-folder-open-solid"];
            _shortcutIcon       = (ImageSource)Resources["icon-shortcut-solid"];

            _msiControl             = new MsiBuildPanelControl(_configApp);
            _msiPropertiesControl   = new MsiPropertiesPanelControl(_configApp);
            _shortcutControl        = new ShortcutPanelControl(_configApp);
            _extensionsControl      = new ExtensionsPanelControl(_configApp);
            _verbControl            = new VerbPanelControl(_configApp);
            // The ProgID panel gets _RefreshProgIdTree as a callback to rebuild the ProgID child
            // nodes, which needs _progidTreeItem from an earlier RefreshSettings.
            _progidControl          = new ProgIdPanelControl(_configApp, _RefreshProgIdTree);
        }

        public void RefreshSettings()
        {
            // The MSI section appears only for the default project type when the feature flag
            // allows MSI builds.
            var addMsi = (_configApp.Config.ProjectType == ProjectTypeEnum.Default && FeatureFlags.IsAllowedToBuildMsi());

            // New node objects are made on every call, so any earlier expansion or selection state
            // is dropped.
            _shortcutsTreeItem = new ShortcutTreeViewItem("Shortcuts", _shortcutIcon, this, _shortcutControl, null);
            _shortcutsTreeItem.RefreshChildren();

            _progidTreeItem = new DesktopTreeViewItem("ProgIDs", _progidIcon, _progidControl);
            _RefreshProgIdTree();

            var extensionsTreeItem = new DesktopTreeViewItem("Extensions", _extensionsIcon, _extensionsControl);

            var treeItems = new List<DesktopTreeViewItem>
            {
                _shortcutsTreeItem,
                _progidTreeItem,
                extensionsTreeItem,
            };

            if (addMsi)
            {
                var msiTreeItem = new DesktopTreeViewItem("MSI", _msiIcon, _msiControl);
                msiTreeItem.AddChild(new DesktopTreeViewItem("Extended Properties", _msiPropsIcon, _msiPropertiesControl));

                // Inserting at index 0 makes MSI, when present, the first node and so the default
                // selection instead of Shortcuts.
                treeItems.Insert(0, msiTreeItem);
            }

            treeview.ItemsSource = treeItems;
            // Selecting the first node makes that section the one shown after a refresh.
            treeItems[0].IsSelected = true;

            if (addMsi)
            {
                // The MSI panels are refreshed only when their nodes exist; shortcut and verb
                // panels are loaded on selection through InitPanel instead.
                _msiControl.RefreshSettings();
                _msiPropertiesControl.RefreshSettings();
            }

            _progidControl.RefreshSettings();
            _extensionsControl.RefreshSettings();
        }

        private void _RefreshProgIdTree()
        {
            // Clears and re-adds every ProgID node from the active layer, so the list mirrors the
            // config after any change.
            _progidTreeItem.Items.Clear();

            foreach (var progId in _configApp.Config.Layers.ActiveLayer.MsiProgIds)
            {
                ProgIdTreeViewItem item = new ProgIdTreeViewItem(progId, _verbControl, _progidDefaultIcon);
                _progidTreeItem.AddChild(item);
            }
        }

        /// <summary>
        /// Panels are shared between nodes, so the panel is swapped in first and InitPanel then
        /// loads it with the selected node's data each time. A selection that is not a
        /// DesktopTreeViewItem leaves the current panel in place.
        /// </summary>
        private void Treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var selectedItem = treeview.SelectedItem as DesktopTreeViewItem;
            if (selectedItem != null)
            {
                mainPanel.Children.Clear();
                mainPanel.Children.Add(selectedItem.Panel);

                selectedItem.InitPanel();
            }
        }
    }
}
