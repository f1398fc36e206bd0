/*
 * Checks that text encrypted under one key comes back only under that key, that CognitoState
 * survives a save and load under one key but not under another and is not written again after
 * Destroy, and that Retry.ExecuteAsync counts its attempts and stops early on an excluded
 * exception type.
 */
using System.Security.Cryptography;
using EvveBex.IdentityBridge.Agent.CognitoAuth;
using EvveBex.IdentityBridge.Agent.Utilities;
using Cryptography = EvveBex.IdentityBridge.Agent.Security.Cryptography;

namespace EvveBex.IdentityBridge.Agent.Tests;

public class SecurityAndRetryTests
{
    [Fact]
    public void EncryptedTextComesBackOnlyWithTheSameKey()
    {
        var encrypted = Cryptography.Encrypt("the secret", "right key");

        Assert.Equal("the secret", Cryptography.Decrypt(encrypted, "right key"));
        // A wrong key mostly fails the padding check, and otherwise gives other text.
        string? decrypted = null;
        try
        {
            decrypted = Cryptography.Decrypt(encrypted, "wrong key");
        }
        catch (CryptographicException)
        {
        }
        // If the wrong key threw, decrypted is still null, and the check passes as well.
        Assert.NotEqual("the secret", decrypted);
    }

    [Fact]
    public void TheStateFileRoundTripsAndIsNotWrittenAgainOnceDestroyed()
    {
        var file = Path.Combine(StandIns.TempFolder(), "CognitoState.bin");
        var state = new CognitoState();
        state.Connection.Password = "p4ss";

        state.Save("key", file);
        Assert.Equal("p4ss", CognitoState.Load("key", file).Connection.Password);
        Assert.ThrowsAny<Exception>(() => CognitoState.Load("other key", file));

        // Destroy must leave no file behind, and the Save after it must not write one again.
        state.Destroy(file);
        state.Save("key", file);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task RetryStopsAtTheAttemptLimitOrAtOnceOnAnExcludedException()
    {
        var attempts = 0;
        // With a zero interval and no exponential backoff, the failing attempts do not wait
        // between calls.
        var options = new RetryOptions { Retries = 3, IsExponentialBackoff = false, Interval = TimeSpan.Zero };
        await Assert.ThrowsAsync<TimeoutException>(() => Retry.ExecuteAsync(options, () =>
        {
            attempts++;
            throw new TimeoutException();
        }));
        // Retries = 3 means three calls in all, the first one included.
        Assert.Equal(3, attempts);

        attempts = 0;
        // Adding the thrown type to ExcludedExceptions makes the same failure end the loop after
        // its first attempt.
        options.ExcludedExceptions.Add(typeof(TimeoutException));
        await Assert.ThrowsAsync<TimeoutException>(() => Retry.ExecuteAsync(options, () =>
        {
            attempts++;
            throw new TimeoutException();
        }));
        Assert.Equal(1, attempts);
    }
}
