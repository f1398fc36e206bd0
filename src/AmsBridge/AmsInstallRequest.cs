using EvveBex.IdentityBridge.Agent.Utilities;
using Newtonsoft.Json;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS install request
/// </summary>
internal class AmsInstallRequest : JsonSerialize<AmsInstallRequest>
{
  #region Properties

  /// <summary>
  /// Unique agent registration code provided during bridge setup
  /// </summary>
  [JsonProperty("registrationCode")]
  public string RegistrationCode { get; set; }

  #endregion
}
