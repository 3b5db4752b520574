/*
 * Holds status-display helpers and text lookups for the client. The Posture methods write a label
 * and a glyph, border or image on the WPF UI thread through synchronous Dispatcher.Invoke calls,
 * then raise a tray balloon through ViewProcessor when the label's text really changes. Nested
 * classes hold fixed English messages, and converters turn tunnel statuses, security events and
 * command error codes into Resources strings; when no case matches, they fall back to the raw
 * input. PostureCheckError builds one line per posture error from a localized header and a
 * message, filling message templates from JSON carried in the error's data.
 */
using ObdeVio.Models;
using ObdeVio.UI;
using MelteRex.Helpers;
using MelteRex.Properties.Languages;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static ObdeVio.Common.StatusEnum;

namespace ObdeVio.Common
{
    public class Message
    {
        public class Posture
        {
            /// <summary>
            /// Built once, when the class is first used, from the entry assembly's folder, so the
            /// icons must sit in an Icon folder beside the executable. Source_NOOK follows the same
            /// rule.
            /// </summary>
            public static readonly Uri Source_OK = new Uri(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Icon\\checked.png");
            public static readonly Uri Source_NOOK = new Uri(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Icon\\cancel.png");

            /// <summary>
            /// Puts ContextChange in LabelChange and marks the outcome. When status is true it
            /// shows a green check at size 13; otherwise it shows a red "!" at size 17. A balloon
            /// follows only when the old label text was neither "Running Check ..." nor
            /// ContextChange itself. For example, "Firewall is OFF" followed by "Firewall is ON"
            /// gives a balloon, but a repeated "Firewall is ON" does not.
            /// </summary>
            public static void ChangeStatusText(Label LabelChange, TextBlock TextChange, Border BorderChange, string ContextChange, bool status = true)
            {
                bool ShowBal = false;
                // Invoke runs the lambda on the UI thread and waits for it to finish, so ShowBal
                // is set before it is read further down. The old text has to be compared before
                // the next step overwrites it; otherwise it would always equal ContextChange and
                // no balloon would ever appear.
                LabelChange.Dispatcher.Invoke(() =>
                {
                    if (LabelChange.Content.ToString() != "Running Check ..." && LabelChange.Content.ToString() != ContextChange)
                    {
                        ShowBal = true;
                    }
                });
                LabelChange.Dispatcher.Invoke(() => LabelChange.Content = ContextChange);
                if (status)
                {
                    // Each property is set in its own synchronous Invoke. BorderChange is written
                    // through TextChange's dispatcher, which relies on both controls belonging to
                    // the same UI thread.
                    TextChange.Dispatcher.Invoke(() => TextChange.Text = "✔️");
                    TextChange.Dispatcher.Invoke(() => TextChange.Foreground = new SolidColorBrush(Colors.Green));
                    TextChange.Dispatcher.Invoke(() => BorderChange.BorderBrush = new SolidColorBrush(Colors.Green));
                    TextChange.Dispatcher.Invoke(() => TextChange.FontSize = 13);

                }
                else
                {
                    TextChange.Dispatcher.Invoke(() => TextChange.Text = "!");
                    TextChange.Dispatcher.Invoke(() => TextChange.Foreground = new SolidColorBrush(Colors.Red));
                    TextChange.Dispatcher.Invoke(() => BorderChange.BorderBrush = new SolidColorBrush(Colors.Red));
                    TextChange.Dispatcher.Invoke(() => TextChange.FontSize = 17);
                }

                // The balloon call runs on the calling thread, outside any Invoke.
                if (ShowBal) {
                ViewProcessor.ShowBalloon("Posture Check", ContextChange, System.Windows.Forms.ToolTipIcon.Info);

                }
            }

            /// <summary>
            /// Follows the same steps and balloon rule as ChangeStatusText, but shows the outcome
            /// by loading the checked or cancel icon into ImgChange.
            /// </summary>
            public static void ChangeStatusMessage(System.Windows.Controls.Label LabelChange, System.Windows.Controls.Image ImgChange, string ContextChange, bool status = true)
            {
                bool ShowBal = false;

                LabelChange.Dispatcher.Invoke(() =>
                {
                    if (LabelChange.Content.ToString() != "Running Check ..." && LabelChange.Content.ToString() != ContextChange )
                    {
                        ShowBal = true;
                    }
                });
           

                LabelChange.Dispatcher.Invoke(() => LabelChange.Content = ContextChange);
                if (status)
                {
                    // Each call creates a new BitmapImage from the shared URI.
                    ImgChange.Dispatcher.Invoke(() => ImgChange.Source = new BitmapImage(Source_OK));
                }
                else
                {
                    ImgChange.Dispatcher.Invoke(() => ImgChange.Source = new BitmapImage(Source_NOOK));
                }

                if (ShowBal)
                {
                    ViewProcessor.ShowBalloon("Posture Check", ContextChange, System.Windows.Forms.ToolTipIcon.Info);
                }
            }

            /// <summary>
            /// These nested classes hold literal constants rather than Resources entries, so their
            /// texts stay in English in every culture.
            /// </summary>
            public static class Certificate
            {
                public const string CerOK = "Certificate Activate";
                public const string CerNOOK = "Certificate not working";
            }

            public static class FileDirectory
            {
                public const string Existing = "File/Dir Presence is activate";
                public const string FolderDoesNotExist = "Directory does not exist";
                public const string FileDoesNotExist = "File does not exist";
            }

            public static class PostureDisk
            {
                public const string NotEnabled = "Disk Encryption is not enabled";
                public const string Enabled = "Disk Encryption is enabled";
            }

            public static class PostureFirewall
            {
                public const string FireON = "Firewall is ON";
                public const string FireOFF = "Firewall is OFF";
            }

            public static class RegistryKey
            {
                public const string MessOK = "RegistryKey Activity";
                public const string MessNOOK = "RegistryKey Not Working";
            }
            public static class Software
            {
                public const string SoftOK = "Software is Activate";
                public const string SoftNOOK = "Software Does not exist";
            }
            public static class WinVerDomain
            {
                public const string DomainOK = "Windows Domain joined to";
                public const string DomainCannot = "Windows Domain cannot join to";
                public const string VerOK = "Windows Version OK";
                public const string VerCannot = "Windows 10 build 10973 or above";
                public const string ErrorCheck = "Error Check";
            }
        }

        /// <summary>
        /// These are static readonly fields, not const, so callers read them at run time instead of
        /// having the values copied in when they compile.
        /// </summary>
        public static class Vpn
        {
            public static readonly string MessageAllPeerDieRestart =               "All Peer In Config Can't Connect, Please Reconnect Server Later";
            public static readonly string Starting =                                "Starting";
            public static readonly string StartComplete =                           "Start Complete";
            public static readonly string StartError =                              "Start Error";
            public static readonly string Stop =                                    "Shutting down";

        }

        public static class Login
        {
            public static readonly string Success = "Login MPA Client Successfully";
        }

       

        public static class UIMainWindow
        {
            public static readonly string BtnViewLogsError = "Button Views Logs";
        }

        public static class ViewLogs
        {
            public static readonly string AppendTextError = "Append Text Color";
        }

        public static class SendMail
        {
            public static readonly string MessSuccess = "Send Email Success";
            public static readonly string MessError = "Send Email Fail";
        }

        public static class SecurityDialogLoader
        {
            /// <summary>
            /// Picks the localized name of the event and inserts it into the dialog text template.
            /// </summary>
            public static string GetTbContent(SecurityEvent tunnelStatus)
            {
                string securityEventType = string.Empty;
                switch (tunnelStatus)
                {
                    case SecurityEvent.Disable:
                        securityEventType = Resources.SecurityDialog_SecurityEvent_Disable;
                        break;
                    case SecurityEvent.Pause:
                        securityEventType = Resources.SecurityDialog_SecurityEvent_Pause;
                        break;
                    case SecurityEvent.SignOut:
                        securityEventType = Resources.SecurityDialog_SecurityEvent_SignOut;
                        break;
                }

                // Every "$" in the template is replaced. For Resume, or any value without a case,
                // the placeholder is simply removed.
                return Resources.SecurityDialog_TextSecurityEvent.Replace("$", securityEventType);
            }

            /// <summary>
            /// Returns the accept-button label for Disable, Pause or SignOut. Resume and any other
            /// value give an empty string.
            /// </summary>
            public static string GetLbAccept(SecurityEvent tunnelStatus)
            {
                switch (tunnelStatus)
                {
                    case SecurityEvent.Disable:
                        return Resources.SecurityDialog_BtnEvent_Disable;
                    case SecurityEvent.Pause:
                        return Resources.SecurityDialog_BtnEvent_Pause;
                    case SecurityEvent.SignOut:
                        return Resources.SecurityDialog_BtnEvent_SignOut;
                    default:
                        return string.Empty;
                }
            }
        }

        public static class TunnelStatusConverter
        {
            /// <summary>
            /// Sends the status string to EnumHelper.ParseEnumWithEnumMemberValue and maps a
            /// non-null result to its Resources text.
            /// </summary>
            public static string GetLocalizedString(string tunnelStatus)
            {
                var parseValue = EnumHelper.ParseEnumWithEnumMemberValue<ObdeVio.Common.StatusEnum
                    .TunnelStatus>(tunnelStatus);

                // Every TunnelStatus member has a case, so any non-null result returns a resource.
                // Otherwise the input string comes back unchanged.
                if (parseValue != null)
                {
                    switch (parseValue)
                    {
                        case ObdeVio.Common.StatusEnum.TunnelStatus.Connected:
                            return Resources.TunnelStatus_Connected;
                        case ObdeVio.Common.StatusEnum.TunnelStatus.ResolveDns:
                            return Resources.TunnelStatus_ResolveDns;
                        case ObdeVio.Common.StatusEnum.TunnelStatus.TrustedNetworkCheck:
                            return Resources.TunnelStatus_TrustedNetworkCheck;
                        case ObdeVio.Common.StatusEnum.TunnelStatus.Paused:
                            return Resources.TunnelStatus_Paused;
                        case ObdeVio.Common.StatusEnum.TunnelStatus.Disconnected:
                            return Resources.TunnelStatus_Disconnected;
                        case ObdeVio.Common.StatusEnum.TunnelStatus.Disabled:
                            return Resources.TunnelStatus_Disabled;
                        case ObdeVio.Common.StatusEnum.TunnelStatus.Failed:
                            return Resources.TunnelStatus_Failed;
                        case ObdeVio.Common.StatusEnum.TunnelStatus.Connecting:
                            return Resources.TunnelStatus_Connecting;
                    }
                }

                return tunnelStatus;
            }
        }

        public static class CommandErrorMessage
        {
            /// <summary>
            /// Maps known command error codes to localized texts and returns any other code
            /// unchanged.
            /// </summary>
            public static string GetLocalizedString(string errorMessage, SecurityEvent? securityEvent = null)
            {
                // The comparisons are ordinal and case-sensitive, so "invalid_password" falls
                // through to the raw return. errorMessage must not be null, because Equals is
                // called on it.
                if (errorMessage.Equals("INVALID_PASSWORD"))
                {
                    return Resources.ResponseError_InvalidPassword;
                }
                // PROFILE_NOT_ALLOW with a null or Resume securityEvent has no case here. It drops
                // through the checks that follow and is returned as is.
                if (errorMessage.Equals("PROFILE_NOT_ALLOW"))
                {
                    switch (securityEvent)
                    {
                        case SecurityEvent.Pause:
                            return Resources.ResponseError_ProfileDoesNotAllow_Pause;
                        case SecurityEvent.Disable:
                            return Resources.ResponseError_ProfileDoesNotAllow_Disable;
                        case SecurityEvent.SignOut:
                            return Resources.ResponseError_ProfileDoesNotAllow_SignOut;
                    }
                }
                if (errorMessage.Equals("BUNDLE_CREATION_FAILED"))
                {
                    return Resources.ResponseError_BundleCreationFailed;
                }

                return errorMessage;
            }
        }

        public static class PostureCheckError
        {
            /// <summary>
            /// One line per error of the given posture results, "header: message", localized as
            /// below; empty when there are none.
            /// </summary>
            public static List<string> GetLocalizedStrings(List<Postures> postures)
            {
                // A null postures list, or a null errors list, counts as empty. Lines follow
                // posture order, then error order; for example, two postures with one and two
                // errors give three lines.
                return (postures ?? new List<Postures>()).SelectMany(posture => posture.errors ?? new List<PostureError>())
                    .Select(error => $"{GetLocalizedStringHeader(error.error_type)}: {GetLocalizedStringMessage(error.error_type, error.message, error.data)}")
                    .ToList();
            }

            /// <summary>
            /// Parses the error code with EnumHelper and returns the localized header for its kind.
            /// Codes that do not parse or have no case are returned raw.
            /// </summary>
            public static string GetLocalizedStringHeader(string type)
            {
                var parseValue = EnumHelper.ParseEnumWithEnumMemberValue<PosturesErrorType>(type);

                if (parseValue != null)
                {
                    switch (parseValue)
                    {
                        case PosturesErrorType.Firewall:
                            return Resources.PostureCheck_ErrorHeader_Firewall;
                        case PosturesErrorType.FullDiskEncryption:
                            return Resources.PostureCheck_ErrorHeader_Disk;
                        case PosturesErrorType.Antivirus:
                            return Resources.PostureCheck_ErrorHeader_Antivirus;
                        case PosturesErrorType.DetectCrowdstrike:
                            return Resources.PostureCheck_ErrorHeader_DetectCrowdstrike;
                        case PosturesErrorType.CrowdstrikeZTA:
                            return Resources.PostureCheck_ErrorHeader_CrowdstrikeZTA;
                        // All five OS-version codes share one header, while each has its own
                        // message template.
                        case PosturesErrorType.OSVersionEqual:
                        case PosturesErrorType.OSVersionNotEqual:
                        case PosturesErrorType.OSVersionGreaterThan:
                        case PosturesErrorType.OSVersionLessThan:
                        case PosturesErrorType.OSVersionInBetween:
                            return Resources.PostureCheck_ErrorHeader_OSVersion;
                    }
                }

                return type;
            }

            /// <summary>
            /// Returns a localized message for the error code. The four fixed kinds ignore msg, and
            /// the templated kinds use msg whenever their data is missing or incomplete.
            /// </summary>
            public static string GetLocalizedStringMessage(string type, string msg, object data_error)
            {
                var parseValue = EnumHelper.ParseEnumWithEnumMemberValue<PosturesErrorType>(type);

                if (parseValue != null)
                {
                    switch (parseValue)
                    {
                        case PosturesErrorType.Firewall:
                            return Resources.PostureCheck_Message_Firewall;
                        case PosturesErrorType.FullDiskEncryption:
                            return Resources.PostureCheck_Message_Disk;
                        case PosturesErrorType.Antivirus:
                            return Resources.PostureCheck_Message_Antivirus;
                        case PosturesErrorType.DetectCrowdstrike:
                            return Resources.PostureCheck_Message_DetectCrowdstrike;
                        case PosturesErrorType.CrowdstrikeZTA:
                            // The ToString() text of data_error is deserialized as JSON. Text that
                            // is not valid JSON makes JsonConvert throw, and nothing here catches
                            // it.
                            if (data_error != null && !string.IsNullOrEmpty(data_error.ToString()))
                            {
                                var scoreData = JsonConvert.DeserializeObject<DataErrorLowCrowdstrikeZta>(data_error.ToString());
                                // One of the two values is enough. A null one prints as empty in
                                // its slot: {0} is current and {1} is minimum.
                                if (scoreData.current != null || scoreData.minimum != null)
                                {
                                    return string.Format(Resources.PostureCheck_Message_CrowdstrikeZTA, scoreData.current, scoreData.minimum);
                                }
                            }
                            return msg;
                        case PosturesErrorType.OSVersionInBetween:
                            if (data_error != null && !string.IsNullOrEmpty(data_error.ToString()))
                            {
                                var versionData = JsonConvert.DeserializeObject<DataErrorOsVersionBetween>(data_error.ToString());
                                // Reflection requires every public instance property of
                                // DataErrorOsVersionBetween to be non-null. Adding a property to
                                // that class therefore makes it required here too.
                                bool allSet = typeof(DataErrorOsVersionBetween)
                                    .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                    .All(property => property.GetValue(versionData) != null);
                                if (allSet)
                                {
                                    // Placeholders run {0} os, {1} and {2} current version and
                                    // build, {3} and {4} minimum, and {5} and {6} maximum.
                                    return string.Format(Resources.PostureCheck_Message_OSVersion_InBetween,
                                        versionData.os, versionData.current_version, versionData.current_build,
                                        versionData.minimum_version, versionData.minimum_build,
                                        versionData.maximum_version, versionData.maximum_build);
                                }
                            }
                            return msg;
                        case PosturesErrorType.OSVersionEqual:
                            return GetFormattedOSVersionMessage(msg, data_error, Resources.PostureCheck_Message_OSVersion_Equal);
                        case PosturesErrorType.OSVersionNotEqual:
                            return GetFormattedOSVersionMessage(msg, data_error, Resources.PostureCheck_Message_OSVersion_NotEqual);
                        case PosturesErrorType.OSVersionGreaterThan:
                            return GetFormattedOSVersionMessage(msg, data_error, Resources.PostureCheck_Message_OSVersion_GreaterThan);
                        case PosturesErrorType.OSVersionLessThan:
                            return GetFormattedOSVersionMessage(msg, data_error, Resources.PostureCheck_Message_OSVersion_LessThan);
                    }
                }

                return msg;
            }

            /// <summary>
            /// Shared by the Equal, NotEqual, GreaterThan and LessThan codes, each of which passes
            /// in its own template. It formats only when every public property of
            /// DataErrorOsVersion is set and otherwise returns msg.
            /// </summary>
            private static string GetFormattedOSVersionMessage(string msg, object data_error, string ResourcesMessage)
            {
                if (data_error != null && !string.IsNullOrEmpty(data_error.ToString()))
                {
                    var versionData = JsonConvert.DeserializeObject<DataErrorOsVersion>(data_error.ToString());
                    bool allSet = typeof(DataErrorOsVersion)
                        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                        .All(property => property.GetValue(versionData) != null);
                    if (allSet)
                    {
                        // Placeholders are {0} os, {1} current_version, {2} current_build, {3}
                        // required_version and {4} required_build; the template decides which of
                        // them appear.
                        return string.Format(ResourcesMessage,
                            versionData.os, versionData.current_version, versionData.current_build,
                            versionData.required_version, versionData.required_build);
                    }
                }

                return msg;
            }
        }
    }
}
