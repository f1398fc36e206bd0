/*
 * Gets and keeps Cognito tokens for the agent's API calls and stores them in CognitoState, which
 * is saved under the agent's UniqueKey. InitializeAsync builds a connection from initialization
 * details and signs in with username and password. Only after that sign-in succeeds does it swap
 * in the new SDK client and save the state. RefreshTokenAsync, and GetIdTokenAsync through it,
 * renew the tokens near expiry: it tries the OAuth client first, then an SDK refresh-token call,
 * which falls back to password sign-in when the refresh token is refused. ChangePasswordAsync
 * rotates the stored password on a day interval, and disposal releases the SDK client and saves
 * the state once more.
 */
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using EvveBex.IdentityBridge.Agent.Models;
using EvveBex.IdentityBridge.Agent.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvveBex.IdentityBridge.Agent.CognitoAuth
{
    /// <summary>
    /// <para>Provides access to the cognito token so API requests can utilise 
    /// it for authentication.</para>
    /// </summary>
    internal class CognitoAuthService : IAuthService, IDisposable
    {
        #region Globals

        private readonly ILogger<CognitoAuthService> _logger;
        private readonly CognitoOptions _options;
        private readonly AgentState _agentState;
        private readonly CognitoState _cognitoState;
        private readonly CognitoHttpClientFactory _cognitoHttpFactory;
        /// <summary>
        /// Not readonly because InitializeAsync replaces it. It is null while the known connection
        /// lacks a ClientId or ClientSecret.
        /// </summary>
        private AmazonCognitoIdentityProviderClient _cognitoClient;
        private readonly IOAuthClient _oauthClient;

        #endregion 

        #region Constructor / Destructor

        /// <summary>
        /// <para>Default constructor.</para>
        /// </summary>
        /// <param name="options">Contains the options loaded from the settings.</param>
        public CognitoAuthService(ILogger<CognitoAuthService> logger,
            IOptions<CognitoOptions> options,
            IHttpClientFactory clientFactory,
            AgentState agentState, 
            CognitoState cognitoState, 
            IOAuthClient oauthClient)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            // Wraps the injected factory so the SDK client created in TryCreateClient draws its
            // HTTP clients from it.
            _cognitoHttpFactory = new CognitoHttpClientFactory(clientFactory);
            _oauthClient = oauthClient ?? throw new ArgumentNullException(nameof(oauthClient));
            _agentState = agentState ?? throw new ArgumentNullException(nameof(agentState));
            _cognitoState = cognitoState ?? throw new ArgumentNullException(nameof(cognitoState));

            // Builds a client from the previously saved connection, so token refresh and password
            // change can work without calling InitializeAsync again. It stays null when there is
            // no usable saved connection.
            _cognitoClient = TryCreateClient(_cognitoState?.Connection, _cognitoHttpFactory);
        }

        #endregion 

        #region Methods

        /// <summary>
        /// <para>Establishes authentication with Cognito using the given initialization details.</para>
        /// </summary>
        /// <remarks>
        /// <para>Make sure that any disposable resources created in this method/constructor are managed by this class
        /// eg <see cref="IDisposable.Dispose"/> is called in this classes Dispose method.</para>
        /// </remarks>
        public async Task InitializeAsync(InitializationDetails initializeDetails, CancellationToken cancellationToken = default)
        {
            if (initializeDetails == null)
            {
                throw new ArgumentNullException(nameof(initializeDetails));
            }

            var connection = CognitoConnection.FromInitializationDetails(initializeDetails);

            var cognitoClient = TryCreateClient(connection, _cognitoHttpFactory);

            if (cognitoClient == null)
            {
                throw new InvalidOperationException("The state is invalid, cognito client could be created.");
            }

            InitiateAuthResponse authResponse;
            // Authentication happens before any field is replaced, so a failed attempt leaves the
            // previous client, connection and tokens in place.
            try
            {
                authResponse = await AuthenticateUser(cognitoClient, connection, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The new client is not kept, so it is released here.
                cognitoClient.Dispose();
                throw;
            }

            // The previous client is replaced, so it is released.
            _cognitoClient?.Dispose();
            _cognitoClient = cognitoClient;
            // The connection is stored together with the fresh tokens and then saved, so both the
            // credentials and the tokens persist for the next run.
            _cognitoState.Connection = connection;
            _cognitoState.Update(authResponse.AuthenticationResult);
            _cognitoState.Save(_agentState.UniqueKey);

            _logger.LogInformation("Established authentication with AWS Cognito");
        }

        public async Task<string> GetIdTokenAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        {
            CheckDisposed();

            await RefreshTokenAsync(forceRefresh, cancellationToken).ConfigureAwait(true);

            return _cognitoState.Auth.IdToken;
        }

        public async Task RefreshTokenAsync(bool force = false, CancellationToken cancellationToken = default)
        {
            CheckDisposed();

            // TokenRefreshAdvance is a number of minutes before expiry at which refresh starts.
            // Positive values are negated and negative ones are used as they are, so either sign
            // means "that many minutes early". For example, with an advance of 5 and a token
            // expiring at 10:00, no refresh happens until 09:55. The expiry is compared with
            // UtcNow, so it must hold UTC.
            var Advance = _options.TokenRefreshAdvance;

            // Convert the positive number to a negative number
            if (Advance > 0)
                Advance *= -1;

            _logger.LogDebug("Force Cognito refresh? {refresh}", force);
            _logger.LogDebug("AuthToken expires ({authexpiry})", _cognitoState.Auth.TokenExpiry);

            // Don't need to refresh if the current token is still valid
            if (force == false && DateTime.Compare(_cognitoState.Auth.TokenExpiry.AddMinutes(Advance), DateTime.UtcNow) >= 0)
            {
                return;
            }

            try
            {
                // When the OAuth refresh succeeds, the method returns here. Any exception it
                // throws is logged and swallowed, and the SDK refresh below is used instead.
                await _oauthClient.RefreshTokenAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Error in oauth token refresh, will attempt with cognito sdk.");
            }

            await ExecuteSdkRefreshAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task ChangePasswordAsync(bool force = false, CancellationToken cancellationToken = default)
        {
            CheckDisposed();

            // The due time is the last change plus PasswordChangeInterval days. For example, with
            // an interval of 30 and a last change 40 days ago, the change was due 10 days ago, so
            // the method goes on.
            var changeTime = _cognitoState.Connection.LastPasswordChange.AddDays(_options.PasswordChangeInterval);

            _logger.LogDebug("Force password change? {refresh}", force);
            _logger.LogDebug("Password Change due ({changeTime})", changeTime);

            if (force == false && DateTime.Compare(changeTime, DateTime.UtcNow) >= 0)
            {
                return;
            }

            if (_cognitoClient == null)
            {
                throw new InvalidOperationException("The state is invalid, cognito client could not be found.");
            }

            // The tokens are refreshed first so the request carries a current access token, which
            // Cognito's ChangePassword call requires along with the previous password.
            await RefreshTokenAsync().ConfigureAwait(false);

            var newPassword = CognitoConnection.GenerateNewPassword(36);

            var request = new ChangePasswordRequest
            {
                AccessToken = _cognitoState.Auth.AccessToken,
                PreviousPassword = _cognitoState.Connection.Password,
                ProposedPassword = newPassword
            };

            // Default retry settings are used. The same request object, with the same proposed
            // password, is sent on every attempt.
            var options = new RetryOptions();

            await Retry.ExecuteAsync(options, async () =>
            {
                // call the change password command
                await _cognitoClient.ChangePasswordAsync(request, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            // The new password and its time are recorded only after the call succeeds. If the call
            // fails, the old password stays in the saved state.
            _cognitoState.Connection.LastPasswordChange = DateTime.UtcNow;
            _cognitoState.Connection.Password = newPassword;
            _cognitoState.Save(_agentState.UniqueKey);

            _logger.LogInformation("Changed the AWS Cognito password");
        }

        public void Uninstall()
        {
            _cognitoState.Destroy();
        }

        private async Task ExecuteSdkRefreshAsync(CancellationToken cancellationToken = default)
        {
            // The refresh-token flow needs only the stored refresh token, the secret hash and the
            // client id, not the username or password.
            var request = new InitiateAuthRequest
            {
                AuthFlow = AuthFlowType.REFRESH_TOKEN,
                AuthParameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "REFRESH_TOKEN", _cognitoState.Auth.RefreshToken },
                    { "SECRET_HASH", _cognitoState.Connection.SecretHash }
                },
                ClientId = _cognitoState.Connection.ClientId,
            };

            InitiateAuthResponse response = null;
            // Listing these two types keeps Retry from repeating them, so the catch blocks below
            // handle each one after its first failure.
            var options = new RetryOptions
            {
                ExcludedExceptions =
                {
                    // Don't retry if the refresh cant be done
                    typeof(NotAuthorizedException),
                    // Don't retry if the user cant be found
                    typeof(UserNotFoundException)
                }
            };

            try
            {
                await Retry.ExecuteAsync(options, async () =>
                {
                    // Attempt a refresh
                    response = await _cognitoClient.InitiateAuthAsync(request, cancellationToken).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (NotAuthorizedException)
            {
                // This failure probably means the refresh token has expired
                // Re authenticate
                _logger.LogWarning("The refresh token expired, re-authenticating");
                // Signs in with password using the current client and stored connection. Its
                // response takes the place of the refresh response, so the state below is updated
                // on either path.
                response = await AuthenticateUser(_cognitoClient, _cognitoState.Connection, cancellationToken).ConfigureAwait(false);
            }
            catch (UserNotFoundException)
            {
                // We cant find the user, we will presume the x509 certificate is no longer valid
                _logger.LogCritical("The user ({cognitoUser}) could not be found in Cognito", request.ClientId);
                // Rethrows after logging, without changing the saved state.
                throw;
            }

            // Writes the new tokens from whichever call succeeded and saves them under the agent
            // key.
            _cognitoState.Update(response.AuthenticationResult);
            _cognitoState.Save(_agentState.UniqueKey);

            _logger.LogInformation("Refreshed AWS Cognito auth token using cognito sdk");
        }

        /// <summary>
        /// Returns null instead of throwing when ClientId or ClientSecret is missing or empty, so
        /// the constructor can run before any connection exists. InitializeAsync turns that null
        /// into an InvalidOperationException.
        /// </summary>
        private static AmazonCognitoIdentityProviderClient TryCreateClient(CognitoConnection connection, Amazon.Runtime.HttpClientFactory clientFactory)
        {
            if (string.IsNullOrEmpty(connection?.ClientId) || string.IsNullOrEmpty(connection?.ClientSecret))
            {
                return null;
            }

            var clientConfig = new AmazonCognitoIdentityProviderConfig
            {
                HttpClientFactory = clientFactory,
                RegionEndpoint = connection.RegionEndpoint
            };
            return new AmazonCognitoIdentityProviderClient(connection.ClientId, connection.ClientSecret, clientConfig);
        }

        /// <summary>
        /// Static, and takes the client and connection as parameters, so InitializeAsync can sign
        /// in with a client and connection it has not stored yet.
        /// </summary>
        private static async Task<InitiateAuthResponse> AuthenticateUser(AmazonCognitoIdentityProviderClient client, CognitoConnection connection, CancellationToken cancellationToken)
        {
            var request = new InitiateAuthRequest
            {
                AuthFlow = AuthFlowType.USER_PASSWORD_AUTH,
                AuthParameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "USERNAME", connection.Username },
                    { "PASSWORD", connection.Password },
                    { "SECRET_HASH", connection.SecretHash }
                },
                ClientId = connection.ClientId,
            };

            // The lambda writes into this variable on each attempt, so the value returned is the
            // response from the attempt that succeeded.
            InitiateAuthResponse response = null;
            var options = new RetryOptions();

            await Retry.ExecuteAsync(options, async () =>
            {
                // Attempt a refresh
                response = await client.InitiateAuthAsync(request, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            return response;
        }

        #endregion 

        #region IDisposable Support

        private bool _disposed = false; // To detect redundant calls

        void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// On explicit disposal, the state is saved so the latest tokens persist. The finalizer
        /// path only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Cognito client
                    _cognitoClient?.Dispose();

                    _logger.LogDebug("Logger is disposing, calling Save() on configuration file");
                    _cognitoState.Save(_agentState.UniqueKey);
                }

                _disposed = true;
            }
        }

        ~CognitoAuthService()
        {
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Explicit disposal has already released the client and saved the state, so the
            // finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
