using System;
using System.Threading;
using System.Threading.Tasks;
using EvveBex.IdentityBridge.Agent.Models;

namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// Authentication Service interface
/// </summary>
public interface IAuthService : IDisposable
{
  /// <summary>
  /// Initialize auth service
  /// </summary>
  /// <param name="initializeDetails">Initialization details</param>
  /// <param name="cancellationToken">Cancellation token</param>
  /// <returns></returns>
  Task InitializeAsync(InitializationDetails initializeDetails, CancellationToken cancellationToken = default);

  /// <summary>
  /// Get or refresh ID token
  /// </summary>
  /// <param name="forceRefresh"></param>
  /// <returns>ID token</returns>
  Task<string> GetIdTokenAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);

  /// <summary>
  /// Refresh token
  /// </summary>
  /// <param name="force">Force refresh even if token is still considered valid</param>
  /// <param name="cancellationToken">Cancellation token</param>
  /// <returns></returns>
  Task RefreshTokenAsync(bool force = false, CancellationToken cancellationToken = default);

  /// <summary>
  /// Change password
  /// </summary>
  /// <returns></returns>
  Task ChangePasswordAsync(bool force = false, CancellationToken cancellationToken = default);

  /// <summary>
  /// Destroy auth related stored information
  /// </summary>
  void Uninstall();
}
