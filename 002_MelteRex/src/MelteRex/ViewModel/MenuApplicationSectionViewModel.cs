/*
 * Backs an application's menu from one AppData: a mode label, the session's remaining time, and
 * commands that send CONNECT, DISCONNECT or MPA_APP_EXTEND_SESSION with the app's id through
 * ApplicationSectionViewModel.SendAppCommand. UpdateData is the only way to swap the AppData; it
 * re-notifies every binding and every command. The constructor must build the commands before it
 * calls UpdateData, because UpdateData raises their CanExecuteChanged. RemainingTime is computed
 * on each read, so it refreshes only when a binding re-reads it.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using MelteRex.Models;
using MelteRex.Properties.Languages;
using static ObdeVio.ViewModels.ConnectionViewModel;

namespace MelteRex.ViewModel
{
    /// <summary>
    /// View model of an application's "⋯" menu: its access mode, the time left of its session,
    /// and connect, disconnect and extend-session commands.
    /// </summary>
    public class MenuApplicationSectionViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private AppData _appData;
        private readonly RelayCommand _connectCommand;
        private readonly RelayCommand _disconnectCommand;
        private readonly RelayCommand _extendSessionCommand;

        /// <summary>
        /// appData may be null; UpdateData sets it later.
        /// </summary>
        public MenuApplicationSectionViewModel(AppData appData)
        {
            // The lambdas read _appData when they run, so after UpdateData they act on the new
            // app. Execute dereferences _appData.id, and the CanExecute predicates guard against
            // null: a null _appData disables connect and disconnect, and a null Session disables
            // extend.
            _connectCommand = new RelayCommand(_ => ApplicationSectionViewModel.SendAppCommand(UICommandApp.CONNECT, _appData.id), _ => _appData != null && !IsConnected);
            _disconnectCommand = new RelayCommand(_ => ApplicationSectionViewModel.SendAppCommand(UICommandApp.DISCONNECT, _appData.id), _ => _appData != null && IsConnected);
            _extendSessionCommand = new RelayCommand(_ => ApplicationSectionViewModel.SendAppCommand(UICommandApp.MPA_APP_EXTEND_SESSION, _appData.id), _ => Session != null);
            UpdateData(appData);
        }

        public ICommand ConnectCommand => _connectCommand;
        public ICommand DisconnectCommand => _disconnectCommand;
        public ICommand ExtendSessionCommand => _extendSessionCommand;

        public AppData AppData => _appData;

        /// <summary>
        /// Any access_mode other than the name of AccessModeType.network gives the application
        /// label, including a null _appData.
        /// </summary>
        public string ModeText => _appData?.access_mode == AccessModeType.network.ToString() ? Resources.MenuApplicationSection_ModeAccess : Resources.MenuApplicationSection_ModeApplication;

        /// <summary>
        /// The session's time left in its largest whole unit, e.g. "3 hours remaining"; empty when
        /// the app has no session.
        /// </summary>
        public string RemainingTime
        {
            get
            {
                if (Session == null)
                {
                    return string.Empty;
                }
                // Both sides are in UTC, so the difference does not depend on the local clock
                // offset.
                TimeSpan left = Session.ExpireTime.ToUniversalTime() - DateTime.UtcNow;
                // A flow state of expired shows as expired even while time is still left.
                if (left <= TimeSpan.Zero || _appData.appFlowInfo.FlowState == FlowState.expired)
                {
                    return Resources.MenuApplicationSection_Expired;
                }
                (int count, string one, string many) = left.TotalDays >= 1 ? ((int)left.TotalDays, Resources.MenuApplicationSection_Day, Resources.MenuApplicationSection_Days)
                    : left.TotalHours >= 1 ? ((int)left.TotalHours, Resources.MenuApplicationSection_Hour, Resources.MenuApplicationSection_Hours)
                    : left.TotalMinutes >= 1 ? ((int)left.TotalMinutes, Resources.MenuApplicationSection_Minute, Resources.MenuApplicationSection_Minutes)
                    : ((int)left.TotalSeconds, Resources.MenuApplicationSection_Second, Resources.MenuApplicationSection_Seconds);
                // For example, 1 day 5 hours has TotalDays 1.2, so it shows a count of 1 with the
                // singular day text. 90 minutes has TotalHours 1.5, so it shows a count of 1 with
                // the singular hour text.
                return $"{count} {(count == 1 ? one : many)} {Resources.MenuApplicationSection_Remaining}";
            }
        }

        /// <summary>
        /// Connecting counts as connected, as for the app page's buttons.
        /// </summary>
        private bool IsConnected => _appData?.appFlowInfo?.FlowState == FlowState.connected || _appData?.appFlowInfo?.FlowState == FlowState.connecting;

        private ApplicationSession Session
        {
            get
            {
                ApplicationSession session = _appData?.appFlowInfo?.ApplicationSession;
                // A default ExpireTime counts as no session, so RemainingTime is empty and
                // extend-session is disabled.
                return session == null || session.ExpireTime == default ? null : session;
            }
        }

        public void UpdateData(AppData appData)
        {
            _appData = appData;
            // A null property name tells bindings that every property changed, so ModeText,
            // RemainingTime and AppData are all read again.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            // Command availability depends on _appData, but PropertyChanged does not reach
            // ICommand consumers, so each command raises its own change.
            _connectCommand.RaiseCanExecuteChanged();
            _disconnectCommand.RaiseCanExecuteChanged();
            _extendSessionCommand.RaiseCanExecuteChanged();
        }
    }
}
