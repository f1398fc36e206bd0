/*
 * Runs the built agent as a separate process in its own folder against the cloud fixture. Each
 * test then checks exit codes, printed output, the files left behind, the service's log and the
 * cloud's request log. Fixture data sets the token lifetime and whether OAuth or refresh-token
 * renewals are refused, which lets one test walk the service through each fallback. Each test
 * builds its own AgentCopy and disposes it at the end.
 */
using System.Text.RegularExpressions;
using EvveBex.IdentityBridge.Agent.CognitoAuth;
using EvveBex.IdentityBridge.Agent.Utilities;

namespace EvveBex.IdentityBridge.Agent.Tests;

/// <summary>
/// The agent's jobs as a user runs them: a copy of the built executable, the cloud stand-in, and
/// sc.exe's and chisel's stand-ins on PATH.
/// </summary>
public class AgentJobTests : IClassFixture<CloudFixture>
{
    private readonly CloudFixture _cloud;

    public AgentJobTests(CloudFixture cloud)
    {
        _cloud = cloud;
        // The fixture is shared by the class's tests, and some tests change these values, so each
        // test starts again from the defaults.
        _cloud.SetData("tokenLifetime", 3600);
        _cloud.SetData("refuseOAuth", false);
        _cloud.SetData("refuseRefreshToken", false);
    }

    [Fact]
    public void AnUnknownCommandOrAnInstallWithNoCodePrintsTheUsage()
    {
        // No cloud URL: both cases fail on the arguments before anything is sent.
        using var agent = new AgentCopy();

        var (exitCode, output) = agent.Run("bogus");

        Assert.Equal(ExitCode.InvalidArguments, exitCode);
        Assert.Contains("Usage:", output);
        Assert.Equal(ExitCode.InvalidArguments, agent.Run("install").exitCode);
    }

    [Fact]
    public void InstallWithARefusedCodeSavesNothing()
    {
        using var agent = new AgentCopy(_cloud.Url);

        var (exitCode, output) = agent.Run("install", "NOT-A-CODE");

        Assert.Equal(ExitCode.InstallFailed, exitCode);
        Assert.Contains("unknown registration code", output);
        // No state file and no service folder: the refused code ended the install before any state
        // was resolved.
        Assert.False(File.Exists(Path.Combine(agent.Folder, "CognitoState.bin")));
        Assert.False(File.Exists(Path.Combine(agent.Folder, "AgentState.json")));
        Assert.False(Directory.Exists(agent.ServiceFolder));
    }

    [Fact]
    public void InstallStartsTheServiceThatPollsAndChangesThePassword()
    {
        using var agent = new AgentCopy(_cloud.Url);

        var (exitCode, output) = agent.Run("install", "DEMO-0001");

        Assert.True(exitCode == ExitCode.Success, output);
        Assert.True(File.Exists(Path.Combine(agent.Folder, "AgentState.json")));
        Assert.Contains("Running", agent.Run("status").output);
        Assert.True(StandIns.WaitFor(() => agent.ServiceLog.Contains("Changed the AWS Cognito password")), agent.ServiceLog);
        // The configuration body that AmsBridgeService logs at debug level.
        Assert.Contains("\"name\": \"demo-agent\"", agent.ServiceLog);
        Assert.Contains("Started chisel client bridge-1", agent.ServiceLog);

        // Stopped, the service has saved its state: the changed password and when it changed.
        Assert.Equal(ExitCode.Success, agent.Run("stop").exitCode);
        // Opened from outside the service: the key in AgentState.json decrypts CognitoState.bin.
        var key = AgentState.Load(Path.Combine(agent.Folder, "AgentState.json")).UniqueKey;
        var state = CognitoState.Load(key, Path.Combine(agent.Folder, "CognitoState.bin"));
        Assert.True(state.Connection.LastPasswordChange > DateTime.UtcNow.AddMinutes(-5));
        Assert.Equal(36, state.Connection.Password.Length);
    }

    [Fact]
    public void EachPollRefreshesTheTokenThroughOAuthElseTheSdkElseASignIn()
    {
        // A short lifetime keeps the token near expiry, so polls keep renewing it.
        _cloud.SetData("tokenLifetime", 60);
        using var agent = new AgentCopy(_cloud.Url);
        Assert.Equal(ExitCode.Success, agent.Run("install", "DEMO-0001").exitCode);

        Assert.True(StandIns.WaitFor(() => agent.ServiceLog.Contains("Changed the AWS Cognito password")), agent.ServiceLog);
        Assert.Contains("Refreshed AWS Cognito auth token using cognito oauth", agent.ServiceLog);

        // With OAuth refused, renewal falls back to the SDK's refresh-token flow.
        _cloud.SetData("refuseOAuth", true);
        Assert.True(StandIns.WaitFor(() => agent.ServiceLog.Contains("using cognito sdk")), agent.ServiceLog);

        // The refresh token refused too: a full sign-in, which only the changed password passes.
        _cloud.SetData("refuseRefreshToken", true);
        // (.|\n)* lets the match span lines, so the SDK line must come after the re-authentication
        // line.
        Assert.True(StandIns.WaitFor(() => Regex.IsMatch(agent.ServiceLog, "re-authenticating(.|\n)*using cognito sdk")), agent.ServiceLog);
    }

    [Fact]
    public void UninstallDeletesTheServiceTheStoredStateAndTheAgent()
    {
        using var agent = new AgentCopy(_cloud.Url);
        Assert.Equal(ExitCode.Success, agent.Run("install", "DEMO-0001").exitCode);
        Assert.True(StandIns.WaitFor(() => agent.ServiceLog.Contains("Started chisel client")), agent.ServiceLog);
        // Parses the process id from the line that ChiselProcess.Start logs; for example, process
        // 4321 gives 4321.
        var chisel = int.Parse(Regex.Match(agent.ServiceLog, @"Started chisel client bridge-1 \(process (\d+)\)").Groups[1].Value);

        var (exitCode, output) = agent.Run("uninstall");

        Assert.True(exitCode == ExitCode.Success, output);
        Assert.False(File.Exists(Path.Combine(agent.Folder, "CognitoState.bin")));
        Assert.False(Directory.Exists(agent.ServiceFolder));
        // Removing the service also ended the chisel client it had started.
        Assert.False(StandIns.IsRunning(chisel));
        Assert.Contains("Unknown", agent.Run("status").output);
        // The cloud's request log shows that AMS answered the uninstall POST with 200.
        Assert.Contains("\"POST /uninstall HTTP/1.1\" 200", _cloud.Output);
    }
}
