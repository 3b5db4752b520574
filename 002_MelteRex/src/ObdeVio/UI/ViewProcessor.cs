/*
 * Connects the tray icon, its popup menu and the app's windows to events from the IPC singleton,
 * the theme watcher and display-setting changes, and swaps windows as the service reports new
 * authentication states. The constructor loads languages and the theme, builds the taskbar icon
 * before any window, then subscribes its handlers. Authentication events are filtered for
 * duplicates in GetInstance_AuthenticationChange before OnAuthenticationStateChange moves between
 * the login, connection and reauthentication windows. Configuration events open or close a
 * posture-failure dialog, and service messages open an error window. Shared state sits in static
 * fields, chiefly DialogIsOpen, whose Dispatcher most handlers use to reach the UI thread, and
 * _authenticationData, the last state acted on.
 */
using CommandLine;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO.Pipes;
using System.Management;
using System.Threading;
using System.Windows;
using static ObdeVio.Common.Constant;
using Languages = MelteRex.Properties.Languages;
using ObdeVio.ViewModels;
using Forms = System.Windows.Forms;
using ObdeVio.Models;
using Configuration = ObdeVio.Models.Configuration;
using DeviceStatus = ObdeVio.Models.DeviceStatus;
using MelteRex.UI;
using MelteRex.ViewModel;
using Microsoft.Web.WebView2.Core;
using ObdeVio.Common;
using System.Windows.Resources;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using ObdeVio.UI.Dialogs;
using MelteRex.UI.Dialogs;

namespace ObdeVio.UI
{
    /// <summary>
    /// Built once with the parsed command-line options; most state is static so the static
    /// sign-out, failure and reset helpers can reach it.
    /// </summary>
    public class ViewProcessor
    {
        /// <summary>
        /// Starts with an empty handler, so OnSignOut can raise it without checking for null.
        /// </summary>
        public static event EventHandler DialogIsOpenChange = (_, _) => { };
        /// <summary>
        /// The one tray icon, created in the constructor before any window so dialogs and pages can
        /// refer to it.
        /// </summary>
        private static Hardcodet.Wpf.TaskbarNotification.TaskbarIcon _taskbarIcon;
        /// <summary>
        /// The last authentication state acted on; null until the first event arrives, and compared
        /// with each new event to drop repeats.
        /// </summary>
        private Models.Authentication _authenticationData = null;
        private MenuPopup _menuPopup;

        public static string FailureMode { get; set; } = "open";
        /// <summary>
        /// False until the user left-clicks the tray icon; while false, state changes replace
        /// windows without showing the login or connection dialog.
        /// </summary>
        public static bool ShouldOpenDialog { get; set; }
        /// <summary>
        /// Updated from each device-status event in GetInstance_DeviceChange.
        /// </summary>
        public static bool IsCaptivePortal { get; set; }
        public static WebViewWindow browser { get; set; }
        public static ReAuthenticationDialog reAuthenticationDialog { get; set; }
        public static FailedClosedDialog failedClosedDialog { get; set; }
        public static Thread ThreadPostureCheck { get; set; }
        public static CommandLineOptions Options { get; set; }
        public static readonly ApplicationSectionViewModel appSelectionViewModel = new ApplicationSectionViewModel();
        public static ConnectionViewModel connectionViewModel; 
        public static HomePage homePage;
        private FailedPostureDialog failedPostureDialog = null;
        const string TENANTID_REG_KEY = "TenantId";

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates in CreateNewTrayIcon;
        /// Icon.FromHandle does not take ownership of it, so disposing the Icon alone leaves the
        /// handle allocated.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern Boolean DestroyIcon(IntPtr handle);

        /// <summary>
        /// The window currently serving as the main dialog; handlers marshal UI work through its
        /// Dispatcher, and sign-out closes it.
        /// </summary>
        public static Window DialogIsOpen = null;

        /// <summary>
        /// Steps run in order: languages and theme load first, then the tray icon and popup, then
        /// the handlers; the authentication handler is subscribed before the configuration and
        /// message handlers.
        /// </summary>
        public ViewProcessor(CommandLineOptions options)
        {
            
            Options = options;
            connectionViewModel = new ConnectionViewModel();
            // Load resource before creating UI
            LanguageManager.LoadResources();
            LanguageManager.LoadLanguage(LanguageManager.LanguageCountryCode.Device);

            ThemeManager.InitTheme();

            // create icon before any UI get displayed, since this gets referenced in dialogs and pages
            _taskbarIcon = new Hardcodet.Wpf.TaskbarNotification.TaskbarIcon();
            _taskbarIcon.TrayPopupOpen += _taskbarIcon_TrayPopupOpen;
            _taskbarIcon.PopupActivation = Hardcodet.Wpf.TaskbarNotification.PopupActivationMode.RightClick;
            _taskbarIcon.TrayLeftMouseDown += _taskbarIcon_TrayLeftMouseDown;
            _menuPopup = new MenuPopup();
            _taskbarIcon.TrayPopup = _menuPopup;
            // The login dialog is created and hidden at once, and ShouldOpenDialog is reset, so no
            // window appears until the user clicks the tray icon.
            LoginDialog loginDialog = new LoginDialog();
            loginDialog.Hide();
            ShouldOpenDialog = false;
            // With no status, CreateNewTrayIcon falls to its default case: the off image and the
            // Disconnected tooltip.
            UpdateTrayIcon();
            _taskbarIcon.Visibility = Visibility.Visible;
            Application.Current.MainWindow = homePage;
            if (ThemeManager.ThemeWatcher != null)
            {
                ThemeManager.ThemeWatcher.EventArrived += Watcher_EventArrived;
            }
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            IPC.GetInstance.DeviceChange += GetInstance_DeviceChange;
            IPC.GetInstance.AuthenticationChange += GetInstance_AuthenticationChange;
            // With null arguments the handler returns at its first check, so this call leaves
            // _authenticationData null.
            GetInstance_AuthenticationChange(null, null);
            IPC.GetInstance.ConfigurationChange += GetInstance_ConfigurationChange;
            IPC.GetInstance.MessageChange += GetInstance_MessageChange;
        }

        /// <summary>
        /// The service's error messages open an ExceptionWindow: a driver that failed to load, or
        /// anything else that went wrong, with the service's details below.
        /// </summary>
        private void GetInstance_MessageChange(object sender, IPC.IPCEventArgs e)
        {
            var message = IPC.Deserialize<MelteRex.Models.UICommandMessage>(e.Json);
            // Only the driver-load-failure type gets its own title and text; any other type uses
            // the generic something-went-wrong strings.
            bool driverLoadFailed = message.Type == MelteRex.Models.UICommandMessage.driverLoadFailed;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Trace.TraceInformation($"ViewProcessor open the ExceptionWindow for {message.Type}.");
                new ExceptionWindow(driverLoadFailed ? Languages.Resources.LoadDriverFailed_Title : Languages.Resources.SomethingWentWrong_Title,
                    driverLoadFailed ? Languages.Resources.LoadDriverFailed_Message : Languages.Resources.SomethingWentWrong_Message,
                    message.AdditionalInfo).Show();
            });
        }
        /// <summary>
        /// Shows the posture-failure dialog while the user is signed in and posture fails, and
        /// closes it in every other case that reaches the end.
        /// </summary>
        private void GetInstance_ConfigurationChange(object sender, IPC.IPCEventArgs e)
        {
            var configuration = IPC.Deserialize<Configuration>(e.Json);
            var newLogosChanged = configuration.logosChanged;

            //Skip if the logos are changed.
            if (newLogosChanged.Count > 0)
            {
                return;
            }

            // A null flag means the event carries no posture result, so the dialog is left alone.
            if (configuration.posture_status?.posture_check_failed == null)
            {
                return;
            }

            if (configuration.posture_status?.posture_check_failed == true && _authenticationData != null)
            {
                // The dialog opens only when signed in, or in reauthentication with time left; a
                // REAUTHENTICATE event with Timeout 0 falls through to the closing code below.
                if (_authenticationData.State == "AUTHENTICATED" || (_authenticationData.State == "REAUTHENTICATE" && _authenticationData.Timeout > 0))
                {
                    // A dialog already tracked is not opened again, so repeated failure events
                    // show a single window.
                    if (failedPostureDialog == null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Trace.TraceInformation("ViewProcessor open the FailedPostureDialog.");
                            failedPostureDialog = new FailedPostureDialog();
                            failedPostureDialog.Show();
                        });
                    }
                    return;
                }
            }
            
            // Clearing the reference even when the dialog is hidden lets the next failure create a
            // fresh dialog.
            if (failedPostureDialog != null)
            {
                if (failedPostureDialog.IsVisible)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Trace.TraceInformation("ViewProcessor close the FailedPostureDialog.");
                        failedPostureDialog.Close();
                    });
                }
                failedPostureDialog = null;
            }
        }

        /// <summary>
        /// On a theme change the theme is applied, then the old popup is disposed and a new
        /// MenuPopup is attached, so the menu is built again after the new theme is in place.
        /// </summary>
        private void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            DialogIsOpen.Dispatcher.Invoke(() =>
            {
                ThemeManager.ApplyTheme();
                _menuPopup?.Dispose();
                _menuPopup = new MenuPopup();
                _taskbarIcon.TrayPopup = _menuPopup;
            });
        }

        /// <summary>
        /// Only the captive-portal flag is taken from the device status; a null event is ignored.
        /// </summary>
        private void GetInstance_DeviceChange(object sender, IPC.IPCEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            var deviceStatus = IPC.Deserialize<DeviceStatus>(e.Json);
            IsCaptivePortal = deviceStatus.NetworkStatus.IsCaptivePortal;
        }

        /// <summary>
        /// Rescales the current main window after the display settings change.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            DialogIsOpen.Dispatcher.Invoke(() =>
            {
                MelteRex.UI.WindowsScale.Resize(DialogIsOpen);
            });
        }

        private void _taskbarIcon_TrayPopupOpen(object sender, RoutedEventArgs e)
        {
            _taskbarIcon.TrayPopup.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A click with no current window opens a new login dialog; otherwise the existing window
        /// is shown and restored from minimized.
        /// </summary>
        private void _taskbarIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            if (DialogIsOpen == null)
            {
                Dialogs.LoginDialog loginDialog = new Dialogs.LoginDialog();
                loginDialog.Show();
            }
            else
            {
                DialogIsOpen.Show();
                DialogIsOpen.WindowState = WindowState.Normal;
            }

            // From now on, state changes may show the login and connection dialogs, because the
            // user has asked for the window.
            ShouldOpenDialog = true;
            DialogIsOpen?.Activate();
        }

        /// <summary>
        /// Deserializes the new state, updates the tenant id, closes the posture dialog on sign-out
        /// or expiry, then decides whether the event is new enough to act on.
        /// </summary>
        private void GetInstance_AuthenticationChange(object sender, IPC.IPCEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            Models.Authentication authentication = IPC.Deserialize<Models.Authentication>(e.Json);
            Trace.TraceInformation($"ViewProcessor: cps auth change current {_authenticationData?.State} new {authentication.State}  DialogIsOpen type {DialogIsOpen.GetType().Name}");
            Trace.TraceInformation($"ViewProcessor: mpa auth change current {_authenticationData?.mpa_state_info.mpa_state} new {authentication.mpa_state_info.mpa_state}");

            if (authentication.user_profile.tenant_id != null)
            {
                // The tenant id is replaced when none is stored yet or when it differs; a null
                // tenant id in the profile leaves the stored one unchanged.
                if (string.IsNullOrEmpty(AuthenticationUrl.Tenant_Id) || !authentication.user_profile.tenant_id.Equals(AuthenticationUrl.Tenant_Id))
                {
                    AuthenticationUrl.Tenant_Id = authentication.user_profile.tenant_id;
                } 
            }

            // Close the failedPostureDialog when the AuthenticationState is changed to the unauthenticated or timeout reauthenticated state (like IDP session grace time is expired on the reauth page) in the CpsService.
            if (failedPostureDialog != null)
            {
                // UNAUTHENTICATED, or REAUTHENTICATE with Timeout 0, means the session has ended,
                // so the posture warning no longer applies.
                if (authentication.State == "UNAUTHENTICATED" || (authentication.State == "REAUTHENTICATE" && authentication.Timeout == 0))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Trace.TraceInformation("ViewProcessor close the FailedPostureDialog.");
                        failedPostureDialog.Close();
                        failedPostureDialog = null;
                    });
                }
            }
         
            // The first event, if unauthenticated, is only recorded: no window change is needed. A
            // repeat is dropped when state, MPA state and MPA timeout all match and no extension
            // is requested; the reauth Timeout is compared only in REAUTHENTICATE. For example,
            // REAUTHENTICATE with Timeout 120 and then 90 passes through, while AUTHENTICATED
            // twice with equal MPA values returns.
            if (_authenticationData == null && authentication.State == "UNAUTHENTICATED")
            {
                _authenticationData = authentication;
                return;
            }
            else if (_authenticationData == null && authentication.State == "REAUTHENTICATE" && authentication.Timeout > 0)
            {
                // Application start
                // set it to AUTHENTICATED so that we pop up the notification
                authentication.State = "AUTHENTICATED";
            }
            else if (_authenticationData != null && authentication.State.Equals(_authenticationData.State)
                && (_authenticationData.State != "REAUTHENTICATE" || _authenticationData.Timeout == authentication.Timeout)
                && authentication.mpa_state_info.mpa_state.Equals(_authenticationData.mpa_state_info.mpa_state) 
                && _authenticationData.mpa_state_info.mpa_timeout == authentication.mpa_state_info.mpa_timeout
                && authentication.needExtendSession == false)
            { 
                // this is duplicate state call
                // or reauth remaining time changed on acs callback, ignore this event
                Trace.TraceInformation("ViewProcessor: nothing change");
                return;
            }
            // Only a first or changed state reaches this call, which also records it as
            // _authenticationData.
            OnAuthenticationStateChange(authentication);
        }
        /// <summary>
        /// Closes any visible posture dialog first, then opens a new reauthentication dialog or
        /// brings the visible one to the front.
        /// </summary>
        private void ShowReauthNotifications()
        {
            Trace.TraceInformation("ViewProcessor: show reauth notifiations");

            Trace.TraceInformation("ViewProcessor: Show reauthentication dialog");
   
            if (failedPostureDialog != null && failedPostureDialog.IsVisible)
            {
                Trace.TraceInformation("ViewProcessor: Close the FailedPostureDialog.");
                failedPostureDialog.Close();
                failedPostureDialog = null;
            }
            if (reAuthenticationDialog == null || !reAuthenticationDialog.IsVisible)
            {
                reAuthenticationDialog = new ReAuthenticationDialog();
                reAuthenticationDialog.Show();
            }
            else
            {
                reAuthenticationDialog.Activate();
            }
        }

        /// <summary>
        /// The three state checks are independent ifs, and _authenticationData is updated only at
        /// the end, so the AUTHENTICATED branch still compares with the previous state.
        /// </summary>
        private void OnAuthenticationStateChange(Models.Authentication authentication)
        {
            Trace.TraceInformation($"OnAuthenticationStateChange: auth {authentication?.State}  DialogIsOpen type {DialogIsOpen.GetType().Name}");
            if (authentication.State == "UNAUTHENTICATED")
            {
                // The 64-bit registry view is tried first, then the WOW6432Node view.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Sytevik Security\\Sytevik Security Client\\Settings\\Configuration")
                    ?? Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Sytevik Security\\Sytevik Security Client\\Settings\\Configuration");
                string tenantId = "";
                if (regKey != null)
                {
                    // A missing value returns the default 0, which becomes "0" and is stored as an
                    // empty tenant id below.
                    tenantId = regKey.GetValue(TENANTID_REG_KEY, 0).ToString();
                }
                DialogIsOpen.Dispatcher.Invoke(() =>
                {
                    AuthenticationUrl.Tenant_Id = tenantId == "0" ? string.Empty : tenantId;
                    OnSignOut(false);
                    UpdateTrayIcon();
                });
            }
            if (authentication.State == "AUTHENTICATED")
            {
                DialogIsOpen.Dispatcher.Invoke(() =>
                {
                    Trace.TraceInformation("ViewProcessor: switching to ConnectionDialog");
                    // Windows are replaced only when entering AUTHENTICATED; later authenticated
                    // events only update the reauthentication and posture dialogs.
                    if (_authenticationData == null || _authenticationData.State != "AUTHENTICATED")
                    {
                        // The old window is closed only after the connection dialog and home page
                        // exist.
                        var oldPage = DialogIsOpen;
                        ResetHomePage();
                        ConnectionDialog connectionDialog = new ConnectionDialog();
                        homePage = new HomePage();
                        if (ShouldOpenDialog)
                        {
                            connectionDialog.Show();
                        }

                        if (oldPage != null)
                        {
                            Trace.TraceInformation("ViewProcessor: Close the previous window");
                            oldPage.Close();

                        }
                    }
                    // An MPA reauthentication request shows the reauth dialog while the user stays
                    // authenticated; otherwise any reauth or posture dialog still visible is
                    // closed.
                    if (authentication.mpa_state_info.mpa_state == "MPA REAUTHENTICATE")
                    {
                        ShowReauthNotifications();
                    }
                    else
                    {
                        if (failedPostureDialog != null && failedPostureDialog.IsVisible)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                Trace.TraceInformation("ViewProcessor: authentication state is authenticated so close the FailedPostureDialog.");
                                failedPostureDialog.Close();
                                failedPostureDialog = null;
                            });
                        }

                        if (reAuthenticationDialog != null && reAuthenticationDialog.IsVisible)
                        {
                            reAuthenticationDialog.Close();
                            reAuthenticationDialog = null;
                        }
                    }
                });
            }
            // The main window is hidden so the reauthentication dialog stands alone.
            if (authentication.State == "REAUTHENTICATE")
            {
                DialogIsOpen.Dispatcher.Invoke(() =>
                {
                    if (DialogIsOpen.IsVisible)
                    {
                        DialogIsOpen.Hide();
                    }
                    ShowReauthNotifications();
                    // With Timeout 0, the user is signed out as expired unless the connection
                    // profile is in MPA mode; an expired sign-out does not show the login dialog.
                    if (authentication.Timeout == 0 && 
                        connectionViewModel.ConfigurationData.ts?.connection_profile?.profile_mode != ProfileModeType.mpa.ToString())
                    {
                        Trace.TraceInformation("ViewProcessor: Reauth notification shows with timeout 0");
                        OnSignOut(true);
                        UpdateTrayIcon();
                    }
                });
            }

            // Recorded last, so the next event's duplicate check compares against this state.
            _authenticationData = authentication;
        }
        /// <summary>
        /// Closes any failure dialog already shown before opening one with the new messages.
        /// </summary>
        public static void OnFailedClosed(List<string> listMessage = null)
        {
            failedClosedDialog?.Close();
            failedClosedDialog = new FailedClosedDialog(listMessage);
            failedClosedDialog.Show();
        }
        
        /// <summary>
        /// A new login dialog is created before the old window is closed, then the IPC cache and
        /// pending responses are reset and the connection data is cleared.
        /// </summary>
        public static void OnSignOut(bool sessionExpired = false)
        {
            ResetHomePage();
            var oldPage = DialogIsOpen;
            LoginDialog loginDialog = new LoginDialog();
            oldPage.Close();
            IPC.GetInstance.ResetCache();
            IPC.GetInstance.ResetResponsePending();
            connectionViewModel.ClearData(sessionExpired);

            // The login dialog is shown only when the user had opened the window and the session
            // did not simply expire.
            if (ShouldOpenDialog && !sessionExpired)
            {
                loginDialog.Show();
            }
            DialogIsOpenChange(null, new EventArgs());
        }

        /// <summary>
        /// Closes the home page if one exists and always clears the reference.
        /// </summary>
        private static void ResetHomePage()
        {
            if (homePage != null)
            {
                homePage.Close();
            }
            homePage = null;
        }

        /// <summary>
        /// Starts the worker thread; OnStop interrupts and joins it, so OnStart must run first.
        /// </summary>
        public static void OnStart()
        {
            ThreadPostureCheck = new Thread(DoWork);
            ThreadPostureCheck.Start();
        }

        public static void OnStop()
        {
            // Interrupt wakes the worker from its infinite sleep, and Join waits for it to return.
            ThreadPostureCheck.Interrupt();
            ThreadPostureCheck.Join();
        }
        public static void DoWork()
        {
            while (true)
            {
                // The worker waits rather than spins, so OnStop's Interrupt reaches it here.
                try
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                catch (ThreadInterruptedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Maps a tunnel status to an image and tooltip: "Connected" uses the on image; "Failed",
        /// "Paused" and "Disabled" share the disconnected image with their own text; any other
        /// value, null included, gives the off image and Disconnected text.
        /// </summary>
        private static System.Tuple<System.Drawing.Icon, string> CreateNewTrayIcon(string status)
        {
            System.Drawing.Icon icon;
            string notifyIconText = "";
            switch (status)
            {
                case "Connected":
                    icon = System.Drawing.Icon.FromHandle(TrayIcon.IconOn.GetHicon());
                    notifyIconText += Languages.Resources.TunnelStatus_Connected;
                    break;
                case "Failed":
                    icon = System.Drawing.Icon.FromHandle(TrayIcon.IconDisconnected.GetHicon());
                    notifyIconText += Languages.Resources.TunnelStatus_Failed;
                    break;
                case "Paused":
                    icon = System.Drawing.Icon.FromHandle(TrayIcon.IconDisconnected.GetHicon());
                    notifyIconText += Languages.Resources.TunnelStatus_Paused;
                    break;
                case "Disabled":
                    icon = System.Drawing.Icon.FromHandle(TrayIcon.IconDisconnected.GetHicon());
                    notifyIconText += Languages.Resources.TunnelStatus_Disabled;
                    break;
                default:
                    icon = System.Drawing.Icon.FromHandle(TrayIcon.IconOff.GetHicon());
                    notifyIconText += Languages.Resources.TunnelStatus_Disconnected;
                    break;
            }
            return new Tuple<System.Drawing.Icon, string>(icon, notifyIconText);
        }

        /// <summary>
        /// Each call creates a new native icon handle from the bitmap, assigns a clone to the tray
        /// icon, then disposes the temporary Icon and destroys its handle.
        /// </summary>
        public void UpdateTrayIcon(string status = null)
        {
            var iconData = CreateNewTrayIcon(status);
            // When a main window exists the update runs on its dispatcher thread; otherwise it
            // runs on the calling thread.
            if (DialogIsOpen != null)
            {
                DialogIsOpen.Dispatcher.Invoke(() =>
                {
                    if (iconData.Item1 != null)
                    {
                        // The handle is saved before Dispose, because DestroyIcon must still free
                        // it afterwards, while the tray icon keeps its own clone.
                        IntPtr oldIconHandle = iconData.Item1.Handle;
                        _taskbarIcon.Icon = (System.Drawing.Icon)iconData.Item1.Clone();
                        _taskbarIcon.ToolTipText = iconData.Item2;
                        iconData.Item1.Dispose();
                        DestroyIcon(oldIconHandle);
                    }
                });
            }
            else
            {
                // Same steps as above, used before any main window is set, as during construction.
                if (iconData.Item1 != null)
                {
                    IntPtr oldIconHandle = iconData.Item1.Handle;
                    _taskbarIcon.Icon = (System.Drawing.Icon)iconData.Item1.Clone();
                    _taskbarIcon.ToolTipText = iconData.Item2;
                    iconData.Item1.Dispose();
                    DestroyIcon(oldIconHandle);
                }
            }
        }

        public static void ShowBalloon(string title, string text, Forms.ToolTipIcon icon = Forms.ToolTipIcon.Info)
        {
        }
    }
}
