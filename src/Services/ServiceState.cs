namespace EvveBex.IdentityBridge.Agent.Services;

/// <summary>
/// Service state
/// </summary>
public enum ServiceState
{
  /// <summary>
  /// Unknown state
  /// </summary>
  Unknown,

  /// <summary>
  /// Service is stopped
  /// </summary>
  Stopped,

  /// <summary>
  /// Service is in the process of starting
  /// </summary>
  StartPending,

  /// <summary>
  /// Service is in the process of stopping
  /// </summary>
  StopPending,

  /// <summary>
  /// Service is running
  /// </summary>
  Running
}
