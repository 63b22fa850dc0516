/*
 * Lists the active layer's IP route entries in a grid, lets the user add, edit and delete them,
 * and writes each change straight into the layer's object-map strings. RefreshSettings parses
 * every stored string with RouteEntry.Parse into one row object. A row's Route and Action setters
 * re-parse with the other half kept, swap the old raw string for the new one and refresh the
 * title. Adding and deleting change the object maps first and then rebuild the whole row list from
 * them.
 */
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Braretro.Cmd;
using Braretro.Cmd.BraretroScript;
using TelvoVex.UI;

namespace TelvoVex.UI.EditorPanel.Network
{
    public partial class IpRestrictionsPanelControl : UserControl
    {
        /// <summary>
        /// Wraps one parsed entry for the grid. It keeps the entry whose RawValue is the exact
        /// string held in the layer, and Remove looks up that string.
        /// </summary>
        private class IpRestrictionDataGridObject
        {
            private static readonly RouteActionComboBoxItem[] _actionOptions =
                new[] { RouteActionComboBoxItem.Allow, RouteActionComboBoxItem.Deny };
            private IConfigApp _configApp;
            private RouteEntry _routeEntry;
            public string Route
            {
                get => _routeEntry.ToRoute();
                // The current action is passed in, so typed text only changes the address. A parse
                // failure throws before anything is stored, so the layer keeps its old string.
                set
                {
                    Return<RouteEntry> result = RouteEntry.Parse(value, this.Action);
                    if (result.IsFailure) throw new ArgumentException(result.ErrorMsg);
                    _SetNewRouteEntry(result.Value);
                    _configApp.RefreshTitle();
                }
            }

            public RouteActionComboBoxItem[] ActionOptions => _actionOptions;

            public RouteActionComboBoxItem Action
            {
                get => _routeEntry.RouteAction;
                set
                {
                    Return<RouteEntry> result = RouteEntry.Parse(Route, value);
                    if (result.IsFailure) throw new ArgumentException(result.ErrorMsg);
                    _SetNewRouteEntry(result.Value);
                    _configApp.RefreshTitle();
                }
            }

            public IpRestrictionDataGridObject(IConfigApp configApp, RouteEntry routeEntry)
            {
                _configApp = configApp;
                _routeEntry = routeEntry;
            }

            /// <summary>
            /// Deletes this row's exact stored string from the layer and drops the entry.
            /// </summary>
            public void Remove()
            {
                _configApp.ActiveLayer.ObjectMaps.Remove(_routeEntry.RawValue);
                _routeEntry = null;
            }

            /// <summary>
            /// Removes the old string before adding the new one, so an edit replaces the map
            /// instead of duplicating it. Remove clears the field, which is then set to the new
            /// entry.
            /// </summary>
            private void _SetNewRouteEntry(RouteEntry routeEntry)
            {
                Remove();
                _routeEntry = routeEntry;
                _configApp.ActiveLayer.ObjectMaps.Add(_routeEntry.RawValue);
            }
        }

        /// <summary>
        /// Immutable parse result: an action, a source, a destination and the raw string as it is
        /// stored in the layer.
        /// </summary>
        private class RouteEntry
        {
            private static readonly Regex _ObjectMapPattern =
                new Regex(@"^(?:(?<protocol>\w+)://)?(?:(?<source>[\w\*\.\-:%]+(/\d*)?)(?:(?<separator>[@])(?<destination>[\w\*\.\-:%]+(/\d*)?))?)\z",
                          RegexOptions.CultureInvariant | RegexOptions.Compiled);
            /// <summary>
            /// Matches an all-zero address of four or eight dot-separated zero groups, such as
            /// 0.0.0.0. A destination of this kind marks a Deny entry.
            /// </summary>
            private static readonly Regex _BlockIPObjectMapPattern =
                new Regex(@"^(?:(?:0+(?:\.0+){3})|(?:0+(?:\.0+){7}))$",
                          RegexOptions.CultureInvariant | RegexOptions.Compiled);
            private const string _NonRoutableAddress = "0.0.0.0";
            private const string _Wildcard = "*";
            public readonly RouteActionComboBoxItem RouteAction;
            public readonly string Source;
            public readonly string Destination;
            public readonly string RawValue;
            public RouteEntry(RouteActionComboBoxItem action, string source, string destination, string rawValue)
            {
                RouteAction = action;
                Source = source;
                Destination = destination;
                RawValue = rawValue;
            }

            public static Return<RouteEntry> Parse(string value, RouteActionComboBoxItem? routeAction = null)
            {
                if (string.IsNullOrEmpty(value))
                    return (Return<RouteEntry>)Return.Failed("The route cannot be empty");

                Match objectMapMatcher;
                Return<Nullable<RouteCommand.RouteProtocol>> protocol;
                string source, destination;
                RouteActionComboBoxItem action;
                string rawValue;

                objectMapMatcher = _ObjectMapPattern.Match(value);
                if (!objectMapMatcher.Success)
                    return (Return<RouteEntry>)Return.Failed(Properties.Resources.VmIpControl_RouteParseFailed);
                protocol = _GetProtocol(objectMapMatcher);
                if (protocol.IsFailure) return (Return<RouteEntry>)protocol.AsFailed();
                // A missing protocol is accepted, but an explicit one must be ip.
                if (protocol.Value.HasValue)
                    switch (protocol.Value.Value)
                    {
                        case RouteCommand.RouteProtocol.ip:
                            break;
                        default:
                            return (Return<RouteEntry>)Return.Failed(
                                string.Format(Properties.Resources.VmIpControl_NotSupportedProtocol1, protocol.Value.Value));
                    }
                source = _GetSource(objectMapMatcher);
                action = RouteActionComboBoxItem.Allow;
                if (routeAction != null)
                    action = (RouteActionComboBoxItem)routeAction;
                else
                    action = _GetRouteAction(objectMapMatcher);
                destination = _GetDestination(objectMapMatcher, source, routeAction);
                if (destination != source && destination != _NonRoutableAddress)
                    return (Return<RouteEntry>)Return.Failed(Properties.Resources.VmIpControl_RouteParseFailed);
                rawValue = $"ip://{source}";
                if (!string.IsNullOrEmpty(destination))
                {
                    string separator = _GetSeparator(objectMapMatcher);
                    rawValue += separator + destination;
                }
                if (routeAction == null)
                    rawValue = value;

                return Return.Success(new RouteEntry(action, source, destination, rawValue));
            }

            public string ToRoute()
            {
                if (string.IsNullOrEmpty(Source))
                    return _NonRoutableAddress;
                if (Source == _NonRoutableAddress)
                    return _Wildcard;
                return Source;
            }
            private static RouteActionComboBoxItem _GetRouteAction(Match matcher)
            {
                RouteActionComboBoxItem action = RouteActionComboBoxItem.Allow;
                Group destination = matcher.Groups["destination"];
                if (destination.Success)
                {
                    if (_BlockIPObjectMapPattern.IsMatch(destination.Value))
                        action = RouteActionComboBoxItem.Deny;
                    else
                        action = RouteActionComboBoxItem.Allow;
                }
                return action;
            }

            /// <summary>
            /// Keeps the parsed separator, or falls back to @ when there is none.
            /// </summary>
            private static string _GetSeparator(Match matcher)
            {
                Group separator = matcher.Groups["separator"];
                if (separator.Success)
                    return separator.Value;
                return "@";
            }

            private static string _GetDestination(Match matcher, string source, RouteActionComboBoxItem? routeAction)
            {
                Group destination = matcher.Groups["destination"];

                if (destination.Success)
                    return destination.Value;
                if (routeAction != null)
                    switch (routeAction.Value)
                    {
                        case RouteActionComboBoxItem.Allow:
                            return source;
                        case RouteActionComboBoxItem.Deny:
                            if (!destination.Success || string.IsNullOrEmpty(destination.Value))
                                return _NonRoutableAddress;
                            break;
                    }
                return null;
            }

            private static string _GetSource(Match matcher)
            {
                Group source = matcher.Groups["source"];

                if (source.Success)
                {
                    if (source.Value == _Wildcard)
                        return _Wildcard;
                    return source.Value;
                }
                return _NonRoutableAddress;
            }

            /// <summary>
            /// Returns success with null when no protocol was written. A written name is matched to
            /// the enum ignoring case, and an unknown name is a failure.
            /// </summary>
            private static Return<Nullable<RouteCommand.RouteProtocol>> _GetProtocol(Match matcher)
            {
                Nullable<RouteCommand.RouteProtocol> protocol = null;
                Group protocolGroup = matcher.Groups["protocol"];
                if (protocolGroup.Success)
                {
                    RouteCommand.RouteProtocol proto = RouteCommand.RouteProtocol.ip;
                    if (Enum.TryParse(protocolGroup.Value, true, out proto))
                    {
                        protocol = proto;
                        return Return.Success(protocol);
                    }

                    return (Return<Nullable<RouteCommand.RouteProtocol>>)Return.Failed(
                        Properties.Resources.VmIpControl_ProtocolParseFailed);
                }

                return Return.Success(protocol);
            }
        }

        [Xenocode.Client.Attributes.RenameSymbol(false)]
        private enum RouteActionComboBoxItem
        {
            Allow = 0,
            Deny = 1,
        }
        private IConfigApp _configApp;
        public IpRestrictionsPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;
            // Remove stays disabled until DataGrid_SelectedCellsChanged sees a selection.
            buttonRemove.IsEnabled = false;
            Helper.SetActionButtonImage(this, buttonAdd, @"icon-file-import-solid{0}");
            // The Delete key in the grid runs the same removal as the Remove button.
            dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));

        }

        public void Reset()
        {
            dataGrid.ItemsSource = null;
        }

        public void RefreshSettings()
        {
            List<IpRestrictionDataGridObject> result = new List<IpRestrictionDataGridObject>();

            foreach (string rawObjectMap in _configApp.ActiveLayer.ObjectMaps)
            {
                // Each string is parsed without an action, so each row's action is inferred and
                // its RawValue is the stored string itself. A string that doesn't parse is logged
                // and left out of the grid, but it stays in the layer.
                Return<RouteEntry> entry = RouteEntry.Parse(rawObjectMap);
                if (entry.IsFailure)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to parse an object map: {0}", new object[] { rawObjectMap });
                    continue;
                }
                result.Add(new IpRestrictionDataGridObject(_configApp, entry.Value));
            }
            // Replacing ItemsSource rebuilds all rows and drops the old row objects.
            dataGrid.ItemsSource = result;
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            _configApp.ActiveLayer.ObjectMaps.Add("ip://*.vendor.example@*.vendor.example");
            RefreshSettings();
            _configApp.RefreshTitle();
            // Selects the last row of the rebuilt grid.
            dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            _DoDelete();
        }

        private void _DoDelete()
        {
            // Only layer strings are removed here, not grid items, so SelectedItems doesn't change
            // while it is enumerated.
            foreach (IpRestrictionDataGridObject dgo in dataGrid.SelectedItems)
                dgo.Remove();
            // The index is read before RefreshSettings replaces the rows and is then clamped.
            // Example: with three rows and the third deleted, index 2 becomes 1. If no rows remain
            // it becomes -1, which clears the selection.
            var index = dataGrid.SelectedIndex;
            RefreshSettings();
            _configApp.RefreshTitle();
            if (index >= dataGrid.Items.Count)
                index = dataGrid.Items.Count - 1;
            dataGrid.SelectedIndex = index;
        }

        private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, sender as Button, @"icon-file-import-solid{0}");
        }

        private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, sender as Button, @"icon-trash-alt-solid{0}");
        }

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
        }
    }
}
