using EvveBex.IdentityBridge.Agent.Utilities;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS uninstall request
/// </summary>
internal class AmsUninstallRequest : JsonSerialize<AmsUninstallRequest>
{
}
