using System.Collections.ObjectModel;
using MelteRex.Models;
using ObdeVio.UI;

namespace MelteRex.ViewModel
{
    /// <summary>
    /// View model of the connection dialog's application list, made each time the list opens.
    /// </summary>
    public class MenuListApplicationViewModel
    {
        public MenuListApplicationViewModel()
        {
            Applications = new Collection<AppData>(ViewProcessor.appSelectionViewModel.Applications.FindAll(x => x.appFlowInfo?.FlowState == FlowState.connected && x.IsApplicable));
        }

        /// <summary>
        /// The connected, applicable applications when the list opened; the list shows the five most
        /// recently used of them.
        /// </summary>
        public Collection<AppData> Applications { get; }
    }
}
