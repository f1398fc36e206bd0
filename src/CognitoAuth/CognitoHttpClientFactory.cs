/*
 * Plugs the application's System.Net.Http.IHttpClientFactory into the AWS SDK, so SDK clients
 * receive the named Cognito HttpClient from it. SDK-side client caching and disposal are turned
 * off, leaving HttpClient lifetime to the injected factory instead.
 */
using Amazon.Runtime;
using EvveBex.IdentityBridge.Agent.Utilities;
using System;

namespace EvveBex.IdentityBridge.Agent.CognitoAuth
{
    internal class CognitoHttpClientFactory : HttpClientFactory
    {
        private readonly System.Net.Http.IHttpClientFactory _clientFactory;

        public CognitoHttpClientFactory(
            System.Net.Http.IHttpClientFactory clientFactory)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        }

        public override System.Net.Http.HttpClient CreateHttpClient(IClientConfig clientConfig)
        {
            return _clientFactory.CreateClient(HttpClientName.Cognito);
        }

        public override bool UseSDKHttpClientCaching(IClientConfig clientConfig) => false;

        public override bool DisposeHttpClientsAfterUse(IClientConfig clientConfig) => false;

        public override string GetConfigUniqueString(IClientConfig clientConfig) => null;
    }
}
