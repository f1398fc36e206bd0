/*
 * Installs, starts, stops, queries and removes a Windows service for the running executable by
 * launching sc.exe and parsing its text output. Each public method first queries the service and
 * branches on that output. The state comes from the numeric STATE line, and any output containing
 * FAILED is read as Unknown. Start and stop can poll once a second until the target state is
 * reached, and throw after about a minute.
 */
using System.Diagnostics;

namespace EvveBex.IdentityBridge.Agent.Services;

internal class WindowsServiceManager : IServiceManager
{
    /// <summary>
    /// This name is used in every sc command; the display name is only set at creation.
    /// </summary>
    private const string ServiceName = "EvveBexBridgeManager";
    private const string ServiceDisplayName = "Contoso Bridge Manager";

    private readonly ILogger<WindowsServiceManager> _logger;
    
    public WindowsServiceManager(ILogger<WindowsServiceManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    
    public ServiceState GetServiceState()
    {
        var result = ExecuteSc($"query {ServiceName}");

        return GetStatusFromScResult(result);
    }

    public void InstallService()
    {
        var result = ExecuteSc($"query {ServiceName}");
        
        // A query that does not fail means the service already exists, so installing returns
        // without changing it. The match here is case-sensitive.
        if (!result.Contains("FAILED"))
        {
            _logger.LogWarning("Could not install {ServiceName}, already exists", ServiceName);
            return;
        }

        // The service is registered to run this same executable.
        var path = Process.GetCurrentProcess().MainModule!.FileName;
        // sc.exe needs a space after each "option=". binPath is quoted so that an executable path
        // containing spaces stays one argument, and its escaped inner quotes are kept in the
        // registered image path, so that the service manager runs no shorter prefix of it.
        var createCommand =  $"create {ServiceName}  binPath= \"\\\"{path}\\\"\" start= auto DisplayName= \"{ServiceDisplayName}\"";
        result = ExecuteSc(createCommand);

        // sc prints SUCCESS when the create works, and anything else is treated as a failure.
        if (!result.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase))
        {
            throw new ApplicationException("Failed to install EvveBexBridgeManager service");
        }
        
        _logger.LogInformation("Successfully installed service {ServiceName}", ServiceName);
    }

    public void StartService(bool waitForStart = true)
    {
        var result = ExecuteSc($"query {ServiceName}");
        var currentState = GetStatusFromScResult(result);
        
        // Unknown covers a missing service or a failed query, so no start is attempted.
        if (currentState == ServiceState.Unknown)
        {
            _logger.LogWarning("Could not start {ServiceName}, status unknown", ServiceName);
            return;
        }

        // StartPending counts as already starting, so no second start command is sent.
        if (currentState != ServiceState.Running && currentState != ServiceState.StartPending)
        {
            _logger.LogDebug("{ServiceName} state is currently {currentState}, attempting to start",
                ServiceName, currentState);

            result = ExecuteSc($"start {ServiceName}");
            // The start command's own output carries a STATE line, for example START_PENDING,
            // which becomes the starting point for the wait.
            currentState = GetStatusFromScResult(result);
            _logger.LogInformation("Sent start command for {ServiceName}", ServiceName);
        }

        if (waitForStart)
        {
            var hasWaited = 0;
            // The counter goes up before each check, so after the 61st one-second sleep without
            // Running the method throws. An Unknown state keeps polling until that timeout.
            while (currentState != ServiceState.Running)
            {
                hasWaited++;
                _logger.LogDebug("Waiting for {ServiceName} to successfully start", ServiceName);
                Thread.Sleep(1000);
                result = ExecuteSc($"query {ServiceName}");
                currentState = GetStatusFromScResult(result);

                if (hasWaited > 60)
                {
                    throw new InvalidOperationException($"Timed out waiting for {ServiceName} to start. Current state {currentState}");
                }
            }
            
            _logger.LogInformation("Successfully started {ServiceName}", ServiceName);
        }
    }

    public void StopService(bool waitForStop = true)
    {
        var result = ExecuteSc($"query {ServiceName}");
        var currentState = GetStatusFromScResult(result);
        
        if (currentState == ServiceState.Unknown)
        {
            _logger.LogWarning("Could not stop {ServiceName}, state unknown", ServiceName);
            return;
        }

        // StopPending counts as already stopping, so no second stop command is sent.
        if (currentState != ServiceState.Stopped && currentState != ServiceState.StopPending)
        {
            _logger.LogDebug("{ServiceName} state is currently {currentState}, attempting to stop", 
                ServiceName, currentState);

            result = ExecuteSc($"stop {ServiceName}");
            currentState = GetStatusFromScResult(result);
            _logger.LogInformation("Sent stop command for {ServiceName}", ServiceName);
        }
        
        if (waitForStop)
        {
            var hasWaited = 0;
            // Uses the same limit as starting: the method throws after 61 polls without Stopped.
            while (currentState != ServiceState.Stopped)
            {
                hasWaited++;
                _logger.LogDebug("Waiting for {ServiceName} to successfully stop", ServiceName);
                Thread.Sleep(1000);
                result = ExecuteSc($"query {ServiceName}");
                currentState = GetStatusFromScResult(result);

                if (hasWaited > 60)
                {
                    throw new InvalidOperationException($"Timed out waiting for {ServiceName} to stop. Current state {currentState}");
                }
            }
            
            _logger.LogInformation("Successfully stopped {ServiceName} service", ServiceName);
        }
    }

    public void UninstallService()
    {
        var output = ExecuteSc($"query {ServiceName}");
        // Only the "does not exist" failure skips uninstalling. Any other query failure goes on to
        // stop and delete.
        if (output.Contains("FAILED") && output.Contains("does not exist"))
        {
            _logger.LogWarning("Could not uninstall {ServiceName}, not found", ServiceName);
            return;
        }
        
        // Stops the service and waits for it to stop before the delete is sent.
        this.StopService();

        output = ExecuteSc($"delete {ServiceName}");
        if (!output.Contains("SUCCESS"))
        {
            throw new InvalidOperationException($"Failed to uninstall {ServiceName} service");
        }
        
        _logger.LogInformation($"Successfully uninstalled service {ServiceName}");
    }

    private string ExecuteSc(string args)
    {
        // Runs sc.exe with no window from the executable's directory and captures only standard
        // output.
        var startInfo = new ProcessStartInfo
        {
            Arguments = args,
            FileName = "sc.exe",
            WorkingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };

        using var process = Process.Start(startInfo);
        using var reader = process.StandardOutput;
        // Standard output is read to the end before WaitForExit, so sc.exe cannot block on a full
        // output pipe while this waits for it.
        var output = reader.ReadToEnd();
        process.WaitForExit();
        
        _logger.LogDebug("Result from sc.exe {args}\r\n{output}", args, output);

        return output;
    }

    private static ServiceState GetStatusFromScResult(string value)
    {
        // FAILED anywhere in the output wins over any STATE line.
        if (value.Contains("FAILED", StringComparison.OrdinalIgnoreCase)) return ServiceState.Unknown;
        
        var lines = value.Split('\n');
        foreach (var line in lines)
        {
            if (line.Trim().StartsWith("STATE"))
            {
                // A line such as "STATE : 4 RUNNING" yields "4 RUNNING" after the colon, and the
                // text before the first space, "4", is then cast to ServiceState. This relies on
                // the enum values matching sc's numeric codes.
                var currentState = line.Trim().Split(':')[1].Trim();
                var currentStateId = currentState[..currentState.IndexOf(" ")];
                
                // A non-numeric code stops the scan and falls through to Unknown.
                if (!int.TryParse(currentStateId.Trim(), out var stateId)) break;

                return (ServiceState)stateId;
            }
        }
        
        return ServiceState.Unknown;
    }
}
