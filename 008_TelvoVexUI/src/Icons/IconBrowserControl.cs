using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PelvaZa.Core.Images.Icon;
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Interop;

namespace TelvoVex.UI.Icons
{
    /// <summary>
    /// The body of IconBrowserWindow: picks an icon file, lists the icons it holds and gives the
    /// selected one. Its "clearButton" resource (shown in the window's footer) accepts no icon.
    /// </summary>
    public class IconBrowserControl : UserControl
    {
        private readonly Action<bool> _enableAction;
        private readonly TextBox _textBoxPath;
        private readonly ListBox _listIcons;
        private List<ResourceIcon> _icons = new List<ResourceIcon>();

        /// <summary>
        /// The selected icon; null when none is selected or the selection was cleared.
        /// </summary>
        public ResourceIcon SelectedIcon { get; private set; }

        public IconBrowserControl(Action<bool> enableAction)
        {
            _enableAction = enableAction;

            _textBoxPath = new TextBox { IsReadOnly = true, Margin = new Thickness(0, 0, 6, 0) };
            var buttonBrowse = new Button { Content = "Browse...", Padding = new Thickness(8, 2, 8, 2) };
            buttonBrowse.Click += (s, e) => UpdateIcons();
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(buttonBrowse, Dock.Right);
            top.Children.Add(buttonBrowse);
            top.Children.Add(_textBoxPath);

            _listIcons = new ListBox { MinHeight = 200, MinWidth = 320 };
            ScrollViewer.SetHorizontalScrollBarVisibility(_listIcons, ScrollBarVisibility.Disabled);
            _listIcons.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            _listIcons.SelectionChanged += (s, e) => _Select(_listIcons.SelectedIndex >= 0 ? _icons[_listIcons.SelectedIndex] : null);

            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            root.Children.Add(_listIcons);
            Content = root;

            var clearButton = new Button { Content = "Clear", Padding = new Thickness(8, 2, 8, 2) };
            clearButton.Click += (s, e) =>
            {
                _listIcons.SelectedIndex = -1;
                _Select(null);
                // No icon is a valid answer: it removes the icon.
                _enableAction?.Invoke(true);
            };
            Resources["clearButton"] = clearButton;

            _enableAction?.Invoke(false);
        }

        /// <summary>
        /// Asks for an icon file and lists its icons. A cancelled pick keeps the current list; a
        /// file without icons says so and leaves the list empty.
        /// </summary>
        public void UpdateIcons()
        {
            var path = FileDialogs.OpenFile.Invoke(new WindowOrForm(Window.GetWindow(this)), "Select Icon File",
                                                   UI.Resources.IconFilesFilter, _textBoxPath.Text);
            if (string.IsNullOrEmpty(path))
                return;

            _textBoxPath.Text = path;
            _icons = ResourceIcon.ExtractAllIcons(path);
            _listIcons.Items.Clear();
            _Select(null);
            if (_icons.Count == 0)
            {
                MessageBox.Show(Window.GetWindow(this), Messages.NoIconsError, CommonSettings.ProductNameFlavored,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            foreach (var icon in _icons)
                _listIcons.Items.Add(new Image { Source = IconUtil.ConvertToImage(icon), Width = 32, Height = 32, Margin = new Thickness(4) });
        }

        private void _Select(ResourceIcon icon)
        {
            SelectedIcon = icon;
            _enableAction?.Invoke(icon != null);
        }
    }
}
