using System.Threading;
using System.Threading.Tasks;
using EvveBex.IdentityBridge.Agent.Models;

namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// Bridge service interface
/// </summary>
public interface IBridgeService
{
  #region Methods

  /// <summary>
  /// Install AD Agent 
  /// </summary>
  /// <returns>Initialization details</returns>
  /// <param name="registrationCode">Agent registration code</param>
  /// <param name="cancellationToken">Cancellation token</param>
  Task<InitializationDetails> InstallAsync(string registrationCode, CancellationToken cancellationToken = default);

  /// <summary>
  /// Get bridge configuration
  /// </summary>
  /// <param name="idToken">Id token</param>
  /// <param name="cancellationToken">Cancellation token</param>
  /// <returns>Configuration model</returns>
  Task<BridgeConfiguration> GetConfigurationAsync(string idToken, CancellationToken cancellationToken = default);

  /// <summary>
  /// Uninstall AD Agent
  /// </summary>
  /// <param name="idToken">Id token</param>
  /// <param name="cancellationToken">Cancellation token</param>
  /// <returns></returns>
  Task UninstallAsync(string idToken, CancellationToken cancellationToken = default);

  #endregion
}
