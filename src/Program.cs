/*
 * Serves as the agent's entry point. With no arguments it runs the host until stopped, as a
 * Windows service when started by one; otherwise it runs a single command and turns its outcome
 * into an exit code. Commands and the service build the same host, so they resolve the same
 * options, named HTTP clients and singletons, and the state singletons load from files beside the
 * executable only when first resolved. Install registers with AMS, sets up auth, then installs and
 * starts the service; uninstall removes the service first, then unregisters and drops the auth
 * state.
 */
using EvveBex.IdentityBridge.Agent.AmsBridge;
using EvveBex.IdentityBridge.Agent.Chisel;
using EvveBex.IdentityBridge.Agent.CognitoAuth;
using EvveBex.IdentityBridge.Agent.Utilities;

namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// Runs one command, or the service itself when none is given. The commands and the service share
/// one host and its registrations.
/// </summary>
public class Program
{
    private const string Usage = "Usage: EvveBex.IdentityBridge.Agent [install <registrationCode> | uninstall | start | stop | status]";

    public static async Task<int> Main(string[] args)
    {
        try
        {
            using var host = CreateHostBuilder().Build();

            // Only this path starts the hosted WorkerService; command runs never start the host,
            // so no polling happens in them.
            if (args.Length == 0)
            {
                await host.RunAsync().ConfigureAwait(false);
                return ExitCode.Success;
            }

            var services = host.Services;
            // In the switch below, an install with no code falls to the default case, and a
            // failing status reports GenericError. Start, stop and status run their service
            // manager calls through Task.Run so that each case fits Func<Task>.
            var serviceManager = services.GetRequiredService<IServiceManager>();
            // Each command with the exit code of its failure.
            (Func<Task>? command, int failed) = args[0] switch
            {
                "install" when args.Length > 1 => (() => InstallAsync(services, args[1]), ExitCode.InstallFailed),
                "uninstall" => (() => UninstallAsync(services), ExitCode.UninstallFailed),
                "start" => (() => Task.Run(() => serviceManager.StartService()), ExitCode.StartFailed),
                "stop" => (() => Task.Run(() => serviceManager.StopService()), ExitCode.StopFailed),
                "status" => (() => Task.Run(() => Console.WriteLine(serviceManager.GetServiceState())), ExitCode.GenericError),
                _ => ((Func<Task>?)null, ExitCode.InvalidArguments)
            };

            // Null only for an unknown command or an install with no code, and then failed is
            // InvalidArguments.
            if (command == null)
            {
                Console.WriteLine(Usage);
                return failed;
            }

            try
            {
                await command().ConfigureAwait(false);
                return ExitCode.Success;
            }
            catch (Exception exploded)
            {
                services.GetRequiredService<ILogger<Program>>().LogError(exploded, "The {command} command failed", args[0]);
                return failed;
            }
        }
        catch (Exception exploded)
        {
            // Failures outside a command reach here, such as in building the host or in resolving
            // the service manager.
            Console.Error.WriteLine(exploded);
            return ExitCode.GenericError;
        }
    }

    internal static IHostBuilder CreateHostBuilder() =>
        Host.CreateDefaultBuilder()
            .UseContentRoot(AgentEnvironment.ContentRootDirectory)
            .UseWindowsService()
            .ConfigureServices((context, services) =>
            {
                var configuration = context.Configuration;
                services.Configure<WorkerOptions>(configuration.GetSection("Worker"));
                services.Configure<ChiselOptions>(configuration.GetSection("Chisel"));
                services.Configure<CognitoOptions>(configuration.GetSection("Cognito"));

                services.AddHttpClient(HttpClientName.Cognito);
                // The Ams:Url value is read each time this client is created, not when the host is
                // built.
                services.AddHttpClient(HttpClientName.Ams, client => client.BaseAddress = new Uri(configuration["Ams:Url"]));

                // Load runs on first resolve and writes a new key file when none exists, so the
                // file appears only once something needs this state.
                services.AddSingleton(_ => AgentState.Load());
                // Resolving the Cognito state first resolves AgentState, for the key that encrypts
                // it.
                services.AddSingleton(provider => CognitoState.Load(provider.GetRequiredService<AgentState>().UniqueKey));
                services.AddSingleton<IOAuthClient, CognitoOAuthClient>();
                services.AddSingleton<IAuthService, CognitoAuthService>();
                services.AddSingleton<IBridgeService, AmsBridgeService>();
                services.AddSingleton<IBridgeManager, ChiselBridgeManager>();
                services.AddSingleton<IServiceManager, Services.WindowsServiceManager>();
                services.AddHostedService<WorkerService>();
            });

    /// <summary>
    /// The auth service is made only once AMS has accepted the code, so a refused code saves no
    /// state.
    /// </summary>
    private static async Task InstallAsync(IServiceProvider services, string registrationCode)
    {
        var details = await services.GetRequiredService<IBridgeService>().InstallAsync(registrationCode).ConfigureAwait(false);
        await services.GetRequiredService<IAuthService>().InitializeAsync(details).ConfigureAwait(false);

        var serviceManager = services.GetRequiredService<IServiceManager>();
        // The service then runs in its own process and builds its own host from the same
        // registrations.
        serviceManager.InstallService();
        serviceManager.StartService();
    }

    /// <summary>
    /// The auth service is made only once the service has stopped and saved its state.
    /// </summary>
    private static async Task UninstallAsync(IServiceProvider services)
    {
        services.GetRequiredService<IServiceManager>().UninstallService();

        var authService = services.GetRequiredService<IAuthService>();
        var idToken = await authService.GetIdTokenAsync().ConfigureAwait(false);
        await services.GetRequiredService<IBridgeService>().UninstallAsync(idToken).ConfigureAwait(false);
        // Reached only after AMS accepts the uninstall. If AMS refuses, the local auth state stays
        // and the command returns UninstallFailed.
        authService.Uninstall();
    }
}
