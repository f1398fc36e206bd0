using System.Collections.Generic;
using System.Linq;
using EvveBex.IdentityBridge.Agent.Models;
using EvveBex.IdentityBridge.Agent.Utilities;
using Newtonsoft.Json;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS poll configuration response 
/// </summary>
internal class AmsPollConfigResponse : JsonSerialize<AmsPollConfigResponse>
{
  #region Properties

  /// <summary>
  /// Unique agent identifier 
  /// </summary>
  [JsonProperty("id")]
  public string Id { get; set; }

  /// <summary>
  /// Unique agent name
  /// </summary>
  [JsonProperty("name")]
  public string Name { get; set; }

  /// <summary>
  /// Proxy definition
  /// </summary>
  [JsonProperty("proxy")]
  public AmsProxyDefinition Proxy { get; set; }

  /// <summary>
  /// Bridge definition collection
  /// </summary>
  [JsonProperty("bridges")]
  public List<AmsBridgeDefinition> BridgeDefinitions { get; set; } = new();

  #endregion

  #region Conversion Handlers

  /// <summary>
  /// Convert to model
  /// </summary>
  /// <returns></returns>
  public BridgeConfiguration ToBridgeConfiguration()
  {
    return new BridgeConfiguration()
    {
      AgentId = this.Id,
      AgentName = this.Name,
      Proxy = this.Proxy?.ToModel(),
      BridgeDefinitions = this.BridgeDefinitions.Select(b => { return b.ToModel(); }).ToList()
    };
  }

  #endregion
}
