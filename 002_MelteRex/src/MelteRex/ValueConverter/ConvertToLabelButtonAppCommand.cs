/*
 * Chooses the caption of an app's action button from its flow state, access record and access mode
 * string. Non-network apps, network apps with a launch URL, unset inputs and any exception all get
 * the launch caption. Network apps without a URL get Connect or Disconnect depending on state,
 * except always_on apps, whose caption is empty while connected or connecting.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelteRex.Models;
using MelteRex.Properties.Languages;
using System.Diagnostics;

namespace MelteRex.ValueConverter
{
    public class ConvertToLabelButtonAppCommand : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Setup binding when window is loading
                if (values[0] == DependencyProperty.UnsetValue ||
                    values[1] == DependencyProperty.UnsetValue ||
                    values[2] == DependencyProperty.UnsetValue)
                {
                    return Resources.AppSection_Launch_Button;
                }

                var app = (ApplicationAccess)values[1];

                if (values[2] is not null && ((string)values[2]).Equals(AccessModeType.network.ToString()))
                {
                    // For always_on apps without a URL there is no Disconnect caption. For
                    // example, state connecting gives an empty string and state error gives
                    // Connect.
                    if (app?.network_access?.initialization_mode == InitializationModeType.always_on.ToString())
                    {
                        if (!string.IsNullOrEmpty(app?.network_access?.launch_url))
                        {
                            return Resources.AppSection_Launch_Button;
                        }

                        if ((FlowState)values[0] == FlowState.connected || (FlowState)values[0] == FlowState.connecting)
                        {
                            return string.Empty;
                        }
                        else
                        {
                            return Resources.AppSection_Connect_Button;
                        }
                    }
                    else
                    {
                        //If launch url is not empty, show lauch button. Otherwise show connect
                        if (!string.IsNullOrEmpty(app?.network_access?.launch_url))
                        {
                            return Resources.AppSection_Launch_Button;
                        }

                        // The idle states none, disconnected, expired and error offer Connect. Any
                        // other state, such as connected or connecting, offers Disconnect.
                        if ((FlowState)values[0] == FlowState.none || (FlowState)values[0] == FlowState.disconnected || (FlowState)values[0] == FlowState.expired || (FlowState)values[0] == FlowState.error)
                        {
                            return Resources.AppSection_Connect_Button;
                        }
                        else
                        {
                            return Resources.AppSection_Disconnect_Button;
                        }
                    }
                }

                // Modes other than network always show the launch caption.
                return Resources.AppSection_Launch_Button;
            }
            catch (Exception ex)
            {
                // Any exception, such as a cast failing on an unexpected bound value, is only
                // traced, and the launch caption below is returned.
                Trace.TraceInformation($"Binding Lable Button App Command fail. Exception: {ex.ToString()}");
            }

            return Resources.AppSection_Launch_Button;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
