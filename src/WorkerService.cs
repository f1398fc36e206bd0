/*
 * Background worker that repeats one cycle until stopped. Each cycle gets an ID token, fetches the
 * bridge configuration with it, passes the proxy and bridge definitions to the bridge manager, and
 * then calls the password change with force set to false. An error in any step is logged and ends
 * that cycle early. The next cycle starts after the poll delay. At start-up the worker logs host
 * and version details.
 */
using EvveBex.IdentityBridge.Agent.Utilities;
using Microsoft.Extensions.Options;

namespace EvveBex.IdentityBridge.Agent;

internal class WorkerService : BackgroundService
{
    private readonly IAuthService _authService;
    private readonly IBridgeService _bridgeService;
    private readonly IBridgeManager _bridgeManager;
    private readonly WorkerOptions _options;
    private readonly ILogger<WorkerService> _logger;

    public WorkerService(IAuthService authService, IBridgeService bridgeService, IBridgeManager bridgeManager,
        IOptions<WorkerOptions> options, ILogger<WorkerService> logger)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _bridgeService = bridgeService ?? throw new ArgumentNullException(nameof(bridgeService));
        _bridgeManager = bridgeManager ?? throw new ArgumentNullException(nameof(bridgeManager));
        // The options are read once here, so later changes to PollInterval are not picked up.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting the service");
        _logger.LogInformation("Operating System: {os} ({architecture})", AgentEnvironment.OperatingSystem, AgentEnvironment.OSArchitecture);
        _logger.LogInformation("Framework Version: {framework}", AgentEnvironment.Framework);
        _logger.LogInformation("Version: {version}", AgentEnvironment.Version);
        _logger.LogInformation("Machine Name: {machineName}", AgentEnvironment.MachineName);
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PollInterval is in seconds and is multiplied to milliseconds for the delay, so 30 gives
        // 30000 ms between the end of one cycle and the start of the next.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogDebug("Executing service at: {time}", DateTimeOffset.Now);

                var token = await _authService.GetIdTokenAsync(forceRefresh: false, cancellationToken: stoppingToken).ConfigureAwait(false);
                var config = await _bridgeService.GetConfigurationAsync(token, stoppingToken).ConfigureAwait(false);
                
                // The full proxy and definition list are passed on every cycle, even when nothing
                // has changed.
                _bridgeManager.Refresh(config.Proxy, config.BridgeDefinitions);

                await _authService.ChangePasswordAsync(force: false, cancellationToken: stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exploded)
            {
                // Every exception, including cancellation in the middle of a cycle, is only logged
                // here. The delay that follows then throws on the cancelled token, which ends the
                // loop.
                _logger.LogError(exploded, "Uncaught error while processing");
            }

            // Always wait at least our configured poll interval
            await Task.Delay(_options.PollInterval * 1000, stoppingToken).ConfigureAwait(false);
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping the service");
        return base.StopAsync(cancellationToken);
    }
}
