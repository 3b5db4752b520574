using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using RenbeRel.Models;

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
        Task<IPHostEntry> MonitorDns(string host, DnsChangedHandler handler);

        void UnMonitorDns(string host, DnsChangedHandler handler);

        Task<IPHostEntry> GetIpHostEntryForHost(string host, bool clearCache = true);

        Task<bool> AddNrptForDomain(AppData appData, List<DnsInfo> dnsInfos, ApplicationFlowInfo flowInfo);

        Task<bool> RemoveAllNrptRuleAdded(ApplicationFlowInfo flowInfo, FlowData flowData);

        void InitNRPTRulesFromApplicationFlowInfos(FlowData flowData);
    }
}
