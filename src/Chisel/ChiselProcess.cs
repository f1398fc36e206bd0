/*
 * Runs and supervises the chisel client process that holds one bridge's reverse tunnel. Start
 * turns the options, the optional proxy and the bridge's connection data into an argument list and
 * launches the process. Refresh compares the new proxy and bridge with the ones in use and
 * restarts only on a change or when the process has ended, while Stop kills the process and its
 * children. The current proxy, bridge and process handle are the state these methods share.
 * Refresh also works before any Start, since a missing process counts as ended.
 */
using EvveBex.IdentityBridge.Agent.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace EvveBex.IdentityBridge.Agent.Chisel
{
    /// <summary>
    /// One chisel client, found on PATH, that opens the reverse tunnel of one bridge:
    /// chisel client [--keepalive k] [--proxy p] [--auth a] server R:remotePort:host:port
    /// </summary>
    internal class ChiselProcess : IDisposable
    {
        #region Globals

        private readonly ChiselOptions _options;
        private readonly ILogger _logger;
        private ProxyConfiguration _proxy;
        private BridgeDefinition _bridge;
        /// <summary>
        /// Null until Start; Stop then does nothing, and Refresh treats it like an ended process.
        /// </summary>
        private Process _process;

        #endregion

        #region Constructor

        public ChiselProcess(ProxyConfiguration proxy, BridgeDefinition bridge, ChiselOptions options, ILogger logger)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // May be null, which leaves out --proxy.
            _proxy = proxy;
        }

        #endregion

        public string Id => _bridge.Id;

        public void Start()
        {
            var startInfo = new ProcessStartInfo("chisel") { UseShellExecute = false, CreateNoWindow = true };
            startInfo.ArgumentList.Add("client");

            // Options whose value is empty are left out.
            if (!string.IsNullOrEmpty(_options.KeepAlive))
            {
                startInfo.ArgumentList.Add("--keepalive");
                startInfo.ArgumentList.Add(_options.KeepAlive);
            }

            if (!string.IsNullOrEmpty(_proxy?.Server))
            {
                startInfo.ArgumentList.Add("--proxy");
                startInfo.ArgumentList.Add(_proxy.ToChiselParam());
            }

            if (_bridge.ConnectionData.TryGetValue("auth", out var auth) && !string.IsNullOrEmpty(auth))
            {
                startInfo.ArgumentList.Add("--auth");
                startInfo.ArgumentList.Add(auth);
            }

            startInfo.ArgumentList.Add(_bridge.ConnectionData["server"]);
            // For remotePort 9001, host localhost and port 8080 this gives R:9001:localhost:8080.
            // The server and remotePort keys must exist, or the indexer throws before any process
            // starts.
            startInfo.ArgumentList.Add($"R:{_bridge.ConnectionData["remotePort"]}:{_bridge.InternalHost}:{_bridge.InternalPort}");

            _process = Process.Start(startInfo);
            _logger.LogInformation("Started chisel client {id} (process {pid})", Id, _process.Id);
        }

        /// <summary>
        /// Restarts the client when the proxy or the bridge changed, or when it has exited.
        /// </summary>
        public void Refresh(ProxyConfiguration proxy, BridgeDefinition bridge)
        {
            if (proxy == _proxy && bridge.Equals(_bridge) && _process is { HasExited: false })
            {
                return;
            }

            _logger.LogDebug("Restarting chisel client {id}", Id);
            // Stop runs before the fields change, so the old client is gone before one with the
            // new arguments starts.
            Stop();
            _proxy = proxy;
            _bridge = bridge;
            Start();
        }

        public void Stop()
        {
            if (_process is { HasExited: false })
            {
                // Kill(true) takes the whole process tree, and the wait makes sure it has ended
                // before Start launches a replacement.
                _process.Kill(true);
                _process.WaitForExit();
                _logger.LogInformation("Stopped chisel client {id}", Id);
            }
        }

        public void Dispose()
        {
            Stop();
            _process?.Dispose();
            _process = null;
        }
    }
}
