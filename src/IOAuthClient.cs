using System.Threading;
using System.Threading.Tasks;

namespace EvveBex.IdentityBridge.Agent;

/// <summary>
/// OAuth client interface
/// </summary>
public interface IOAuthClient
{
  /// <summary>
  /// Refresh the tokens
  /// </summary>
  Task RefreshTokenAsync(CancellationToken cancellationToken = default);
}
