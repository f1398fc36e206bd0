/*
 * Refreshes Cognito tokens by posting a refresh_token grant to the domain's /oauth2/token endpoint
 * through the named Cognito HttpClient, authenticated with HTTP Basic built from the app client id
 * and secret. On success the new tokens and expiry go into the shared CognitoState, which is then
 * saved with the AgentState's UniqueKey. On failure the error is logged and an
 * InvalidOperationException is thrown. CognitoState must already hold the connection and a refresh
 * token before the call.
 */
using EvveBex.IdentityBridge.Agent.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvveBex.IdentityBridge.Agent.CognitoAuth
{
    internal class CognitoOAuthClient : IOAuthClient
    {
        private readonly ILogger<CognitoOAuthClient> _logger;
        private readonly IHttpClientFactory _clientFactory;
        private readonly CognitoOptions _options;
        private readonly AgentState _agentState;
        private readonly CognitoState _cognitoState;

        public CognitoOAuthClient(
            ILogger<CognitoOAuthClient> logger,
            IHttpClientFactory clientFactory,
            IOptions<CognitoOptions> options,
            AgentState agentState,
            CognitoState cognitoState)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _agentState = agentState ?? throw new ArgumentNullException(nameof(agentState));
            _cognitoState = cognitoState ?? throw new ArgumentNullException(nameof(cognitoState));
        }

        public async Task RefreshTokenAsync(CancellationToken cancellationToken = default)
        {
            // Client id and refresh token are read from the shared state at call time.
            Dictionary<string, string> refreshParams = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", _cognitoState.Connection.ClientId },
                    { "refresh_token", _cognitoState.Auth.RefreshToken}
                };

            var httpDomain = _cognitoState.Connection.Domain;
            var appBasicHeader = CreateBasicHeader(_cognitoState.Connection.ClientId, _cognitoState.Connection.ClientSecret);

            if (!string.IsNullOrEmpty(_options.Domain))
            {
                httpDomain = _options.Domain;
            }

            // Refresh Tokens can't use the SdkClient, need to use sockets
            using (var client = _clientFactory.CreateClient(HttpClientName.Cognito))
            {
                // Added to this client instance's default headers; the instance is disposed when
                // the using block ends.
                client.DefaultRequestHeaders.Add("Authorization", "Basic " + appBasicHeader);
                var url = new Uri("https://" + httpDomain + "/oauth2/token");
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new FormUrlEncodedContent(refreshParams)
                };

                var response = await client.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
                // The body is read before the status check so both the success and error paths can
                // use it.
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var refreshData = JsonConvert.DeserializeObject<CognitoRefreshResponse>(content);
                    _cognitoState.Auth.Update(refreshData.AccessToken, refreshData.IdToken, refreshData.RefreshToken, refreshData.ExpirySeconds);
                    // Saved right after the in-memory update so the persisted file holds the new
                    // tokens.
                    _cognitoState.Save(_agentState.UniqueKey);

                    _logger.LogInformation("Refreshed AWS Cognito auth token using cognito oauth");
                    return;
                }

                // Parsing the error body is best-effort: unparseable JSON, or a null result that
                // fails on the Error access, is logged with the status and raw body, and both
                // paths still reach the throw below.
                try
                {
                    var refreshErrorData = JsonConvert.DeserializeObject<CognitoRefreshErrorResponse>(content);
                    _logger.LogWarning("AWS Cognito auth token could not be refreshed with oauth... Error [{error}]", refreshErrorData.Error);
                }
                catch (Exception exc)
                {
                    _logger.LogError(exc, "Could not deserialize the error content returned.  Status Code [{status}] Response [{response}]", response.StatusCode, content);
                }

                throw new InvalidOperationException("Could not refresh token with oauth flow");
            }
        }

        /// <summary>
        /// Builds the Basic credential as Base64 of "username:password" with one byte per char;
        /// Convert.ToByte throws for any char above 255. For "abc" and "xyz" the result is
        /// "YWJjOnh5eg==". Null or empty inputs throw ArgumentNullException.
        /// </summary>
        private static string CreateBasicHeader(string username, string password)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentNullException(nameof(username));
            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException(nameof(password));

            string credentials = username + ":" + password;
            char[] charArray = credentials.ToCharArray();
            byte[] byteArray = new byte[charArray.Length];
            for (int i = 0; i < charArray.Length; i++)
            {
                byteArray[i] = Convert.ToByte(charArray[i]);
            }
            return Convert.ToBase64String(byteArray);
        }

        /// <summary>
        /// Maps the token endpoint's snake_case JSON fields onto properties.
        /// </summary>
        private class CognitoRefreshResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }
            [JsonProperty("refresh_token")]
            public string RefreshToken { get; set; }
            [JsonProperty("id_token")]
            public string IdToken { get; set; }
            [JsonProperty("token_type")]
            public string TokenType { get; set; }

            /// <summary>
            /// Token lifetime in seconds, passed straight to Auth.Update.
            /// </summary>
            [JsonProperty("expires_in")]
            public int ExpirySeconds { get; set; }
        }

        private class CognitoRefreshErrorResponse
        {
            [JsonProperty("error")]
            public string Error { get; set; }
        }
    }
}
