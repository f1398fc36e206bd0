/*
 * Supplies the agent tests with their processes and folders. StandIns puts stubs ahead of PATH,
 * makes temp folders and free ports, starts processes with their output captured and polls for
 * conditions. CloudFixture runs cloud.py on a port it picks itself, and AgentCopy runs a copy of
 * the built agent with an environment of its own. PATH and other environment variables are
 * process-wide, so the assembly runs its tests one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvveBex.IdentityBridge.Agent.Tests;

/// <summary>
/// Puts stubs/ on PATH, starts stand-in processes and waits for what they show.
/// </summary>
internal static class StandIns
{
    public static readonly string Stubs = FindStubs();

    static StandIns()
    {
        // ":" is the Unix separator, and with stubs first, a program there wins over one of the
        // same name further along PATH.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    private static string FindStubs()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "stubs");
    }

    public static string TempFolder()
    {
        // A space in the path, as in "Program Files", which the service's binPath must survive.
        var folder = Path.Combine(Path.GetTempPath(), "agent tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the operating system choose; the listener is stopped so that the caller can
        // bind that number.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts a program found on PATH (or by its path), its output collected in the returned builder.
    /// </summary>
    public static (Process process, StringBuilder output) Start(string file, IDictionary<string, string>? environment, params string[] args)
    {
        var startInfo = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        // ProcessStartInfo.Environment starts from this process's variables, PATH included, so
        // entries here add to them or override them.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) startInfo.Environment[name] = value;
        var output = new StringBuilder();
        var process = Process.Start(startInfo)!;
        // The handlers run on pool threads, hence the lock; at the end of a stream e.Data is null,
        // which adds an empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        // The handlers are attached before reading begins, so no early line is missed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return (process, output);
    }

    public static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            // With the default 30 seconds this is about 150 checks 200 ms apart; a condition that
            // is already true returns at once.
            Thread.Sleep(200);
        }
        return true;
    }

    public static bool IsRunning(int pid)
    {
        try
        {
            // A process that has exited but not yet been reaped shows state Z in /proc/<pid>/stat
            // and counts as not running; an unknown pid throws and ends in the catch.
            return !Process.GetProcessById(pid).HasExited && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// The cloud stand-in on a free port, reading its own copy of stubs/cloud.json.
/// </summary>
public sealed class CloudFixture : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output;

    public CloudFixture()
    {
        DataFile = Path.Combine(StandIns.TempFolder(), "cloud.json");
        File.Copy(Path.Combine(StandIns.Stubs, "cloud.json"), DataFile);
        (_process, _output) = StandIns.Start("python3", null, Path.Combine(StandIns.Stubs, "cloud.py"), "--port", "0", "--data", DataFile);
        // cloud.py is given port 0 and picks a port itself, so the URL is read from its "listening
        // on " line.
        Assert.True(StandIns.WaitFor(() => Output.Contains("listening on ")), Output);
        Url = Output.Split("listening on ")[1].Split('\n')[0].Trim();
    }

    public string Url { get; }
    public string DataFile { get; }
    public string Output { get { lock (_output) return _output.ToString(); } }

    public void SetData(string name, JsonNode value)
    {
        // Rewrites only the copy, leaving stubs/cloud.json as it was; the document must be a JSON
        // object for the name to be set.
        var data = JsonNode.Parse(File.ReadAllText(DataFile))!;
        data[name] = value;
        File.WriteAllText(DataFile, data.ToJsonString());
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// A copy of the built agent in a folder of its own, run as a user runs it, with sc.exe's services
/// kept in another folder of its own.
/// </summary>
public sealed class AgentCopy : IDisposable
{
    public AgentCopy(string? cloudUrl = null)
    {
        Folder = StandIns.TempFolder();
        // Copies every file under the test output folder, keeping relative paths, so the agent
        // runs from a folder of its own.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Folder, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // In .NET configuration read from environment variables, a double underscore separates
        // sections, so these set Worker:PollInterval and a logging level.
        Environment = new Dictionary<string, string>
        {
            ["SC_EXE_HOME"] = StandIns.TempFolder(),
            ["SSL_CERT_FILE"] = Path.Combine(StandIns.Stubs, "cloud.pem"),
            ["Worker__PollInterval"] = "1",
            ["Logging__LogLevel__EvveBex"] = "Debug"
        };
        if (cloudUrl != null)
        {
            // AWS_ENDPOINT_URL sends AWS SDK calls to the given URL, and Ams__Url points the Ams
            // setting at the same place.
            Environment["AWS_ENDPOINT_URL"] = cloudUrl;
            Environment["Ams__Url"] = cloudUrl;
        }
    }

    public string Folder { get; }
    public string Executable => Path.Combine(Folder, "EvveBex.IdentityBridge.Agent");
    public Dictionary<string, string> Environment { get; }
    public string ServiceFolder => Path.Combine(Environment["SC_EXE_HOME"], "EvveBexBridgeManager");
    /// <summary>
    /// Empty until a log exists, so that callers can poll it through WaitFor.
    /// </summary>
    public string ServiceLog => File.Exists(Path.Combine(ServiceFolder, "log")) ? File.ReadAllText(Path.Combine(ServiceFolder, "log")) : "";

    public (int exitCode, string output) Run(params string[] args)
    {
        var (process, output) = StandIns.Start(Executable, Environment, args);
        Assert.True(process.WaitForExit(120_000), "the agent did not end");
        // Once the timed wait has passed, the wait without arguments also waits until the
        // redirected output has been fully read, so the text returned is complete.
        process.WaitForExit();
        lock (output) return (process.ExitCode, output.ToString());
    }

    public void Dispose()
    {
        // The agent's stop waits until the service has ended, and with it its last save of the state.
        if (Directory.Exists(ServiceFolder)) Run("stop");
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// Keeps the messages that the code under test logs.
/// </summary>
internal class ListLogger<T> : ILogger<T>
{
    public List<string> Messages { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The lock covers calls from several threads, and since IsEnabled always returns true,
        // messages of every level are kept.
        lock (Messages) Messages.Add(formatter(state, exception));
    }
}
