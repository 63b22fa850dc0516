/*
 * Shows the active layer's object maps as editable rows of IP routes and writes every edit
 * straight back into that list of strings. RefreshSettings parses each stored string into a row
 * object that keeps the exact stored text, so that Remove can find it again. Add and delete change
 * the list and then rebuild the rows. A row's Route or Action setter reparses the shown text
 * together with the action, removes the old string and adds the rebuilt one. After each change the
 * config app's title is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xenocode.Client.Attributes;
using PelvaZa.Config;
using Braretro.Cmd;
using Braretro.Common.Logging;
using System.Text.RegularExpressions;
using Braretro.Cmd.BraretroScript;
using System.Windows.Input;
using RouteProtocol = Braretro.Cmd.BraretroScript.RouteCommand.RouteProtocol;

namespace TelvoVex.UI.EditorPanel.Network
{
    /// <summary>
    /// Interaction logic for IpRestrictionsPanelControl.xaml
    /// </summary>
    public partial class IpRestrictionsPanelControl : UserControl
    {
        /// <summary>
        /// Holds the config whose active layer's ObjectMaps this panel reads and edits; it is also
        /// used to refresh the title after each change.
        /// </summary>
        private IConfigApp _configApp;

        public IpRestrictionsPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;

            // Nothing is selected yet; DataGrid_SelectedCellsChanged enables the button once a row
            // is selected.
            buttonRemove.IsEnabled = false;
            Helper.SetActionButtonImage(this, buttonAdd, "icon-file-import-solid{0}");
            // The Delete key in the grid runs the same path as the Remove button.
            dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
        }

        public void Reset()
        {
            // Clears only the rows; the stored object maps are left as they are.
            dataGrid.ItemsSource = null;
        }

        public void RefreshSettings()
        {
            // A fresh list replaces the old rows on every call, so row objects from an earlier
            // call are no longer shown.
            List<IpRestrictionDataGridObject> _datagridObjects = new List<IpRestrictionDataGridObject>();

            foreach (string objectMap in _configApp.Config.Layers.ActiveLayer.ObjectMaps)
            {
                // No action is passed, so the action comes from the destination. A map with no
                // destination fails here, because its destination stays null, and null equals
                // neither the source nor 0.0.0.0.
                Return<RouteEntry> result = RouteEntry.Parse(objectMap);

                if (result.IsFailure)
                {
                    // Parsing failed
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to parse an object map: {0}", objectMap);
                    // A map that cannot be parsed stays in the config but gets no row.
                    continue;
                }

                _datagridObjects.Add(new IpRestrictionDataGridObject(_configApp, new RouteEntry(result.Value.RouteAction, result.Value.Source, result.Value.Destination, objectMap)));
            }

            dataGrid.ItemsSource = _datagridObjects;
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            // Adds an Allow rule whose destination equals its source, a form that Parse accepts.
            _configApp.Config.Layers.ActiveLayer.ObjectMaps.Add("ip://*.vendor.example@*.vendor.example");
            RefreshSettings();
            _configApp.RefreshTitle();
            // Selects the last row, which is where the new map appears if ObjectMaps keeps the
            // order in which items were added.
            dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            _DoDelete();
        }

        private void _DoDelete()
        {
            // Each selected row takes its own stored string out of ObjectMaps; the refresh below
            // then discards the rows.
            foreach (var item in dataGrid.SelectedItems)
            {
                ((IpRestrictionDataGridObject)item).Remove();
            }

            // Read before the refresh, because the refresh replaces ItemsSource and with it the
            // selection.
            int index = dataGrid.SelectedIndex;

            RefreshSettings();
            _configApp.RefreshTitle();

            // Clamps the index to the new last row. For example, deleting row 4 of rows 0 to 4
            // leaves 4 rows, so index 4 becomes 3. An empty grid gives -1, which clears the
            // selection.
            if (index >= dataGrid.Items.Count)
            {
                index = dataGrid.Items.Count - 1;
            }

            dataGrid.SelectedIndex = index;
        }

        private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs whenever the button is enabled or disabled, reapplying its icon through the
            // same helper the constructor uses.
            Helper.SetActionButtonImage(this, sender as Button, "icon-file-import-solid{0}");
        }

        private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, sender as Button, "icon-trash-alt-solid{0}");
        }

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // The Remove button follows whether any row is selected.
            buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
        }

        [RenameSymbol(false)]
        private enum RouteActionComboBoxItem
        {
            Allow,
            Deny,
        }

        /// <summary>
        /// One grid row bound to a single stored object map; its setters keep the config string in
        /// step with what the row shows.
        /// </summary>
        private class IpRestrictionDataGridObject
        {
            /// <summary>
            /// One array shared by all rows as the choices for the action column.
            /// </summary>
            private static readonly RouteActionComboBoxItem[] _actionOptions = { RouteActionComboBoxItem.Allow, RouteActionComboBoxItem.Deny };

            private IConfigApp _configApp;

            /// <summary>
            /// This must be able to be set back into the original Raw Value format while retaining any unused information.
            /// </summary>
            private RouteEntry _routeEntry;

            /// <summary>
            /// The shown text is only the source part; see RouteEntry.ToRoute.
            /// </summary>
            public string Route
            {
                get => _routeEntry.ToRoute();
                set
                {
                    Return<RouteEntry> result = RouteEntry.Parse(value, Action);

                    // On failure, the entry and the config are left unchanged.
                    if (result.IsFailure)
                    {
                        // Parsing failed.
                        throw new ArgumentException(result.ErrorMsg);
                    }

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

                    if (result.IsFailure)
                    {
                        // Parsing seriously failed?
                        throw new ArgumentException(result.ErrorMsg);
                    }

                    _SetNewRouteEntry(result.Value);

                    _configApp.RefreshTitle();
                }
            }

            public IpRestrictionDataGridObject(IConfigApp configApp, RouteEntry routeEntry)
            {
                _configApp = configApp;
                _routeEntry = routeEntry;
            }

            public void Remove()
            {
                // Takes this row's stored string out of ObjectMaps; the row then has no entry
                // until _SetNewRouteEntry gives it one.
                _configApp.Config.Layers.ActiveLayer.ObjectMaps.Remove(_routeEntry.RawValue);

                _routeEntry = null;
            }

            private void _SetNewRouteEntry(RouteEntry routeEntry)
            {
                // The old string is removed before the new one is added, so an edit replaces the
                // stored map instead of adding a second one.
                Remove();
                _routeEntry = routeEntry;
                _configApp.Config.Layers.ActiveLayer.ObjectMaps.Add(_routeEntry.RawValue);
            }
        }

        /// <summary>
        /// Parsed form of one object map: the action, the source and destination hosts, and the raw
        /// string used to store it in ObjectMaps and find it there.
        /// </summary>
        private class RouteEntry
        {
            // Pattern that matches an ObjectMap.
            private static readonly Regex _ObjectMapPattern = new Regex(@"^(?:(?<protocol>\w+)://)?(?:(?<source>[\w\*\.\-:%]+(/\d*)?)(?:(?<separator>[@])(?<destination>[\w\*\.\-:%]+(/\d*)?))?)\z",
                RegexOptions.CultureInvariant | RegexOptions.Compiled);

            // Pattern to match a block IP entry (all leading 0s, so 1-N octets of 0). For example, 0.0.0.0.
            private static readonly Regex _BlockIPObjectMapPattern = new Regex(@"^(?:(?:0+(?:\.0+){3})|(?:0+(?:\.0+){7}))\z", RegexOptions.CultureInvariant | RegexOptions.Compiled);

            // Addresses we report back for blocking have to be valid IP address strings.
            private const string _NonRoutableAddress = "0.0.0.0";
            private const string _Wildcard = "*";

            /// <summary>
            /// The fields are readonly, so an edit builds a new RouteEntry rather than changing an
            /// existing one.
            /// </summary>
            public readonly RouteActionComboBoxItem RouteAction;
            public readonly string Source;
            public readonly string Destination;
            /// <summary>
            /// Serves as the key for removal from ObjectMaps, so it must match the stored string
            /// exactly.
            /// </summary>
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
                {
                    return Return.Failed("The route cannot be empty");
                }

                Match objectMapMatcher = _ObjectMapPattern.Match(value);

                if (!objectMapMatcher.Success)
                {
                    return Return.Failed(TelvoVex.UI.Resources.VmIpControl_RouteParseFailed);
                }

                // A missing protocol yields success with null; a name that is not a RouteProtocol
                // member fails.
                Return<RouteProtocol?> protocolRet = _GetProtocol(objectMapMatcher);

                if (protocolRet.IsFailure)
                {
                    return protocolRet.AsFailed();
                }

                // An explicit protocol must be Ip; any other RouteProtocol member is rejected,
                // with its name in the message.
                if (protocolRet.Value.HasValue)
                {
                    switch (protocolRet.Value.Value)
                    {
                        case Braretro.Cmd.BraretroScript.RouteCommand.RouteProtocol.Ip:
                            // ok.
                            break;

                        default:
                            return Return.Failed(string.Format(TelvoVex.UI.Resources.VmIpControl_NotSupportedProtocol1, protocolRet.Value.Value));
                    }
                }

                // SOURCE

                string source = _GetSource(objectMapMatcher);

                // ROUTEACTION

                RouteActionComboBoxItem parsedRouteAction = RouteActionComboBoxItem.Allow;

                // Comparing the nullable with default is a null check: an action passed in wins,
                // and otherwise the action is read from the destination.
                if (routeAction != default)
                {
                    parsedRouteAction = routeAction.Value;
                }
                else
                {
                    parsedRouteAction = _GetRouteAction(objectMapMatcher);
                }

                // DESTINATION

                string destination = _GetDestination(objectMapMatcher, source, routeAction);

                if (destination != source && destination != _NonRoutableAddress)
                {
                    // Behavior of the routing library is that you can do deny-style rules (e.g. 0.0.0.0@something_i_dont_trust.com
                    // and allow style rules (e.g. *.vendor.example@x.clientaccess.vendor.example), but we are not comfortable about it so
                    // don't'.
                    return Return.Failed(TelvoVex.UI.Resources.VmIpControl_RouteParseFailed);
                }

                // FINALLY

                string rawValue = "ip://" + source;
                
                if (!string.IsNullOrEmpty(destination))
                {
                    // The separator group can only hold '@', and '@' is also the fallback when the
                    // text had none.
                    string separator = _GetSeparator(objectMapMatcher);

                    rawValue = rawValue + separator + destination;
                }

                return Return.Success(new RouteEntry(parsedRouteAction, source, destination, rawValue));
            }

            public string ToRoute()
            {
                if (string.IsNullOrEmpty(Source))
                {
                    return _NonRoutableAddress;
                }

                if (Source == _NonRoutableAddress)
                {
                    // Everything gets blocked, so just equivalent to an empty wildcard
                    return _Wildcard;
                }

                return Source;
            }

            private static RouteActionComboBoxItem _GetRouteAction(Match matcher)
            {
                RouteActionComboBoxItem routeAction = RouteActionComboBoxItem.Allow;

                // ROUTE ACTION
                Group destinationGroup = matcher.Groups["destination"];

                if (destinationGroup.Success)
                {
                    if (_BlockIPObjectMapPattern.IsMatch(destinationGroup.Value))
                    {
                        routeAction = RouteActionComboBoxItem.Deny;
                    }
                    else
                    {
                        routeAction = RouteActionComboBoxItem.Allow;
                    }
                }

                return routeAction;
            }

            private static string _GetSeparator(Match matcher) {
                Group separatorGroup = matcher.Groups["separator"];

                if (separatorGroup.Success)
                {
                    return separatorGroup.Value;
                }

                return "@";
            }

            private static string _GetDestination(Match matcher, string source, RouteActionComboBoxItem? routeAction)
            {
                Group destinationGroup = matcher.Groups["destination"];

                if (destinationGroup.Success)
                {
                    return destinationGroup.Value;
                }
                else
                {
                    if (routeAction.HasValue)
                    {
                        switch (routeAction.Value)
                        {
                            case RouteActionComboBoxItem.Allow:
                                // ${source}@${source}
                                return source;
                            case RouteActionComboBoxItem.Deny:
                                if (!destinationGroup.Success || string.IsNullOrEmpty(destinationGroup.Value))
                                {
                                    // ${source}@0.0.0.0
                                    return _NonRoutableAddress;
                                }
                                break;
                        }
                    }
                }

                return null;
            }

            private static string _GetSource(Match matcher) {
                Group sourceGroup = matcher.Groups["source"];

                if (sourceGroup.Success)
                {
                    if (sourceGroup.Value == _Wildcard)
                    {
                        // * is kept, not turned into 0.0.0.0, so allowing it stores *@* and denying it *@0.0.0.0.
                        return _Wildcard;
                    }

                    return sourceGroup.Value;
                }
                else
                {
                    //This should never be hit, because regex.
                    return _NonRoutableAddress;
                }
            }

            /// <summary>
            /// Returns success with null when the text has no protocol prefix. The name is matched
            /// to RouteProtocol without regard to case, so 'IP' and 'ip' both give Ip.
            /// </summary>
            private static Return<RouteProtocol?> _GetProtocol(Match matcher)
            {
                RouteProtocol? protocol = null;
                Group protocolGroup = matcher.Groups["protocol"];

                if (protocolGroup.Success)
                {
                    RouteProtocol localProtocol = default;

                    if (Enum.TryParse(protocolGroup.Value, ignoreCase: true, out localProtocol))
                    {
                        protocol = localProtocol;
                        return Return.Success(protocol);
                    }
                    else
                    {
                        return Return.Failed(TelvoVex.UI.Resources.VmIpControl_ProtocolParseFailed);
                    }
                }

                return Return.Success(protocol);
            }
        }
    }
}
