using System.Collections.Generic;
using EvveBex.IdentityBridge.Agent.Models;
using EvveBex.IdentityBridge.Agent.Utilities;
using Newtonsoft.Json;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS install response
/// </summary>
internal class AmsInstallResponse : JsonSerialize<AmsInstallResponse>
{
  #region Properties

  /// <summary>
  /// Unique agent identifier 
  /// </summary>
  [JsonProperty("id")]
  public string AgentId { get; set; }

  /// <summary>
  /// Unique agent name
  /// </summary>
  [JsonProperty("name")]
  public string AgentName { get; set; }

  /// <summary>
  /// Authentication paramater collection for Cognito OAUTH2 client authentication
  /// </summary>
  [JsonProperty("auth")]
  public Dictionary<string, string> AuthParamters { get; set; }

  #endregion

  #region Conversion Handlers

  /// <summary>
  /// Convert to model
  /// </summary>
  /// <returns></returns>
  public InitializationDetails ToDetails()
  {
    // Copies the reference to the authentication parameter dictionary, so the returned details and
    // this response share the same dictionary. A missing "auth" field leaves it null.
    return new()
    {
      AgentId = this.AgentId,
      AgentName = this.AgentName,
      AuthParameters = this.AuthParamters
    };
  }

  #endregion
}
