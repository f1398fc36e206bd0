using System.Collections.Generic;
using EvveBex.IdentityBridge.Agent.Models;
using Newtonsoft.Json;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS bridge definition
/// </summary>
internal class AmsBridgeDefinition
{
  #region Properties

  /// <summary>
  /// Unique bridge identifier
  /// </summary>
  [JsonProperty("id")]
  public string Id { get; set; }

  /// <summary>
  /// Bridge name
  /// </summary>
  [JsonProperty("name")]
  public string Name { get; set; }

  /// <summary>
  /// Host the bridge forwards to
  /// </summary>
  [JsonProperty("internalHost")]
  public string InternalHost { get; set; }

  /// <summary>
  /// Port the bridge forwards to
  /// </summary>
  [JsonProperty("internalPort")]
  public int InternalPort { get; set; }

  /// <summary>
  /// Tunnel connection settings, such as the server, remote port and auth
  /// </summary>
  [JsonProperty("connectionData")]
  public Dictionary<string, string> ConnectionData { get; set; } = new();

  #endregion

  #region Conversion Handlers

  /// <summary>
  /// Convert to model; its connection data keys are looked up without regard to case.
  /// </summary>
  public BridgeDefinition ToModel()
  {
    return new()
    {
      Id = this.Id,
      Name = this.Name,
      InternalHost = this.InternalHost,
      InternalPort = this.InternalPort,
      ConnectionData = new Dictionary<string, string>(this.ConnectionData ?? new(), StringComparer.OrdinalIgnoreCase)
    };
  }

  #endregion
}
