using EvveBex.IdentityBridge.Agent.Models;
using Newtonsoft.Json;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS proxy definition
/// </summary>
internal class AmsProxyDefinition
{
  #region Properties

  /// <summary>
  /// Username and password are copied as plain strings into the model; an absent field stays null
  /// and an absent port stays zero.
  /// </summary>
  [JsonProperty("username")]
  public string Username { get; set; }

  /// <summary>
  /// Password
  /// </summary>
  [JsonProperty("password")]
  public string Password { get; set; }

  /// <summary>
  /// Server
  /// </summary>
  [JsonProperty("server")]
  public string Server { get; set; }

  /// <summary>
  /// Port
  /// </summary>
  [JsonProperty("port")]
  public int Port { get; set; }

  /// <summary>
  /// Use secure connection
  /// </summary>
  [JsonProperty("secure")]
  public bool IsSecure { get; set; }

  #endregion

  #region Conversion Handlers

  /// <summary>
  /// Maps the wire fields one to one onto the proxy model without validating server, port range or
  /// credentials.
  /// </summary>
  public ProxyConfiguration ToModel()
  {
    return new()
    {
      Username = this.Username,
      Password = this.Password,
      Server = this.Server,
      Port = this.Port,
      IsSecure = this.IsSecure
    };
  }

  #endregion
}
