/*
 * Exercises ChiselBridgeManager against real chisel processes. The first test runs a
 * reverse-tunnel server and two TCP listeners. It checks that a connection to each bridge's remote
 * port reaches its own listener, and that disposing the manager ends every client. The second test
 * drives Refresh through repeated ids, equal and changed bridges, a changed proxy, an ended client
 * and an emptied list. It counts restarts by the Started log lines that ListLogger keeps.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using EvveBex.IdentityBridge.Agent.Chisel;
using EvveBex.IdentityBridge.Agent.Models;
using Microsoft.Extensions.Options;

namespace EvveBex.IdentityBridge.Agent.Tests;

/// <summary>
/// ChiselBridgeManager with the chisel stand-in's real processes.
/// </summary>
public class ChiselTests
{
    private readonly ListLogger<ChiselBridgeManager> _logger = new();

    /// <summary>
    /// The one-second keepalive goes to each client as --keepalive 1s.
    /// </summary>
    private ChiselBridgeManager CreateManager() => new(Options.Create(new ChiselOptions { KeepAlive = "1s" }), _logger);

    /// <summary>
    /// The chisel server opens remotePort and forwards it to localhost:internalPort; the auth must
    /// match the server's --auth.
    /// </summary>
    private static BridgeDefinition Bridge(string id, int chiselPort, int remotePort, int internalPort) => new()
    {
        Id = id,
        Name = id,
        InternalHost = "localhost",
        InternalPort = internalPort,
        ConnectionData = { ["server"] = $"http://localhost:{chiselPort}", ["remotePort"] = remotePort.ToString(), ["auth"] = "user:pass" }
    };

    /// <summary>
    /// The process of each client started for that id, in order.
    /// </summary>
    private List<int> Started(string id)
    {
        // Pulls pids from the log in start order; for example, Started chisel client one (process
        // 4321) gives 4321. The list is read under a lock.
        lock (_logger.Messages)
        {
            return _logger.Messages.Select(m => Regex.Match(m, $@"^Started chisel client {id} \(process (\d+)\)"))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        }
    }

    [Fact]
    public void EachBridgeTunnelsToItsListenerUntilTheManagerIsDisposed()
    {
        var chiselPort = StandIns.FreePort();
        // --reverse lets clients ask for R: remotes, and the auth matches the one in every bridge.
        var (server, _) = StandIns.Start("chisel", null, "server", "--port", chiselPort.ToString(), "--reverse", "--auth", "user:pass");
        var listeners = new[] { Listen("first"), Listen("second") };
        var remotePorts = new[] { StandIns.FreePort(), StandIns.FreePort() };
        try
        {
            var manager = CreateManager();
            manager.Refresh(null, new List<BridgeDefinition>
            {
                Bridge("first", chiselPort, remotePorts[0], listeners[0].port),
                Bridge("second", chiselPort, remotePorts[1], listeners[1].port)
            });

            // Ask returns null until the tunnel is up, so the check is retried until the
            // listener's name comes back.
            Assert.True(StandIns.WaitFor(() => Ask(remotePorts[0]) == "first"));
            Assert.True(StandIns.WaitFor(() => Ask(remotePorts[1]) == "second"));

            manager.Dispose();
            Assert.DoesNotContain(Started("first").Concat(Started("second")), StandIns.IsRunning);
        }
        finally
        {
            server.Kill();
            foreach (var (listener, _) in listeners) listener.Stop();
        }
    }

    [Fact]
    public void RefreshRestartsAClientOnlyWhenItsBridgeOrTheProxyChangedOrItEnded()
    {
        using var manager = CreateManager();
        var chiselPort = StandIns.FreePort();
        var proxy = new ProxyConfiguration { Server = "localhost", Port = StandIns.FreePort() };

        // A repeated id keeps one client, and an equal bridge keeps it running.
        manager.Refresh(null, new List<BridgeDefinition> { Bridge("one", chiselPort, 2, 1), Bridge("one", chiselPort, 2, 1) });
        // A fresh but equal bridge leaves the client alone, so bridges compare by value, not by
        // reference.
        manager.Refresh(null, new List<BridgeDefinition> { Bridge("one", chiselPort, 2, 1) });
        Assert.Single(Started("one"));

        // Equal bridges hash alike, and the proxy's credentials stay whole in its address.
        Assert.Equal(Bridge("one", chiselPort, 2, 1).GetHashCode(), Bridge("one", chiselPort, 2, 1).GetHashCode());
        // The password holds /, @ and :, which the proxy address must escape for the Uri to find
        // the right host and user info.
        var address = new Uri(new ProxyConfiguration { Username = "user", Password = "pa/ss@wo:rd", Server = "localhost", Port = 8888 }.ToChiselParam());
        Assert.Equal(("localhost", "user:pa/ss@wo:rd"), (address.Host, Uri.UnescapeDataString(address.UserInfo)));

        // Changing the internal port from 1 to 3 changes the bridge: a second client starts and
        // the first one has ended.
        manager.Refresh(null, new List<BridgeDefinition> { Bridge("one", chiselPort, 2, 3) });
        Assert.Equal(2, Started("one").Count);
        Assert.False(StandIns.IsRunning(Started("one")[0]));

        manager.Refresh(proxy, new List<BridgeDefinition> { Bridge("one", chiselPort, 2, 3) });
        Assert.Equal(3, Started("one").Count);

        // Waited for until reaped, so that the manager's own process object sees it ended too.
        var ended = System.Diagnostics.Process.GetProcessById(Started("one")[2]);
        ended.Kill();
        Assert.True(ended.WaitForExit(30_000));
        // Same fields as the current proxy, but the client has ended, so Refresh starts a fourth.
        manager.Refresh(new ProxyConfiguration { Server = "localhost", Port = proxy.Port }, new List<BridgeDefinition> { Bridge("one", chiselPort, 2, 3) });
        Assert.Equal(4, Started("one").Count);

        // An empty list stops the client whose bridge is gone.
        manager.Refresh(proxy, new List<BridgeDefinition>());
        Assert.False(StandIns.IsRunning(Started("one")[3]));
    }

    /// <summary>
    /// A listener on a free port that answers each connection with its name.
    /// </summary>
    private static (TcpListener listener, int port) Listen(string name)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepts until the listener stops, which makes the pending accept throw and ends the
        // loop; the task is never awaited.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(name));
            }
        });
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    private static string? Ask(int port)
    {
        try
        {
            using var client = new TcpClient("localhost", port);
            var buffer = new byte[64];
            // One read of up to 64 bytes, enough for a listener's name. A connection closed with
            // no data gives an empty string, so the caller retries.
            return Encoding.UTF8.GetString(buffer, 0, client.GetStream().Read(buffer));
        }
        catch (SocketException)
        {
            // Nothing listens on the port while the tunnel is down.
            return null;
        }
    }
}
