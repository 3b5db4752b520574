using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using MelteRex.Models;
using Microsoft.Win32;
using ObdeVio.Models;
using static ObdeVio.Common.Message;
using static ObdeVio.ViewModels.ConnectionViewModel;

namespace ObdeVio.ViewModel
{
    /// <summary>
    /// Asks the service for a log bundle and shows where it was saved; also switches the service's
    /// detailed logging on and off.
    /// </summary>
    public class DiagnosticsViewModel : INotifyPropertyChanged
    {
        private const string LOG_DETAIL_REG_VALUE = "IsGetLogDetails";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on the UI thread when the service has answered the download.
        /// </summary>
        public event EventHandler EventDownloadDiagnosticsResponse;

        private bool _isSaving;
        private string _pathFolder = "";
        private string _errorMessage = "";
        private readonly RelayCommand _downloadCommand;
        private readonly RelayCommand _openFolderCommand;

        public DiagnosticsViewModel()
        {
            _downloadCommand = new RelayCommand(_ => Download(), _ => !IsSaving);
            _openFolderCommand = new RelayCommand(_ => Process.Start(new ProcessStartInfo(PathFolder) { UseShellExecute = true }),
                _ => !string.IsNullOrEmpty(PathFolder));
        }

        public ICommand DownloadCommand => _downloadCommand;

        /// <summary>
        /// Opens the saved bundle's folder in the shell.
        /// </summary>
        public ICommand OpenFolderCommand => _openFolderCommand;

        public bool IsSaving
        {
            get => _isSaving;
            private set
            {
                _isSaving = value;
                OnPropertyChange("IsSaving");
                _downloadCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The bundle's folder; on a failed bundle, the plain log file the service points to.
        /// </summary>
        public string PathFolder
        {
            get => _pathFolder;
            private set
            {
                _pathFolder = value;
                OnPropertyChange("PathFolder");
                _openFolderCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Localized error of the last download, empty when it succeeded.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                _errorMessage = value;
                OnPropertyChange("ErrorMessage");
            }
        }

        /// <summary>
        /// Read from the value the service keeps in HKLM; setting it asks the service to change it.
        /// The service does not answer this command, and raises no change: the registry may not
        /// hold the new value yet, and a re-read would turn the switch back.
        /// </summary>
        public bool LogDetail
        {
            get
            {
                try
                {
                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(App.REG_CONFIG_PATH_x64) ?? Registry.LocalMachine.OpenSubKey(App.REG_CONFIG_PATH_x86);
                    return Convert.ToInt32(regKey?.GetValue(LOG_DETAIL_REG_VALUE, 0)) == 1;
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation($"DiagnosticsViewModel: can not read {LOG_DETAIL_REG_VALUE}: {ex.Message}");
                    return false;
                }
            }
            set
            {
                IPC.GetInstance.SendCommand(new UICommandDiagnostics(value ? UICommandDiagnostics.ENABLE_LOG_DETAIL : UICommandDiagnostics.DISABLE_LOG_DETAIL));
            }
        }

        private void Download()
        {
            IsSaving = true;
            ErrorMessage = "";
            IPC.GetInstance.SendCommand(new UICommandDiagnostics(UICommandDiagnostics.DOWNLOAD), HandleDownloadResponse);
        }

        private void HandleDownloadResponse(object sender, IPC.IpcResponseEventArgs e)
        {
            Error error = IPC.Deserialize<Error>(e.Error);
            PathFolder = e.Result == null ? "" : IPC.Deserialize<DiagnosticsResult>(e.Result).PathFolder;
            ErrorMessage = error.Code == 0 ? "" : CommandErrorMessage.GetLocalizedString(error.Message);
            IsSaving = false;
            EventDownloadDiagnosticsResponse?.Invoke(this, EventArgs.Empty);
        }

        private void OnPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
