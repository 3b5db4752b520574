using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace MelteRex.UI.CustomFrameworkElement
{
    /// <summary>
    /// Custom StackPanel to add an improved Automation Peer
    /// </summary>
    public class CustomStackPanel : StackPanel
    {
        // Replace the default automation peer with our improved one.
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // WPF calls this when UI Automation needs a peer, so this panel is exposed to
            // accessibility tools as a FrameworkElement.
            return new CustomStackPanelAutomationPeer(this);
        }
    }

    /// <summary>
    /// Adds nothing yet to the base peer's behaviour.
    /// </summary>
    public class CustomStackPanelAutomationPeer : FrameworkElementAutomationPeer
    {
        public CustomStackPanelAutomationPeer(FrameworkElement owner)
            : base(owner)
        {
        }
    }
}
