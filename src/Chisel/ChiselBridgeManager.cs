/*
 * Keeps a list of chisel processes in step with a list of bridge definitions, matching them by
 * bridge Id. Refresh updates the processes whose Id is still listed and creates and starts
 * processes for new Ids. It then stops, disposes and drops any process whose Id is no longer
 * listed. StopAll disposes every process and empties the list. Disposing the manager calls StopAll
 * once, and after that Refresh and StopAll throw ObjectDisposedException.
 */
using EvveBex.IdentityBridge.Agent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveBex.IdentityBridge.Agent.Chisel
{
    internal class ChiselBridgeManager : IBridgeManager, IDisposable
    {
        #region Globals

        private readonly ILogger<ChiselBridgeManager> _logger;
        /// <summary>
        /// Holds at most one process per bridge Id. Refresh looks up an existing process before
        /// creating one, so a duplicate Id in the bridge list refreshes the same process twice
        /// rather than starting a second.
        /// </summary>
        private readonly List<ChiselProcess> _processes;
        private readonly ChiselOptions _options;

        #endregion

        #region Constructor / Destructor

        public ChiselBridgeManager(IOptions<ChiselOptions> options, ILogger<ChiselBridgeManager> logger)
        {
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _processes = new List<ChiselProcess>();
        }

        #endregion

        /// <summary>
        /// The proxy settings go unchanged to every process, whether it is refreshed or newly
        /// created. For example, with processes A and B running and bridges B and C passed in, B is
        /// refreshed, C is created and started, and A is stopped and removed.
        /// </summary>
        public void Refresh(ProxyConfiguration proxy, List<BridgeDefinition> bridges)
        {
            CheckDisposed();

            // Validation
            if (bridges == null)
            {
                throw new ArgumentNullException(nameof(bridges));
            }

            _logger.LogDebug("Refreshing chisel processes");

            // All the processes will be removed if they dont exist in this
            var currentProcessIds = new List<string>();

            foreach (var bridge in bridges)
            {
                currentProcessIds.Add(bridge.Id);

                var process = _processes.FirstOrDefault(p => p.Id == bridge.Id);

                if (process != null)
                {
                    // Refresh the process
                    process.Refresh(proxy, bridge);
                    continue;
                }

                // Start a new process
                _logger.LogDebug("Creating new chisel process for {id}", bridge.Id);
                process = new ChiselProcess(proxy, bridge, _options, _logger);
                process.Start();

                _processes.Add(process);
            }

            // Now all the new ones are setup we can clean up removed processes
            var deleteProcessIds = _processes.Where(p => !currentProcessIds.Contains(p.Id)).Select(p => p.Id).ToList();

            // The stale Ids are first copied into their own list because removing entries from
            // _processes while enumerating it would throw.
            foreach (var id in deleteProcessIds)
            {
                var process = _processes.FirstOrDefault(p => p.Id == id);

                if (process != null)
                {
                    _logger.LogDebug("Killing chisel process {id}, no longer in configuration", id);
                    process.Stop();
                    process.Dispose();

                    _processes.Remove(process);
                }
            }
        }

        public void StopAll()
        {
            CheckDisposed();

            _logger.LogDebug("Stopping all chisel processes");

            // Take the first one, dispose it, then remove it until they all disposed
            while (_processes.Count > 0)
            {
                // Dispose runs before RemoveAt, so if Dispose throws, the process stays at index 0
                // and the loop ends with the exception.
                _processes[0].Dispose();
                // Remove the process
                _processes.RemoveAt(0);
            }
        }

        #region IDisposable Support

        private bool _disposed = false;

        void CheckDisposed()
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }

        /// <summary>
        /// On the finalizer path, disposing is false, so only the flag is set and no process
        /// objects are touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    StopAll();
                }

                _disposed = true;
            }
        }

        ~ChiselBridgeManager()
        {
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Explicit disposal has already released the processes, so the finalizer has nothing
            // left to do.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
