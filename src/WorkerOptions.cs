namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// Bound from configuration through IOptions.
/// </summary>
internal class WorkerOptions
{
    /// <summary>
    /// Seconds between two polls.
    /// </summary>
    public int PollInterval { get; set; }
}
