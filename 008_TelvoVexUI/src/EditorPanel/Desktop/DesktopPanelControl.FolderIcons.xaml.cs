/*
 * Builds the desktop-integration tree for the active layer and swaps the editor beside it to match
 * the selected node. The constructor loads the icons and creates each editor panel once.
 * RefreshSettings then rebuilds the tree from the config, so every node that shows a panel shares
 * that one instance and passes it the current node through InitPanel. Selecting a node places its
 * panel in mainPanel first and then calls InitPanel. Shortcut folders are built recursively from
 * the active layer, and the ProgID panel can rebuild the ProgID nodes through a callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelvoVex.Common;
using PelvaZa.Config;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    public partial class DesktopPanelControl : UserControl
    {
        private IConfigApp _configApp;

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
        private readonly ImageSource _shortcutFolderRootIcon;
        private readonly ImageSource _shortcutFolderIcon;
        private readonly ImageSource _shortcutFolderRootIconEmpty;
        private readonly ImageSource _shortcutFolderIconEmpty;
        private readonly ImageSource _progidIcon;
        private readonly ImageSource _progidDefaultIcon;
        private readonly ImageSource _extensionsIcon;

        public DesktopPanelControl(IConfigApp configApp)
        {
            // InitializeComponent must run first, because the icon keys below are looked up in the
            // Resources that the XAML loads.
            this.InitializeComponent();

            _configApp = configApp;
            _msiIcon = (ImageSource)this.Resources["icon-archive-solid"];
            _msiPropsIcon = (ImageSource)this.Resources["icon-file-alt-regular"];
            _progidIcon = (ImageSource)this.Resources["icon-file-code-regular"];
            _extensionsIcon = (ImageSource)this.Resources["icon-file-code-regular"];
            _progidDefaultIcon = (ImageSource)this.Resources["icon-file-regular"];
            _shortcutFolderRootIcon = (ImageSource)this.Resources["icon-folder-open-regular"];
            _shortcutFolderIcon = (ImageSource)this.Resources["icon-folder-open-solid"];
            _shortcutFolderRootIconEmpty = (ImageSource)this.Resources["icon-folder-closed-regular"];
            _shortcutFolderIconEmpty = (ImageSource)this.Resources["icon-folder-closed-solid"];
            _shortcutIcon = (ImageSource)this.Resources["icon-shortcut-solid"];

            _msiControl = new MsiBuildPanelControl(_configApp);
            _msiPropertiesControl = new MsiPropertiesPanelControl(_configApp);
            _shortcutControl = new ShortcutPanelControl(_configApp);
            _extensionsControl = new ExtensionsPanelControl(_configApp);
            _verbControl = new VerbPanelControl(_configApp);
            // The ProgID panel gets _RefreshProgIdTree as a callback so it can rebuild the ProgIDs
            // branch after the list changes; the callback needs _progidTreeItem, which is only
            // assigned in RefreshSettings.
            _progidControl = new ProgIdPanelControl(_configApp, _RefreshProgIdTree);
        }

        // ---- Instance ------------------------------------

        /// <summary>
        /// Initialises / re-initialises the whole control
        /// </summary>
        public void RefreshSettings()
        {
            // The MSI branch is shown only for an application project type with the build feature allowed;
            // the same flag later decides whether the MSI editors are refreshed.
            var showMsiTab = _configApp.Config.ProjectType == ProjectTypeEnum.Application && FeatureFlags.IsAllowedToBuildMsi();

            // The root Shortcuts node is given no Shortcut, which makes RefreshChildren read the
            // active layer's top-level shortcuts instead of a folder's children.
            _shortcutsTreeItem = new ShortcutTreeViewItem("Shortcuts", _shortcutIcon, this, _shortcutControl, null);
            _shortcutsTreeItem.RefreshChildren();

            _progidTreeItem = new DesktopTreeViewItem("ProgIDs", _progidIcon, _progidControl);
            // _progidTreeItem has to be assigned before this call, because the rebuild clears and
            // refills that node.
            _RefreshProgIdTree();

            var extensionsTreeItem = new DesktopTreeViewItem("Extensions", _extensionsIcon, _extensionsControl);

            var items = new List<DesktopTreeViewItem>(new[]
            {
                _shortcutsTreeItem,
                _progidTreeItem,
                extensionsTreeItem,
            });

            if (showMsiTab)
            {
                var msiTreeItem = new DesktopTreeViewItem("MSI", _msiIcon, _msiControl);
                msiTreeItem.AddChild(new DesktopTreeViewItem("Extended Properties", _msiPropsIcon, _msiPropertiesControl));
                // Inserting at index 0 puts MSI first, so the selection below lands on MSI when it
                // is shown and on Shortcuts otherwise.
                items.Insert(0, msiTreeItem);
            }

            treeview.ItemsSource = items;
            items[0].IsSelected = true;

            if (showMsiTab)
            {
                _msiControl.RefreshSettings();
                _msiPropertiesControl.RefreshSettings();
            }
            // The shortcut and verb panels are not refreshed here; they are filled per node when
            // that node's InitPanel runs.
            _progidControl.RefreshSettings();
            _extensionsControl.RefreshSettings();
        }

        private void _RefreshProgIdTree()
        {
            // Clearing first keeps repeated calls from duplicating nodes; every ProgID node
            // created below shares the one _verbControl.
            _progidTreeItem.Items.Clear();

            foreach (var progId in _configApp.Config.Layers.ActiveLayer.ProgIds)
            {
                var progidTreeItem = new ProgIdTreeViewItem(progId, _verbControl, _progidDefaultIcon);
                _progidTreeItem.AddChild(progidTreeItem);
            }
        }

        private void Treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null selection or a node of another type leaves the current panel in place.
            if (treeview.SelectedItem is DesktopTreeViewItem treeItem)
            {
                // Panels are shared instances and a WPF element can have only one parent, so the
                // old content is removed before adding; InitPanel runs only after the panel is
                // attached.
                mainPanel.Children.Clear();
                mainPanel.Children.Add(treeItem.Panel);
                treeItem.InitPanel();
            }
        }

        // ---- DesktopTreeViewItem ------------------------------------

        public class DesktopTreeViewItem : BaseTreeViewItem
        {
            public ContentControl Panel { get; private set; }
            public override string Name { get { return _name; } }
            public override ImageSource IconSource
            {
                get { return _icon; }
                set { _icon = value; NotifyPropertyChanged("IconSource"); }
            }
            /// <summary>
            /// True for a root node and its direct children: the Shortcuts root and a top-level
            /// folder give true, a folder nested inside a folder gives false.
            /// </summary>
            public bool IsDefaultFolder { get { return Parent == null || Parent.Parent == null; } }

            private string _name;
            private ImageSource _icon;

            public DesktopTreeViewItem(string name, ImageSource icon, ContentControl panel)
            {
                _name = name;
                _icon = icon;
                Panel = panel;
                IsExpanded = true;
            }

            /// <summary>
            /// Called after the panel is shown; the base does nothing, which suits nodes whose
            /// panel is already refreshed by RefreshSettings.
            /// </summary>
            public virtual void InitPanel()
            {
            }
        }

        // ---- ShortcutTreeViewItem ------------------------------------

        public class ShortcutTreeViewItem : DesktopTreeViewItem
        {
            public Shortcut Shortcut { get; private set; }

            private DesktopPanelControl _parentControl;

            public ShortcutTreeViewItem(string name, ImageSource icon, DesktopPanelControl parentControl, ShortcutPanelControl panel, Shortcut shortcut) : base(name, icon, panel)
            {
                Shortcut = shortcut;
                _parentControl = parentControl;
            }

            public override void InitPanel()
            {
                if (Shortcut == null)
                {
                    // Root folder
                    var first = Items.FirstOrDefault();
                    // The root has no shortcut to edit, so selecting its first folder moves the
                    // editor there; with no folders, the panel stays as placed and is not
                    // refreshed.
                    if (first != null)
                    {
                        first.IsSelected = true;
                    }
                }
                else
                {
                    ((ShortcutPanelControl)Panel).RefreshSettings(this);
                }
            }

            public void RefreshChildren()
            {
                Items.Clear();

                // The root lists the active layer's top-level shortcuts and a folder lists its own
                // children; only entries with Folder set become nodes, so plain shortcuts never
                // appear in the tree.
                var shortcuts = Shortcut == null ? _parentControl._configApp.Config.Layers.ActiveLayer.Shortcuts : Shortcut.Children;

                foreach (var shortcut in shortcuts)
                {
                    if (shortcut.Folder)
                    {
                        _AddShortcutFolder(this, shortcut);
                    }
                }
            }

            private void _AddShortcutFolder(ShortcutTreeViewItem parent, Shortcut shortcut)
            {
                // A null parent.Parent means the parent is the root, so top-level folders get the
                // regular closed icon and deeper folders the solid closed icon.
                var icon = parent.Parent == null ? _parentControl._shortcutFolderRootIconEmpty : _parentControl._shortcutFolderIconEmpty;
                var shortcutTreeItem = new ShortcutTreeViewItem(shortcut.Filename, icon, parent._parentControl, (ShortcutPanelControl)parent.Panel, shortcut);
                parent.AddChild(shortcutTreeItem);

                // Depth-first: the whole subtree is added before the icon check below, so
                // ChangeShortcutTreeViewIconIf sees the folder with all of its child folders.
                foreach (var childShortcut in shortcut.Children)
                {
                    if (childShortcut.Folder)
                    {
                        _AddShortcutFolder(shortcutTreeItem, childShortcut);
                    }
                }

                ((ShortcutPanelControl)Panel).ChangeShortcutTreeViewIconIf(shortcutTreeItem);
            }
        }

        // ---- ProgIdTreeViewItem ------------------------------------

        public class ProgIdTreeViewItem : DesktopTreeViewItem
        {
            private ProgId _progId;

            public ProgIdTreeViewItem(ProgId progId, VerbPanelControl panel, ImageSource defaultIcon) : base(progId.Name, _CreateProgIdIcon(progId, defaultIcon), panel)
            {
                _progId = progId;
            }

            public override void InitPanel()
            {
                ((VerbPanelControl)Panel).RefreshSettings(_progId);
            }

            /// <summary>
            /// Returns defaultIcon when the ProgID has no ResourceIcon; otherwise the small bitmap
            /// is written as PNG into memory and read back as a WPF BitmapImage.
            /// </summary>
            private static ImageSource _CreateProgIdIcon(ProgId progId, ImageSource defaultIcon)
            {
                if (progId.ResourceIcon == null)
                {
                    return defaultIcon;
                }

                using (var ms = new System.IO.MemoryStream())
                {
                    progId.ResourceIcon.GetSmallBitmap().Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                    // Rewinds the stream, since Save leaves the position at its end.
                    ms.Position = 0;
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = ms;
                    // OnLoad makes EndInit read the whole stream, so the image stays usable after
                    // the using block disposes it.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();

                    return bi;
                }
            }
        }
    }
}
