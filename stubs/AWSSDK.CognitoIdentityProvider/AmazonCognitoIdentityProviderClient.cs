// Stand-in for the client of the AWSSDK.CognitoIdentityProvider NuGet package, which no registry
// here serves. It holds only the members that the agent calls, and speaks Cognito's JSON protocol.
using System.Net;
using System.Text;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.CognitoIdentityProvider;

/// <summary>
/// The Cognito user pool operations that the agent uses. Each call is a POST of JSON to the
/// service's endpoint: AWS_ENDPOINT_URL when set, else the region's Cognito endpoint.
/// </summary>
public class AmazonCognitoIdentityProviderClient : IDisposable
{
    private readonly AmazonCognitoIdentityProviderConfig _config;
    private readonly HttpClient _httpClient;

    public AmazonCognitoIdentityProviderClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonCognitoIdentityProviderConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _httpClient = config.HttpClientFactory?.CreateHttpClient(null) ?? new HttpClient();
    }

    public Task<InitiateAuthResponse> InitiateAuthAsync(InitiateAuthRequest request, CancellationToken cancellationToken = default)
    {
        return InvokeAsync<InitiateAuthResponse>("InitiateAuth", request, cancellationToken);
    }

    public Task<ChangePasswordResponse> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        return InvokeAsync<ChangePasswordResponse>("ChangePassword", request, cancellationToken);
    }

    private async Task<T> InvokeAsync<T>(string operation, object request, CancellationToken cancellationToken)
        where T : AmazonWebServiceResponse
    {
        var endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        if (string.IsNullOrEmpty(endpoint))
        {
            endpoint = $"https://cognito-idp.{_config.RegionEndpoint.SystemName}.amazonaws.com/";
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8)
        };
        message.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-amz-json-1.1");
        message.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService." + operation);

        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            var result = JsonConvert.DeserializeObject<T>(content)!;
            result.HttpStatusCode = response.StatusCode;
            return result;
        }

        throw CreateException(content, response.StatusCode);
    }

    /// <summary>
    /// The error body's "__type" (after any '#') names the exception; an unknown one gives
    /// AmazonCognitoIdentityProviderException.
    /// </summary>
    private static Exception CreateException(string content, HttpStatusCode statusCode)
    {
        JObject error;
        try
        {
            error = JObject.Parse(content);
        }
        catch (JsonException)
        {
            error = new JObject();
        }

        var type = ((string?)error["__type"] ?? "").Split('#').Last();
        var message = (string?)error["message"] ?? (string?)error["Message"] ?? $"{type} ({(int)statusCode})";
        return type switch
        {
            nameof(NotAuthorizedException) => new NotAuthorizedException(message, statusCode),
            nameof(UserNotFoundException) => new UserNotFoundException(message, statusCode),
            _ => new AmazonCognitoIdentityProviderException(message, statusCode)
        };
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}

/// <summary>
/// Client settings: the factory that makes its HttpClient and the region it calls.
/// </summary>
public class AmazonCognitoIdentityProviderConfig
{
    public HttpClientFactory HttpClientFactory { get; set; }
    public RegionEndpoint RegionEndpoint { get; set; } = RegionEndpoint.USEast1;
}

/// <summary>
/// The sign-in flows that the agent uses; the name goes out as the "AuthFlow" value.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum AuthFlowType
{
    USER_PASSWORD_AUTH,
    REFRESH_TOKEN
}
