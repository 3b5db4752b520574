namespace RenbeRel.Services.TrustNetworkDetector;

using System.Net.NetworkInformation;

public partial class TrustNetworkDetector : ITrustNetworkDetector
{
    public async Task<bool> CheckByPing(string hostname, CancellationToken cancelToken)
    {
        // Ensure we don't block the calling thread
        await Task.Yield();

        this._logService.LogInfo($"PingTo {hostname}");

        bool isReachable = false;
        // Declared outside the try so finally can dispose it even if Send throws.
        Ping ping = null;

        try
        {
            cancelToken.ThrowIfCancellationRequested();

            // Create a new Ping instance
            ping = new Ping();

            // Send a ping request to the specified hostname
            isReachable = ping.Send(hostname).Status == IPStatus.Success;

            this._logService.LogInfo($"PingTo {hostname} successfully");
        }
        catch (Exception e)
        {
            this._logService.LogError($"PingTo {hostname} .Exception caught {e.ToString()}.");
            // The finally block still runs after this return.
            return false;
        }
        finally
        {
            ping?.Dispose();
        }

        return isReachable;
    }
}
