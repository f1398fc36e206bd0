using System.Security.Cryptography;
using EvveBex.IdentityBridge.Agent.Utilities;

namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// State of this installation, kept beside the executable so that the install command and the
/// service that is started later share it. UniqueKey encrypts the stored Cognito state.
/// </summary>
internal class AgentState : JsonSerialize<AgentState>
{
    public string UniqueKey { get; set; }

    /// <summary>
    /// Reads the state file, or makes a new random key and writes it when the file is missing.
    /// </summary>
    public static AgentState Load(string? filename = null)
    {
        filename ??= AgentEnvironment.ContentRootDirectory + nameof(AgentState) + ".json";

        if (File.Exists(filename))
        {
            return FromJson(File.ReadAllText(filename));
        }

        var state = new AgentState { UniqueKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };
        File.WriteAllText(filename, state.ToJson());
        return state;
    }
}
