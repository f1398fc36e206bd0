/*
 * Checks the Cognito rules that need no server: how CognitoConnection reads and validates the
 * initialization settings and computes its secret hash, and when CognitoAuthService refreshes the
 * token or changes the password. The service tests build it with a counting OAuth client and fixed
 * options. They then move the times in the state to each side of a threshold.
 */
using EvveBex.IdentityBridge.Agent.CognitoAuth;
using EvveBex.IdentityBridge.Agent.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace EvveBex.IdentityBridge.Agent.Tests;

public class CognitoRuleTests
{
    /// <summary>
    /// Each call returns a new dictionary, so a test can blank or change one setting without
    /// touching the others.
    /// </summary>
    private static Dictionary<string, string> Settings() => new()
    {
        ["region"] = "eu-west-1", ["clientId"] = "abc123", ["clientSecret"] = "secret",
        ["username"] = "alice", ["initialPassword"] = "first", ["domain"] = "auth.example"
    };

    [Fact]
    public void AConnectionNeedsEverySettingAndAKnownRegion()
    {
        var connection = CognitoConnection.FromInitializationDetails(new InitializationDetails { AuthParameters = Settings() });
        Assert.Equal(Amazon.RegionEndpoint.EUWest1, connection.RegionEndpoint);
        Assert.Equal("first", connection.Password);

        var missing = Settings();
        // An empty value fails like a missing one, and the message names the setting.
        missing["domain"] = "";
        Assert.Contains("domain", Assert.Throws<ArgumentException>(() =>
            CognitoConnection.FromInitializationDetails(new InitializationDetails { AuthParameters = missing })).Message);
        // With no settings at all, the setting reported is region.
        Assert.Contains("region", Assert.Throws<ArgumentException>(() =>
            CognitoConnection.FromInitializationDetails(new InitializationDetails())).Message);

        var unknown = Settings();
        unknown["region"] = "mars-north-1";
        Assert.Contains("mars-north-1", Assert.Throws<ArgumentException>(() =>
            CognitoConnection.FromInitializationDetails(new InitializationDetails { AuthParameters = unknown })).Message);
    }

    [Fact]
    public void TheSecretHashIsTheHmacOfUsernameAndClientId()
    {
        var connection = new CognitoConnection { ClientSecret = "secret", Username = "alice", ClientId = "abc123" };

        // A fixed expected value for these three inputs, so any change in how the hash is built
        // fails here.
        Assert.Equal("e0LbOQTiK4mZktxHWsc0JNg1oqkt+Bh8Zwwt22c/Cx0=", connection.SecretHash);
    }

    [Fact]
    public async Task TheTokenIsRefreshedOnlyWithinTheAdvanceOrWhenForced()
    {
        var oauth = new CountingOAuthClient();
        var state = new CognitoState();
        var service = CreateService(state, oauth);

        // Six minutes left against a five-minute advance: no refresh.
        state.Auth.TokenExpiry = DateTime.UtcNow.AddMinutes(6);
        await service.RefreshTokenAsync();
        Assert.Equal(0, oauth.Calls);

        // Forced, the refresh runs regardless of the expiry.
        await service.RefreshTokenAsync(force: true);
        Assert.Equal(1, oauth.Calls);

        // Four minutes left is within the five-minute advance, so it refreshes.
        state.Auth.TokenExpiry = DateTime.UtcNow.AddMinutes(4);
        await service.RefreshTokenAsync();
        Assert.Equal(2, oauth.Calls);
    }

    [Fact]
    public async Task ThePasswordChangeIsDueOnlyOnceTheIntervalHasPassed()
    {
        var state = new CognitoState();
        var service = CreateService(state, new CountingOAuthClient());

        // Not due: nothing is asked of Cognito, so the missing client does not matter.
        state.Connection.LastPasswordChange = DateTime.UtcNow.AddDays(-29);
        // 29 days since the last change is under the 30-day interval.
        await service.ChangePasswordAsync();

        // Due: the change goes ahead and finds no client to send it with.
        state.Connection.LastPasswordChange = DateTime.UtcNow.AddDays(-31);
        // 31 days since the last change passes the 30-day interval.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ChangePasswordAsync());
    }

    /// <summary>
    /// Never disposed: its dispose would save the state beside the test host.
    /// </summary>
    private static CognitoAuthService CreateService(CognitoState state, IOAuthClient oauth)
    {
        var clientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // The tests' times read these as minutes of advance and days between changes.
        var options = Options.Create(new CognitoOptions { TokenRefreshAdvance = 5, PasswordChangeInterval = 30 });
        return new CognitoAuthService(NullLogger<CognitoAuthService>.Instance, options, clientFactory,
            new AgentState { UniqueKey = "key" }, state, oauth);
    }

    private class CountingOAuthClient : IOAuthClient
    {
        public int Calls { get; private set; }

        public Task RefreshTokenAsync(CancellationToken cancellationToken = default)
        {
            Calls++;
            // Changes no expiry, so the state's times stay as each test set them.
            return Task.CompletedTask;
        }
    }
}
