/*
 * Carries an agent's id, its name and optional authentication parameters as plain settable
 * properties.
 */
namespace EvveBex.IdentityBridge.Agent.Models;

public class InitializationDetails
{
    public string? AgentId { get; set; }
    public string? AgentName { get; set; }
    public Dictionary<string, string>? AuthParameters { get; set; }
}
