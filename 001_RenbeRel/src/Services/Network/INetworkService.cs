namespace RenbeRel.Services.Network
{
    /// <summary>
    /// Handler of AvailabilityChanged; raised on every address or availability change of the
    /// system.
    /// </summary>
    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedEventArgs e);

    /// <summary>
    /// Network availability of the device.
    /// </summary>
    public interface INetworkService
    {
    }
}
