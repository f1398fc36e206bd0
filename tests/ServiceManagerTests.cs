/*
 * Drives the IServiceManager from the agent's own host through a service's whole life: Unknown
 * before the service exists, Stopped once created, Running after a start, and Stopped after a
 * stop, with its process gone.
 */
using EvveBex.IdentityBridge.Agent.Services;
using Microsoft.Extensions.DependencyInjection;

namespace EvveBex.IdentityBridge.Agent.Tests;

public class ServiceManagerTests
{
    [Fact]
    public void StartStopAndStatusDriveTheServiceThroughScExe()
    {
        using var agent = new AgentCopy();
        // The manager runs sc.exe from this test process, so this process needs the same
        // SC_EXE_HOME as the agent copy; sc.exe is found in stubs, which StandIns put on PATH when
        // AgentCopy first used it.
        Environment.SetEnvironmentVariable("SC_EXE_HOME", agent.Environment["SC_EXE_HOME"]);
        using var host = Program.CreateHostBuilder().Build();
        var manager = host.Services.GetRequiredService<IServiceManager>();

        // sc.exe's FAILED reads as Unknown, and start and stop of no service only warn.
        Assert.Equal(ServiceState.Unknown, manager.GetServiceState());
        manager.StartService();
        manager.StopService();

        StandIns.Start("sc.exe", null, "create", "EvveBexBridgeManager", "binPath=", $"\"{agent.Executable}\"", "start=", "auto", "DisplayName=", "x").process.WaitForExit();
        Assert.Equal(ServiceState.Stopped, manager.GetServiceState());

        manager.StartService();
        Assert.Equal(ServiceState.Running, manager.GetServiceState());
        // The pid file in the service folder lets the later checks tell whether a second start
        // replaced the process.
        var pid = File.ReadAllText(Path.Combine(agent.ServiceFolder, "pid"));
        Assert.True(StandIns.WaitFor(() => agent.ServiceLog.Contains("Machine Name:")), agent.ServiceLog);

        // Already running: a second start only waits, and the same process runs on.
        manager.StartService();
        Assert.Equal(pid, File.ReadAllText(Path.Combine(agent.ServiceFolder, "pid")));

        manager.StopService();
        Assert.Equal(ServiceState.Stopped, manager.GetServiceState());
        Assert.False(StandIns.IsRunning(int.Parse(pid)));
    }
}
