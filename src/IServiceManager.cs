using EvveBex.IdentityBridge.Agent.Services;

namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// Handles installing and uninstalling the service as it applies to the OS
/// </summary>
public interface IServiceManager
{
  #region Methods

  /// <summary>
  /// Install service
  /// </summary>
  void InstallService();

  /// <summary>
  /// Start service
  /// </summary>
  /// <param name="waitForStart">Wait for service to be started</param>
  void StartService(bool waitForStart = true);

  /// <summary>
  /// Stop service
  /// </summary>
  /// <param name="waitForStop">Wait for service to be stopped</param>
  void StopService(bool waitForStop = true);

  /// <summary>
  /// Get service state
  /// </summary>
  /// <returns>ServiceState</returns>
  ServiceState GetServiceState();

  /// <summary>
  /// Uninstall service
  /// </summary>
  void UninstallService();

  #endregion
}
