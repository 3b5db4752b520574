/*
 * Picks which command an app's action button runs, from three bound values: the app's flow state,
 * its access record and its access mode string. Network-mode apps without a launch URL switch
 * between the launch and disconnect commands depending on state. Every other case gets the launch
 * command.
 */
using ObdeVio.UI;
using MelteRex.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToAppCommand : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Until both state and app are bound to real values, null is returned, so the button
            // has no command.
            if (values[0] == DependencyProperty.UnsetValue || values[0] is null ||
                    values[1] == DependencyProperty.UnsetValue || values[1] is null)
            {
                return null;
            }


            var state = (FlowState)values[0];
            var app = (ApplicationAccess)values[1];

            // Disconnect is offered only for network-mode apps with an empty launch_url. For
            // example, mode "network", no URL and state connected yields DisconnectAppCommand,
            // while the same app in state expired yields LaunchAppCommand.
            if (values[2] is not null && ((string)values[2]).Equals(AccessModeType.network.ToString()))
            {
                if (string.IsNullOrEmpty(app?.network_access?.launch_url))
                {
                    if (state == FlowState.none || state == FlowState.disconnected || state == FlowState.expired || state == FlowState.error)
                    {
                        return ViewProcessor.appSelectionViewModel.LaunchAppCommand;
                    }
                    else
                    {
                        return ViewProcessor.appSelectionViewModel.DisconnectAppCommand;
                    }
                }
            }

            return ViewProcessor.appSelectionViewModel.LaunchAppCommand;
        }

        /// <summary>
        /// Bindings using this converter must be one-way, because ConvertBack throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
