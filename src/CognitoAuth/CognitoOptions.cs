/*
 * Cognito settings for password change and token refresh timing, plus an optional domain override.
 */
namespace EvveBex.IdentityBridge.Agent.CognitoAuth
{
    internal class CognitoOptions
    {
        public int PasswordChangeInterval { get; set; }
        public int TokenRefreshAdvance { get; set; }
        public string Domain { get; set; }
    }
}
