/*
 * Stored Cognito state pairing connection settings with authentication tokens, persisted through
 * SecureJsonFile. Both properties start non-null. Update rebuilds Auth if it has been set to null,
 * then applies an SDK authentication result.
 */
using EvveBex.IdentityBridge.Agent.Security;
using System;

namespace EvveBex.IdentityBridge.Agent.CognitoAuth
{
    internal class CognitoState : SecureJsonFile<CognitoState>
    {
        public CognitoConnection Connection { get; set; } = new CognitoConnection();
        public CognitoAuthentication Auth { get; set; } = new CognitoAuthentication();

        public void Update(Amazon.CognitoIdentityProvider.Model.AuthenticationResultType authResult)
        {
            if (authResult == null) throw new ArgumentNullException(nameof(authResult));

            if (Auth == null)
            {
                Auth = new CognitoAuthentication();
            }

            Auth.Update(authResult);
        }
    }
}
