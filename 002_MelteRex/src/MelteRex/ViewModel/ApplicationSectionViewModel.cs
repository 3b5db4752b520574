/*
 * Holds the configuration's applications in an observable collection, seen through its default
 * collection view, whose filter combines a case-insensitive name search with the checked status
 * filters and whose sort descriptions follow the selected sort. The IPC raises two events: a
 * configuration change rebuilds the whole list, and a flow change re-applies flow states to the
 * apps already listed. Both do their work on the UI dispatcher and end in RefreshView. The last
 * flow message is kept, so apps of a later configuration still get their flow state. App commands
 * go back to the service as UICommandApp messages through the IPC.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using MelteRex.Models;
using ObdeVio;
using ObdeVio.Models;
using static ObdeVio.Common.Constant;
using static ObdeVio.ViewModels.ConnectionViewModel;

namespace MelteRex.ViewModel
{
    /// <summary>
    /// The configuration's applications with the flow state the service reports for each, as the
    /// application page lists them (searched, filtered, sorted), and the app commands.
    /// </summary>
    public class ApplicationSectionViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on the UI thread whenever the listed applications change, so the page can check
        /// whether it still scrolls.
        /// </summary>
        public event EventHandler ScrollViewChanged;

        /// <summary>
        /// Source of ItemAppView; it is cleared and refilled only inside the dispatcher calls of
        /// the IPC handlers.
        /// </summary>
        private readonly ObservableCollection<AppData> _applications = new ObservableCollection<AppData>();
        /// <summary>
        /// Null until the first flow message; while it is null, ApplyFlow sets every app's
        /// appFlowInfo to null.
        /// </summary>
        private FlowData _flowData;
        /// <summary>
        /// Null until the first configuration arrives, so both access commands start disabled.
        /// </summary>
        private string _profileMode;
        private string _textSearch;
        private string _selectedSort;
        private string _selectedViewAs = ApplicationsMenuOptions.ViewAsOptions.Grid;
        private readonly RelayCommand _disableApplicationAccessCommand;
        private readonly RelayCommand _enableApplicationAccessCommand;

        public ApplicationSectionViewModel()
        {
            // The default view is shared by every binding to this collection, so the grid and the
            // list show the same filter and sort.
            ItemAppView = CollectionViewSource.GetDefaultView(_applications);
            // The predicate runs for each item on every Refresh, reading TextSearch and the
            // checkboxes at that moment.
            ItemAppView.Filter = item => IsShown((AppData)item);
            FilterItems = new List<CustomCheckBoxItemViewModel>
            {
                new CustomCheckBoxItemViewModel(ApplicationsMenuOptions.FilterOptions.Connected),
                new CustomCheckBoxItemViewModel(ApplicationsMenuOptions.FilterOptions.Disconnected),
                new CustomCheckBoxItemViewModel(ApplicationsMenuOptions.FilterOptions.Error),
                new CustomCheckBoxItemViewModel(ApplicationsMenuOptions.FilterOptions.UnmetRequirements),
                new CustomCheckBoxItemViewModel(ApplicationsMenuOptions.FilterOptions.ClearFilters)
            };
            // A checkbox change either refreshes the view or, for ClearFilters, unchecks them all.
            FilterItems.ForEach(item => item.PropertyChanged += FilterItem_PropertyChanged);
            // Set through the property rather than the field, so the ascending name sort
            // description is added at construction.
            SelectedSort = ApplicationsMenuOptions.SortOptions.Ascending;

            // These commands send a null id. Their CanExecute reads _profileMode, which is why
            // HandleConfigurationChange raises CanExecuteChanged after each configuration.
            _disableApplicationAccessCommand = new RelayCommand(_ => SendAppCommand(UICommandApp.MPA_DISABLE, null), _ => IsApplicationAccessSwitchable);
            _enableApplicationAccessCommand = new RelayCommand(_ => SendAppCommand(UICommandApp.MPA_ENABLE, null), _ => IsApplicationAccessSwitchable);
            LaunchAppCommand = new RelayCommand(parameter => LaunchApp(parameter as AppData), parameter => parameter is AppData);
            // Sends DISCONNECT with the app's id; CanExecute limits the parameter to an AppData.
            DisconnectAppCommand = new RelayCommand(parameter => SendAppCommand(UICommandApp.DISCONNECT, ((AppData)parameter).id), parameter => parameter is AppData);

            // The IPC raises these off the UI thread; each handler deserializes first and then
            // marshals to the dispatcher.
            IPC.GetInstance.ConfigurationChange += HandleConfigurationChange;
            IPC.GetInstance.FlowChange += HandleFlowChange;
        }

        #region Commands
        public ICommand DisableApplicationAccessCommand => _disableApplicationAccessCommand;
        public ICommand EnableApplicationAccessCommand => _enableApplicationAccessCommand;

        /// <summary>
        /// Parameter: the AppData. Connects the app's flow, and opens its launch URL when it has one.
        /// </summary>
        public ICommand LaunchAppCommand { get; }

        /// <summary>
        /// Parameter: the AppData.
        /// </summary>
        public ICommand DisconnectAppCommand { get; }
        #endregion

        #region Properties
        /// <summary>
        /// The applications after search, filters and sort; the grid and the list share it.
        /// </summary>
        public ICollectionView ItemAppView { get; }

        /// <summary>
        /// A copy of all applications, for the counts of the connection dialog.
        /// </summary>
        public List<AppData> Applications => _applications.ToList();

        public string TextSearch
        {
            get => _textSearch;
            set
            {
                _textSearch = value;
                OnPropertyChange("TextSearch");
                // Every change of the search text, such as each keystroke, re-runs the filter over
                // all apps.
                RefreshView();
            }
        }

        public List<string> SortItems { get; } = new List<string>
        {
            ApplicationsMenuOptions.SortOptions.Ascending,
            ApplicationsMenuOptions.SortOptions.Descending,
            ApplicationsMenuOptions.SortOptions.NewestFirst,
            ApplicationsMenuOptions.SortOptions.RecentlyUsed
        };

        public string SelectedSort
        {
            get => _selectedSort;
            set
            {
                _selectedSort = value;
                // DeferRefresh holds back the re-sort until disposal, so clearing and adding the
                // description cause one refresh, not two.
                using (ItemAppView.DeferRefresh())
                {
                    ItemAppView.SortDescriptions.Clear();
                    // Any other value, including null, falls through to the ascending name sort.
                    if (value == ApplicationsMenuOptions.SortOptions.Descending)
                    {
                        ItemAppView.SortDescriptions.Add(new SortDescription(nameof(AppData.name), ListSortDirection.Descending));
                    }
                    else if (value == ApplicationsMenuOptions.SortOptions.NewestFirst)
                    {
                        // Descending dates put the newest first.
                        ItemAppView.SortDescriptions.Add(new SortDescription(nameof(AppData.CreationDate), ListSortDirection.Descending));
                    }
                    else if (value == ApplicationsMenuOptions.SortOptions.RecentlyUsed)
                    {
                        // An app with no flow keeps whatever RecentlyUsed the configuration gave
                        // it.
                        ItemAppView.SortDescriptions.Add(new SortDescription(nameof(AppData.RecentlyUsed), ListSortDirection.Descending));
                    }
                    else
                    {
                        ItemAppView.SortDescriptions.Add(new SortDescription(nameof(AppData.name), ListSortDirection.Ascending));
                    }
                }
                OnPropertyChange("SelectedSort");
            }
        }

        /// <summary>
        /// The checked filters are combined with "or"; the last item clears them all.
        /// </summary>
        public List<CustomCheckBoxItemViewModel> FilterItems { get; }

        public List<string> ViewAsItems { get; } = new List<string>
        {
            ApplicationsMenuOptions.ViewAsOptions.Grid,
            ApplicationsMenuOptions.ViewAsOptions.List
        };

        public string SelectedViewAs
        {
            get => _selectedViewAs;
            set
            {
                _selectedViewAs = value;
                OnPropertyChange("SelectedViewAs");
                // Both visibilities are derived from SelectedViewAs, so they must be notified with
                // it.
                OnPropertyChange("GridAppVisibility");
                OnPropertyChange("ListAppVisibility");
            }
        }

        /// <summary>
        /// Any value other than List shows the grid, so exactly one of the two views is visible.
        /// </summary>
        public Visibility GridAppVisibility => SelectedViewAs == ApplicationsMenuOptions.ViewAsOptions.List ? Visibility.Collapsed : Visibility.Visible;

        public Visibility ListAppVisibility => SelectedViewAs == ApplicationsMenuOptions.ViewAsOptions.List ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The service switches application access only for the "all" profile mode.
        /// </summary>
        private bool IsApplicationAccessSwitchable => _profileMode == ProfileModeType.all.ToString();
        #endregion

        /// <summary>
        /// The service answers app commands with its next flow message.
        /// </summary>
        public static void SendAppCommand(string type, string id)
        {
            Trace.TraceInformation($"ApplicationSectionViewModel: app command {type} {id}");
            IPC.GetInstance.SendCommand(new UICommandAppMessage(new UICommandApp(type, id)));
        }

        #region Private methods
        private void LaunchApp(AppData app)
        {
            // The network access launch URL wins. The isolation URL is used only when the launch
            // URL is null or empty.
            string url = app.application_access?.network_access?.launch_url;
            if (string.IsNullOrEmpty(url))
            {
                url = app.application_access?.isolation_access?.url;
            }
            // Example: with no URL, CONNECT is sent and nothing opens; with a URL, LAUNCH is sent
            // and the URL opens in its default handler through the shell.
            SendAppCommand(string.IsNullOrEmpty(url) ? UICommandApp.CONNECT : UICommandApp.LAUNCH, app.id);
            if (!string.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        private bool IsShown(AppData app)
        {
            // A null name counts as empty, so any non-empty search hides an app that has no name.
            if (!string.IsNullOrEmpty(TextSearch) && (app.name ?? "").IndexOf(TextSearch, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            List<string> filters = FilterItems.Where(item => item.IsChecked).Select(item => item.Text).ToList();
            // Example: with Connected and Error checked, a connected app and an errored app pass,
            // and a disconnected one is hidden. MatchesFilter returns false for ClearFilters.
            return filters.Count == 0 || filters.Any(filter => MatchesFilter(app, filter));
        }

        private static bool MatchesFilter(AppData app, string filter)
        {
            // An app that no flow message names counts as none.
            FlowState state = app.appFlowInfo?.FlowState ?? FlowState.none;
            if (filter == ApplicationsMenuOptions.FilterOptions.Connected)
            {
                return state == FlowState.connected;
            }
            if (filter == ApplicationsMenuOptions.FilterOptions.Disconnected)
            {
                // Disconnected covers apps never connected (none) as well as disconnected and
                // expired ones.
                return state == FlowState.none || state == FlowState.disconnected || state == FlowState.expired;
            }
            if (filter == ApplicationsMenuOptions.FilterOptions.Error)
            {
                return state == FlowState.error;
            }
            // UnmetRequirements ignores flow state and looks only at IsApplicable.
            return filter == ApplicationsMenuOptions.FilterOptions.UnmetRequirements && !app.IsApplicable;
        }

        private void FilterItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            CustomCheckBoxItemViewModel item = (CustomCheckBoxItemViewModel)sender;
            // Unchecking ClearFilters, and any change to another item, only refreshes.
            if (item.Text == ApplicationsMenuOptions.FilterOptions.ClearFilters && item.IsChecked)
            {
                // Each unchecked item comes back here and refreshes the view.
                FilterItems.ForEach(filterItem => filterItem.IsChecked = false);
                return;
            }
            RefreshView();
        }

        /// <summary>
        /// Takes the app's flow from the last flow message; RecentlyUsed follows the flow's.
        /// </summary>
        private void ApplyFlow(AppData app)
        {
            // The flow infos are searched by their ApplicationId, not by their keys, and the first
            // match wins.
            app.appFlowInfo = _flowData?.applicationFlowInfo?.Values.FirstOrDefault(info => info.ApplicationId == app.id);
            if (app.appFlowInfo != null)
            {
                // When no flow is found, RecentlyUsed keeps its previous value, while appFlowInfo
                // becomes null.
                app.RecentlyUsed = app.appFlowInfo.RecentlyUsed;
            }
        }

        private void RefreshView()
        {
            // Refresh re-runs the filter and the sort for all items.
            ItemAppView.Refresh();
            // Bindings to Applications re-read a fresh copy, so the dialog counts follow the list.
            OnPropertyChange("Applications");
            ScrollViewChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region IPC event handlers
        /// <summary>
        /// The list is rebuilt from each configuration, since the service sends the applications
        /// whole; the collection only changes on the UI thread.
        /// </summary>
        private void HandleConfigurationChange(object sender, IPC.IPCEventArgs e)
        {
            // Deserialized on the IPC's thread, before the dispatcher call.
            Configuration configuration = IPC.Deserialize<Configuration>(e.Json);
            // Invoke blocks until the UI thread is done, so the CanExecuteChanged calls below see
            // the new profile mode.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A configuration without these parts leaves _profileMode null, which disables
                // both access commands.
                _profileMode = configuration.ts?.connection_profile?.profile_mode;
                _applications.Clear();
                // A configuration with no applications empties the list.
                foreach (AppData app in configuration.applications ?? new List<AppData>())
                {
                    ApplyFlow(app);
                    _applications.Add(app);
                }
                RefreshView();
            });
            _disableApplicationAccessCommand.RaiseCanExecuteChanged();
            _enableApplicationAccessCommand.RaiseCanExecuteChanged();
        }

        private void HandleFlowChange(object sender, IPC.IPCEventArgs e)
        {
            FlowData flowData = IPC.Deserialize<FlowData>(e.Json);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The new message replaces the old one whole, so an app it does not name loses its
                // flow info and shows as none.
                _flowData = flowData;
                foreach (AppData app in _applications)
                {
                    ApplyFlow(app);
                }
                RefreshView();
            });
        }
        #endregion
    }
}
