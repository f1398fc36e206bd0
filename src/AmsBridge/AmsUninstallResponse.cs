using EvveBex.IdentityBridge.Agent.Utilities;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// AMS uninstall response
/// </summary>
internal class AmsUninstallResponse : JsonSerialize<AmsUninstallResponse>
{
}
