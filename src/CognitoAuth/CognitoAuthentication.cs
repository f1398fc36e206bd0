/*
 * Holds the latest Cognito access, ID and refresh tokens with their expiry time. Each new
 * authentication result is merged in, so a token missing from a refresh response keeps its earlier
 * value.
 */
using Amazon.CognitoIdentityProvider.Model;

namespace EvveBex.IdentityBridge.Agent.CognitoAuth;

internal class CognitoAuthentication
{
    public DateTime TokenExpiry { get; set; } = DateTime.MinValue;

    public string? AccessToken { get; set; } = null;
    public string? IdToken { get; set; } = null;
    public string? RefreshToken { get; set; } = null;

    public void Update(AuthenticationResultType authResult)
    {
        Update(authResult.AccessToken, authResult.IdToken, authResult.RefreshToken, authResult.ExpiresIn);
    }

    public void Update(string? accessToken, string? idToken, string? refreshToken, int expirySeconds)
    {
        if (!string.IsNullOrEmpty(accessToken)) this.AccessToken = accessToken;
        if (!string.IsNullOrEmpty(idToken)) this.IdToken = idToken;
        if (!string.IsNullOrEmpty(refreshToken)) this.RefreshToken = refreshToken;
        // ExpiresIn counts seconds, so 3600 received at 10:00 UTC sets the expiry to 11:00 UTC. A
        // value of zero or less leaves the old expiry unchanged.
        if (expirySeconds > 0) this.TokenExpiry = DateTime.UtcNow.AddSeconds(expirySeconds);
    }
}
