namespace RenbeRel.Services.Provisioning
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using RenbeRel.Models;

    /// <summary>
    /// Calls of the provisioning server. Each returns null only when the request itself failed;
    /// otherwise the ErrorResponse carries the HTTP status, and on a failure a code and a message.
    /// </summary>
    public interface IProvisioningService
    {
        string SessionToken { get; set; }
        string BaseUrl { get; set; }

        Task<Tuple<BootstrapResponse, ErrorResponse>> Bootstrap(string authToken, CancellationToken token);
        Task<Tuple<RegisterResponse, ErrorResponse>> Register(RegisterRequest registerRequest, string authToken, string apiVersion, CancellationToken token);
        Task<Tuple<Configuration, ErrorResponse, string>> GetConfiguration(string ifNoneMatch, string apiVersion, CancellationToken token);
        Task<Tuple<IPRenewResponse, ErrorResponse>> RenewIpAddress(string clientIp, CancellationToken token);
        Task<Tuple<IPRenewResponse, ErrorResponse>> AllocateIpAddress(CancellationToken token);
        Task<ErrorResponse> CheckPosture(Posture posture, string apiVersion, CancellationToken token);
        Task<ErrorResponse> Events(List<ClientEvent> clientEvents, string apiVersion, CancellationToken token);
        Task<ErrorResponse> Logout(CancellationToken token);
        Task<Tuple<List<AvailableApp>, ErrorResponse>> GetAvailableApps(CancellationToken token);
        Task<Tuple<List<LogoInfo>, ErrorResponse>> GetAppIcon(ListAppIcons listAppIcons, CancellationToken token);
    }
}
