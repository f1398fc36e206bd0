/*
 * Describes the configuration fetched for an agent: its id and name, an optional proxy, and a list
 * of bridge definitions. Each definition names an internal host and port plus free-form connection
 * data. BridgeDefinition overrides Equals and GetHashCode, so two definitions with the same fields
 * and connection entries compare equal by value rather than by reference.
 */
namespace EvveBex.IdentityBridge.Agent.Models;

public class BridgeConfiguration
{
    public string? AgentId { get; set; }
    public string? AgentName { get; set; }
    public ProxyConfiguration? Proxy { get; set; }
    /// <summary>
    /// Starts as an empty list, so a configuration with no bridges still gives a non-null list.
    /// </summary>
    public List<BridgeDefinition> BridgeDefinitions { get; set; } = new();
}

public class BridgeDefinition
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? InternalHost { get; set; }
    public int InternalPort { get; set; }
    
    /// <summary>
    /// Keys are matched ignoring case, so "Port" and "port" are the same entry. Equals depends on
    /// this when it calls ContainsKey on the other dictionary.
    /// </summary>
    public Dictionary<string, string> ConnectionData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    
    // for bridge comparison
    public override bool Equals(object obj)
    {
        // Id, Name and InternalHost are compared case-sensitively. ConnectionData must have the
        // same count and the same keys before the values are compared.
        if (obj is BridgeDefinition other
            && Id == other.Id
            && Name == other.Name
            && InternalHost == other.InternalHost
            && InternalPort == other.InternalPort
            && ConnectionData.Count == other.ConnectionData.Count
            && ConnectionData.Keys.All(other.ConnectionData.ContainsKey))
        {
            // ordering is important
            var ourEntries = ConnectionData.OrderBy(c => c.Key).Select(kv => kv.Value);
            var theirEntries = other.ConnectionData.OrderBy(c => c.Key).Select(kv => kv.Value);
            
            // Values are compared ignoring case, so {"user":"Admin"} equals {"user":"admin"}.
            return ourEntries.SequenceEqual(theirEntries, StringComparer.OrdinalIgnoreCase);
        }

        return false;
    }
    
    public override int GetHashCode()
    {
        var hashcode = new HashCode();
        // Hashing these ignoring case stays consistent with Equals, because strings that are equal
        // under == also hash the same ignoring case.
        hashcode.Add(Id, StringComparer.OrdinalIgnoreCase);
        hashcode.Add(Name, StringComparer.OrdinalIgnoreCase);
        hashcode.Add(InternalHost, StringComparer.OrdinalIgnoreCase);
        hashcode.Add(InternalPort);
        // Entries are hashed in key order, so two dictionaries filled in different orders give the
        // same hash.
        foreach (var entry in ConnectionData.OrderBy(c => c.Key))
        {
            hashcode.Add(entry.Key, StringComparer.OrdinalIgnoreCase);
            hashcode.Add(entry.Value, StringComparer.OrdinalIgnoreCase);
        }
        return hashcode.ToHashCode();
    }
}
