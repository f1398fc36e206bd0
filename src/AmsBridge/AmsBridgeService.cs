/*
 * Talks to AMS for the agent's three remote steps. Install trades a registration code for the
 * initialization details, config fetches the bridge configuration on each poll, and uninstall
 * unregisters the agent. All three go through PostAsync, which creates a client by the AMS name,
 * posts the JSON body to a relative route and returns the response text. Install sends no token,
 * while the other two send the id token. Responses are parsed into models, and a non-success
 * status surfaces as an HttpRequestException carrying that status.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvveBex.IdentityBridge.Agent.Models;
using EvveBex.IdentityBridge.Agent.Utilities;
using Microsoft.Extensions.Logging;

namespace EvveBex.IdentityBridge.Agent.AmsBridge;

/// <summary>
/// Bridge service over the AMS HTTP API: each call is a POST of JSON to a route under the named
/// AMS client's base address.
/// </summary>
internal class AmsBridgeService : IBridgeService
{
  #region Globals

  /// <summary>
  /// Clients come out by the AMS name, whose base address Program sets from the Ams:Url setting.
  /// </summary>
  private readonly IHttpClientFactory _clientFactory;
  private readonly ILogger<AmsBridgeService> _logger;

  #endregion

  #region Constructor

  public AmsBridgeService(IHttpClientFactory clientFactory, ILogger<AmsBridgeService> logger)
  {
    _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
  }

  #endregion

  #region Methods

  /// <summary>
  /// Carries no token: the details it returns are what Program hands to the auth service to set it
  /// up.
  /// </summary>
  public async Task<InitializationDetails> InstallAsync(string registrationCode, CancellationToken cancellationToken = default)
  {
    var request = new AmsInstallRequest { RegistrationCode = registrationCode };
    var content = await PostAsync("install", null, request.ToJson(), cancellationToken).ConfigureAwait(false);

    _logger.LogInformation("Installed the agent with AMS");
    return AmsInstallResponse.FromJson(content).ToDetails();
  }

  public async Task<BridgeConfiguration> GetConfigurationAsync(string idToken, CancellationToken cancellationToken = default)
  {
    var request = AmsPollConfigRequest.CreateNewVersion1();
    var content = await PostAsync("config", idToken, request.ToJson(), cancellationToken).ConfigureAwait(false);

    _logger.LogDebug("Configuration from AMS: {configuration}", content);
    return AmsPollConfigResponse.FromJson(content).ToBridgeConfiguration();
  }

  public async Task UninstallAsync(string idToken, CancellationToken cancellationToken = default)
  {
    await PostAsync("uninstall", idToken, new AmsUninstallRequest().ToJson(), cancellationToken).ConfigureAwait(false);

    _logger.LogInformation("Uninstalled the agent from AMS");
  }

  /// <summary>
  /// Sends the body, with the id token as the Authorization header when one is given, and returns
  /// the response's content. Any status but success throws.
  /// </summary>
  private async Task<string> PostAsync(string route, string idToken, string body, CancellationToken cancellationToken)
  {
    using var client = _clientFactory.CreateClient(HttpClientName.Ams);
    using var request = new HttpRequestMessage(HttpMethod.Post, route)
    {
      Content = new StringContent(body, Encoding.UTF8, "application/json")
    };

    if (idToken != null)
    {
      // The token goes in as is, with no scheme prefix and no format check.
      request.Headers.TryAddWithoutValidation("Authorization", idToken);
    }

    using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
    // Read before the status check so that a failure's message can quote the body.
    var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

    if (!response.IsSuccessStatusCode)
    {
      throw new HttpRequestException($"AMS {route} failed with {(int)response.StatusCode} {response.StatusCode}: {content}", null, response.StatusCode);
    }

    return content;
  }

  #endregion
}
