using System.Collections.Generic;
using EvveBex.IdentityBridge.Agent.Utilities;
using Newtonsoft.Json;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS poll configuration request
/// </summary>
internal class AmsPollConfigRequest : JsonSerialize<AmsPollConfigRequest>
{
  #region Properties

  /// <summary>
  /// Schema version 
  /// </summary>
  [JsonProperty("@version")]
  public int Version { get; set; }

  /// <summary>
  /// Agent information collection
  /// </summary>
  [JsonProperty("agent")]
  public Dictionary<string, string> Agent { get; set; } = new();

  /// <summary>
  /// OS information collection
  /// </summary>
  [JsonProperty("os")]
  public Dictionary<string, string> OS { get; set; } = new();

  #endregion

  #region Static Creators

  /// <summary>
  /// Create new version 1
  /// </summary>
  /// <returns></returns>
  public static AmsPollConfigRequest CreateNewVersion1()
  {
    // Version is fixed at 1 and goes out as "@version", so the agent and OS key names below are
    // the schema for that version.
    var rc = new AmsPollConfigRequest() { Version = 1 };

    rc.Agent.Add("version", AgentEnvironment.Version);

    var os = AgentEnvironment.OperatingSystem;

    if (AgentEnvironment.IsWindowsOS)
    {
      // Drops the "Microsoft Windows" prefix so only the edition and build remain in the reported
      // version string; other operating systems keep their description unchanged.
      os = os.Replace("Microsoft Windows", "").Trim();
    }

    rc.OS.Add("type", AgentEnvironment.OSName);
    // Combines description and architecture, for example "10 Pro 22H2" and "X64" become "10 Pro
    // 22H2 (X64)".
    rc.OS.Add("version", os + " (" + AgentEnvironment.OSArchitecture + ")");
    rc.OS.Add("hostname", AgentEnvironment.MachineName);

    return rc;
  }

  #endregion
}
