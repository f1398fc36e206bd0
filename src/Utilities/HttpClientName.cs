/*
 * Holds the string names of the Cognito and Ams HTTP clients.
 */
namespace EvveBex.IdentityBridge.Agent.Utilities;

internal static class HttpClientName
{
    public static string Cognito => "cognito";
    public static string Ams => "ams";
}
