/*
 * Runs background reachability probes for the endpoints of every active or paused tunnel, driven
 * by tunnel, configuration, tamper-proof and authentication events from the pub/sub base. Tunnel
 * events start or restart probe sets when authentication allows, and disconnect, failover or
 * session-error events cancel them all. Each probe set sits in _probeStates under a tunnel name
 * and owns one cancellation source shared by its probers. The map is changed only under its own
 * lock, because probe tasks read it when they publish. Each probe loop passes its results to
 * HandleProbeResult, which publishes a cloned ProbeState only when a prober's state string
 * changes.
 */
using System.Diagnostics;
using System.Net.Sockets;
using RenbeRel.Models;
using RenbeRel.Services;
using RenbeRel.Services.Logging;

namespace RenbeRel;

public sealed class ProbeManager : ControllerBase<ProbeManager>
{
    private const int PERSISTENT_SOCKET_ERROR_FAIL_TRIGGER = 3;
    /// <summary>
    /// The counter is raised at the top of every loop pass and tested with a strict greater-than,
    /// so outside debug mode the status line is logged every seventh pass (the count reaches 7, is
    /// logged, and goes back to 0).
    /// </summary>
    private const int LOG_PROBE_COUNT = 6;
    private ISecureStorageService _secureStorageService;
    private Tunnel _tunnelState = new ();
    private Configuration _configurationState = new();
    /// <summary>
    /// Starting unauthenticated means tunnel events that arrive before the first authentication
    /// event never start probes.
    /// </summary>
    private Authentication _authenticationState = new() { State = "UNAUTHENTICATED" };
    /// <summary>
    /// Keyed by tunnel name; each value holds the probers for that tunnel's endpoints and the token
    /// that stops them.
    /// </summary>
    private readonly Dictionary<string,ProbeState> _probeStates = new();
    private readonly ILogService _logService = LogService.GetInstance;

    private ProbeManager() {}

    /// <summary>
    /// When the state store has no data, the empty defaults from the field initializers stay in
    /// place until events replace them.
    /// </summary>
    private void Initialize()
    {
        _secureStorageService = new SecureStorageService(TamperProofingManager.GetLoginUserSid());
        if (StateStore.GetInstance.ConfigurationData != null)
        {
            //local copy of configuration
            _configurationState = StateStore.GetInstance.ConfigurationData.Clone();
        }
        if (StateStore.GetInstance.TunnelData != null)
        {
            //local copy of tunnels
            _tunnelState = StateStore.GetInstance.TunnelData.Clone();
        }
    }
    
    public override void StartProcessing(bool restart = false)
    {
        base.StartProcessing(restart);
        
        Subscribe(typeof(Tunnel));
        Subscribe(typeof(Configuration));
        Subscribe(typeof(TamperProof));
        Subscribe(typeof(Authentication));

        // A restart skips this, so the storage service and the snapshots from the earlier run are
        // kept.
        if (!restart)
        {
            Initialize();
        }

        // Readiness is announced only after all four subscriptions and the initial snapshots are
        // in place.
        PublishControllerReady();
    }
    
    public override void StopProcessing()
    {
        base.StopProcessing();
        //stop all tunnel probing
        StopAllProbes();
        
        UnSubscribe(typeof(Tunnel));
        UnSubscribe(typeof(Configuration));
        UnSubscribe(typeof(TamperProof));
        UnSubscribe(typeof(Authentication));
    }
    
    protected override Task HandleTunnelEvent(PubSubEventArgs<Tunnel> e)
    {
        //skip this event publishing
        if (e.Action.Equals("RestartUI") || e.Action.Equals("STATS"))
        {
            return Task.CompletedTask;
        }
        //Update our local snapshot of state
        _tunnelState = e.State;

        _logService.LogInfo($"Action={e.Action}, auth state={_authenticationState.State}, mpa auth state={_authenticationState.mpa_state_info.mpa_state}");
        _logService.LogInfo($"tunnel state={e.State.Info.Status} active={e.State.Info._activeTunnels.Count},paused={e.State.Info._pausedTunnels.Count}");

        // The snapshot above is replaced for every action except RestartUI and STATS, including
        // actions that are ignored below.
        if (e.Action.Equals("STOPPED") || e.Action.Equals("FAILOVER"))
        {
            //stop all prober on disconnect event
            StopAllProbes();
        }
        else if ((e.Action.Equals("STARTED") || e.Action.Equals("PAUSED") || e.Action.Equals("FAILOVER_SKIPPED") ||
            e.Action.Equals("UPDATE_TUNNEL_CONFIG")) &&
            //process only active and paused tunnels
            (_authenticationState.State.Equals("AUTHENTICATED") || _authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout > 0))
        {
            // Reached only for STARTED, PAUSED, FAILOVER_SKIPPED or UPDATE_TUNNEL_CONFIG while
            // AUTHENTICATED, or while REAUTHENTICATE with a positive Timeout, since && binds
            // before ||. Tunnels already in the map are restarted and new ones are started.
            StartProbingActiveTunnels(_tunnelState.Info);
        }else
        {
            _logService.LogInfo("Ignoring tunnel event");
        }
        
        return Task.CompletedTask;
    }
    
    protected override Task HandleTamperProofEvent(PubSubEventArgs<TamperProof> e)
    {
        _logService.LogInfo($"Handle Tamper Proof event {e.Action}");
        // Only the "ProbeManager" action acts, and only when the tunnel snapshot is Connected,
        // Paused or Connecting and the configuration is Registered. Authentication is not checked
        // on this path.
        if(e.Action.Equals("ProbeManager"))
        {
            if (_tunnelState.Info.Status.Equals("Connected") || _tunnelState.Info.Status.Equals("Paused") || _tunnelState.Info.Status.Equals("Connecting"))
            {
                if (_configurationState.Status.Equals("Registered"))
                {
                    StartProbingActiveTunnels(_tunnelState.Info);
                }
            }
        }
        return Task.CompletedTask;
    }

    protected override Task HandleConfigurationEvent(PubSubEventArgs<Configuration> e)
    {
        
        // SessionError stops probing but keeps the snapshot. ConfigUpdate replaces it, and
        // StartProbing later reads the probe settings from it. Other actions change nothing.
        if (e.Action.Equals("SessionError"))
        {
            StopAllProbes();
        }
        else if (e.Action.Equals("ConfigUpdate"))
        {
            _configurationState = e.State;
        }
        return Task.CompletedTask;
    }
    
    protected override Task HandleAuthenticationEvent(PubSubEventArgs<Authentication> e)
    {
        // Stored only; the next tunnel event reads it, so an authentication change alone neither
        // starts nor stops probes.
        _authenticationState = e.State;
        return Task.CompletedTask;
    }

    static  public TimeSpan SystemUpTime
    {
        get
        {
            // The first NextValue only primes the counter; the second gives the seconds since
            // boot.
            using var uptime = new PerformanceCounter("System", "System Up Time");
            uptime.NextValue();   
            return TimeSpan.FromSeconds(uptime.NextValue()); 
        }
    }
    
    /// <summary>
    /// Loops until its token is cancelled, probing one destination each pass. It aims for one pass
    /// every long_timeout seconds and rebuilds the probe service after socket errors. A cancel
    /// during the first two-second wait escapes as an exception, because that wait sits outside the
    /// try.
    /// </summary>
    public async Task ProbeTimer(ProbeState.Prober prober, ProbeSettings settings, string tunnelName, CancellationToken token)
    {
        // Reset after every successful probe, so only consecutive socket errors count.
        int persistentSocketErrorCount = 0;
        int logProbeCount = 0;
        bool restartNeeded = false;

        var stopWatch = new Stopwatch();
        _logService.LogInfo($"Starting Probe to {prober.Destination.ip}:{settings.port} long timeout={settings.long_timeout} short timeout={settings.short_timeout}");
        
        await Task.Delay(2000, token);
        while (true)
        {
            try
            {
                logProbeCount++;
                // Set by the SocketException handler. The old service is disposed and a new one
                // opened to the same address and port, then the loop waits short_timeout seconds
                // before probing again.
                if (restartNeeded)
                {
                    _logService.LogInfo($"Restart probe to {prober.Destination.ip}, current state {prober.State}");

                    restartNeeded = false;

                    prober.probeService.Dispose();
                    prober.probeService = new ProbeService();
                    prober.probeService.Create(prober.Destination.ip, settings.port);
                    await Task.Delay(settings.short_timeout * 1000, token);
                }
                token.ThrowIfCancellationRequested();
                stopWatch.Restart();
                
                if (Service.Options.Debug || logProbeCount > LOG_PROBE_COUNT)
                {
                    _logService.LogInfo($"Probe to {prober.Destination.ip} state={prober.State},active={prober.IsActive.ToString()}");
                    logProbeCount = 0;
                }
                // Timeouts are configured in seconds and passed in milliseconds. HandleProbeResult
                // maps true to ACTIVE, false to INACTIVE and null to FAILED.
                var active = await prober.probeService.Probe(settings.long_timeout*1000,settings.short_timeout*1000,token);
                token.ThrowIfCancellationRequested();
                persistentSocketErrorCount = 0;
                HandleProbeResult(prober,active,tunnelName);

                // Keeps passes on a long_timeout rhythm: with long_timeout 10 and a probe taking
                // 3400 ms, the loop waits 6600 ms. A probe slower than 10 s gives a negative
                // value, and the next pass starts at once.
                var delayMs = (settings.long_timeout * 1000) - (int) stopWatch.ElapsedMilliseconds;
                
                
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs,token);
                }
            }
            catch (SocketException se)
            {
                _logService.LogError($"Probe to {prober.Destination.ip} Socket Exception {se.Message}, restart the prober after short timeout");
                persistentSocketErrorCount++;
                restartNeeded = true;

                // After more than PERSISTENT_SOCKET_ERROR_FAIL_TRIGGER socket errors in a row (the
                // fourth one), the prober is reported as FAILED. The count then starts over, so
                // FAILED is raised again every fourth error in a row after that.
                if (persistentSocketErrorCount > PERSISTENT_SOCKET_ERROR_FAIL_TRIGGER)
                {
                    _logService.LogError($"Probe to {prober.Destination.ip} exceeded socket error count {persistentSocketErrorCount} ");
                    persistentSocketErrorCount = 0;

                    HandleProbeResult(prober, null, tunnelName);
                }
            }
            catch (OperationCanceledException oe)
            {
                // Cancellation from the token checks or the delays is the normal way out of the
                // loop.
                _logService.LogInfo($"Probe to {prober.Destination.ip} Cancelled {oe.Message}");
                break;
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // The stored value is Unix seconds saved before the last forced exit. If that exit
                // happened since this boot (time since it is less than the uptime), the loop shows
                // a message and stops instead of exiting again. For example, a stored time 120 s
                // ago with 600 s of uptime stops the loop. Otherwise the current time is saved and
                // the process exits with code 1.
                var lastrestart_time = _secureStorageService.Get("SytevikService/Restart_time");
                
                if (!string.IsNullOrEmpty(lastrestart_time))
                {
                    TimeSpan interval = TimeSpan.FromSeconds ((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - Convert.ToDouble(lastrestart_time));
                    if (interval.CompareTo(SystemUpTime) < 0)
                    {
                        _logService.LogError($"Probe to {prober.Destination.ip} Exception {ex.ToString()} . Already gracefully exit app ealier");
                        UIStateManager.ShowMessageBox("some thing went wrong", ex.ToString());
                        break;
                    }
                }
                
                double time = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
                _secureStorageService.Set("SytevikService/Restart_time",time.ToString());
                
                _logService.LogError($"Probe to {prober.Destination.ip} Exception {ex.ToString()} , should gracefully terminate the service");
                System.Environment.Exit(1);
            }
            catch (Exception ex)
            {
                // Other errors are only logged; the loop starts its next pass at once, without
                // waiting and without rebuilding the probe service.
                _logService.LogError($"Probe to {prober.Destination.ip} Exception {ex.ToString()}");
            }
        }
    }
    
    private void HandleProbeResult(ProbeState.Prober prober, bool? active, string tunnelName)
    {
        var oldState = prober.State;
        
        //retrieve the publickey from the cert or storage
        if (_configurationState != null && _configurationState._keyPair == null)
        {
            // Loaded from storage once and kept in the configuration snapshot; the key is used
            // only in the log lines below.
            _configurationState._keyPair = StateStore.GetInstance.GetKeyPairFromStorage();
        }
        var publicKey = _configurationState?._keyPair == null ? "" : Convert.ToBase64String(_configurationState?._keyPair?.PublicKey);
        
        //update the state
        if (active == null)
        {
            prober.State = "FAILED";
        }
        else
        {
            prober.State = (bool)active ? "ACTIVE" : "INACTIVE";
        }

        // IsActive is false for both FAILED and INACTIVE.
        prober.IsActive = active.GetValueOrDefault();

        if (Service.Options.Debug)
        {
            _logService.LogInfo($"Probe finished to {prober.Destination.ip} state={prober.State},active={prober.IsActive.ToString()},clientIP={_configurationState?.client_ip},publicKey={publicKey}");
        }
        
        // Publishing only on change means repeated identical results stay silent. The first result
        // after start always publishes, because probers begin as IDLE.
        if (oldState != prober.State)
        {
            _logService.LogInfo($"Probe to {prober.Destination.ip} changed from {oldState} to {prober.State},active={prober.IsActive.ToString()},clientIP={_configurationState?.client_ip},publicKey={publicKey}");

            PublishProbe(tunnelName,prober.State);
        }
    }

    private void StopProbingInactiveTunnels(Tunnel.TunnelInfo tunnelInfo)
    {
        lock (_probeStates)
        {
            // Keys are copied first because removing entries while enumerating the dictionary's
            // live key collection would throw.
            var probeItems = new List<string>(_probeStates.Keys); 
            foreach (var item in probeItems )
            {
                // ShouldProbe decides from the _tunnelState snapshot.
                if (!ShouldProbe(item,tunnelInfo))
                {
                    StopProbing(_probeStates[item]);
                    _probeStates.Remove(item);
                }
            }
        }
    }

    private void StartProbingActiveTunnels(Tunnel.TunnelInfo tunnelInfo)
    {
        // The map is shared with the probe tasks, which publish through PublishProbe, so it is
        // changed only under its lock.
        lock (_probeStates)
        {
            // Active tunnels go first, then paused ones. A name in both sets is started in the
            // first pass and restarted in the second.
            foreach (var item in tunnelInfo._activeTunnels.Keys )
            {
                if (!_probeStates.ContainsKey(item))
                {
                    // The new set's probers come from tunnelInfo.Wireguard and are stored under
                    // this tunnel's name.
                    var probeState =StartProbing(tunnelInfo);
                    if (probeState != null && !_probeStates.TryAdd(item, probeState))
                    {
                        _logService.LogInfo("Failed to add probe to map");
                        StopProbing(probeState);
                    }
                }else
                {
                    RestartProbing(item,tunnelInfo);
                }
            }

            foreach (var item in tunnelInfo._pausedTunnels.Keys )
            {
                if (!_probeStates.ContainsKey(item))
                {
                    var probeState =StartProbing(tunnelInfo);
                    if (probeState != null && !_probeStates.TryAdd(item, probeState))
                    {
                        _logService.LogInfo("Failed to add probe to map");
                        StopProbing(probeState);
                    }
                }else 
                {
                    RestartProbing(item,tunnelInfo);
                }
            }
        }
    }

    private bool ShouldProbe(string tunnelName, Tunnel.TunnelInfo tunnelInfo)
    {
        //check that active or paused tunnels has this tunnel name
        if (_tunnelState.Info._activeTunnels.ContainsKey(tunnelName) || _tunnelState.Info._pausedTunnels.ContainsKey(tunnelName))
        {
            return true;
        }

        return false;
    }

    private void StopAllProbes()
    {
        // StopProcessing runs on the caller's thread while the queue may still be changing the
        // map and the probers, so the map is changed under its lock and copies are walked.
        lock (_probeStates)
        {
            foreach (var probeState in _probeStates.Values.ToList())
            {
                StopProbing(probeState);
            }

            _probeStates.Clear();
        }
    }
    
    private void StopProbing( ProbeState probeState)
    {
        // Cancelling first makes each loop leave at its next token check.
        probeState.cancelTokenSource.Cancel();
        
        //cancel routine might be waiting for reply. need to dispose the probe service to cancel the socket
        foreach (var prober in probeState.Probes.ToList())
        {
            try
            {
                prober.probeService.Dispose();
            }
            catch (Exception ex)
            {
                _logService.LogError($"Close ProbeService Exception:{ex.ToString()}");

            }
        }
        
        // An empty Probes list makes PublishProbe skip this set, even for a loop that finishes a
        // probe after the stop.
        probeState.Probes.Clear();

    }  
    /// <summary>
    /// Builds one prober per Wireguard destination. They share the settings from the current
    /// configuration snapshot, the tunnel name and one cancellation token. A tunnel with no
    /// destinations yields a set with no probers, which is still stored. Each start gets a new
    /// EventInstanceId.
    /// </summary>
    private ProbeState? StartProbing(Tunnel.TunnelInfo tunnelInfo)
    {
        var probeState = new ProbeState()
        { 
            cancelTokenSource = new CancellationTokenSource (),
            Settings = _configurationState.ts.probe_settings,
            TunnelName = tunnelInfo._tunnelName,
            EventInstanceId = Guid.NewGuid().ToString()
        };
        
        foreach (var destination in tunnelInfo.Wireguard)
        {
            var prober = new ProbeState.Prober()
            {
                Destination = destination,
                State = "IDLE",
                probeService = new ProbeService(),
            };
            
            // The service is opened before the task starts, so the loop's first Probe uses an
            // already-created service.
            prober.probeService.Create(prober.Destination.ip, probeState.Settings.port);

            probeState.Probes.Add(prober);
            // Not awaited: each loop runs on the thread pool, and an exception that leaves
            // ProbeTimer is not observed here.
            Task.Run( () => ProbeTimer(prober,probeState.Settings,probeState.TunnelName, probeState.cancelTokenSource.Token));
        }
        return probeState;
    }

    /// <summary>
    /// Called with the map lock held. The old set is stopped before a new one replaces it, so the
    /// new probers start as IDLE and publish on their first result.
    /// </summary>
    private void RestartProbing(string probeStateKey, Tunnel.TunnelInfo tunnelInfo)
    {
        _logService.LogInfo($"Restart probing of tunnel {probeStateKey}");
        StopProbing(_probeStates[probeStateKey]);
        var probeState =StartProbing(tunnelInfo);
        if (probeState == null)
        {
            _probeStates.Remove(probeStateKey);
            return;
        }
        
        _probeStates[probeStateKey] = probeState;
       
    }

    private void PublishProbe(string tunnelName, string state)
    {
        //publish with lock as the probe event data is a copy of each base probe state, and the
        //queue's thread changes the map and its probe lists under the same lock
        lock (_probeStates)
        {
            // Nothing is published if the tunnel's entry was removed or its probers were cleared
            // by StopProbing. A loop that finishes after a stop therefore publishes nothing.
            if (_probeStates.ContainsKey(tunnelName) && _probeStates[tunnelName].Probes.Count > 0)
            {
                // The new state string becomes the event's action.
                var e  = new PubSubEventArgs<ProbeState>(_probeStates[tunnelName].Clone(), action: state);
                Publish(e);
            }
        }
    }
}
