using System;
using System.Collections.Generic;
using EvveBex.IdentityBridge.Agent.Models;

namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// Bridge manager interface
/// </summary>
public interface IBridgeManager : IDisposable
{
  #region Methods

  /// <summary>
  /// Refresh
  /// </summary>
  /// <param name="proxy">Proxy definition</param>
  /// <param name="bridges">Bridge definitions</param>
  void Refresh(ProxyConfiguration proxy, List<BridgeDefinition> bridges);

  /// <summary>
  /// Stop all services;
  /// </summary>
  void StopAll();

  #endregion
}
