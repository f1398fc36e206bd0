// Stand-in for the request, response and exception types of the AWSSDK.CognitoIdentityProvider
// NuGet package: only the members that the agent calls, named as Cognito's JSON names them.
using System.Net;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider.Model;

public class InitiateAuthRequest
{
    public AuthFlowType AuthFlow { get; set; }
    public Dictionary<string, string> AuthParameters { get; set; } = new();
    public string ClientId { get; set; }
}

public class InitiateAuthResponse : AmazonWebServiceResponse
{
    public AuthenticationResultType AuthenticationResult { get; set; }
}

public class AuthenticationResultType
{
    public string AccessToken { get; set; }
    public string IdToken { get; set; }
    public string RefreshToken { get; set; }
    public int ExpiresIn { get; set; }
    public string TokenType { get; set; }
}

public class ChangePasswordRequest
{
    public string AccessToken { get; set; }
    public string PreviousPassword { get; set; }
    public string ProposedPassword { get; set; }
}

public class ChangePasswordResponse : AmazonWebServiceResponse
{
}

public class AmazonCognitoIdentityProviderException : AmazonServiceException
{
    public AmazonCognitoIdentityProviderException(string message, HttpStatusCode statusCode)
        : base(message, null, statusCode)
    {
    }
}

/// <summary>
/// The credentials or token were refused.
/// </summary>
public class NotAuthorizedException : AmazonCognitoIdentityProviderException
{
    public NotAuthorizedException(string message, HttpStatusCode statusCode) : base(message, statusCode)
    {
    }
}

/// <summary>
/// The user does not exist.
/// </summary>
public class UserNotFoundException : AmazonCognitoIdentityProviderException
{
    public UserNotFoundException(string message, HttpStatusCode statusCode) : base(message, statusCode)
    {
    }
}
