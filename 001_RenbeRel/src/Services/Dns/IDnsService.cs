namespace RenbeRel.Services.Dns
{
    /// <summary>
    /// Handler of a monitored host whose address set changed.
    /// </summary>
    public delegate void DnsChangedHandler(object sender, DnsChangedEventArgs e);

    /// <summary>
    /// Watches the addresses of hosts and keeps the NRPT rules of DNS applications.
    /// </summary>
    public interface IDnsService
    {
    }
}
