/*
 * Holds the settings for reaching an AWS Cognito user pool app client: agent identity, region,
 * client id and secret, user credentials and domain. FromInitializationDetails checks and copies
 * the required auth parameters, rejecting any region that TryGetEndpointFromString cannot map.
 * RegionEndpoint and SecretHash are recomputed on every read and marked JsonIgnore, so only the
 * raw strings are serialized. GenerateNewPassword builds random passwords from a fixed character
 * set with a cryptographic random source.
 */
using EvveBex.IdentityBridge.Agent.Models;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvveBex.IdentityBridge.Agent.CognitoAuth
{
    internal class CognitoConnection
    {
        public string AgentId { get; set; }
        public string AgentName { get; set; }
        public string Region { get; set; }
        /// <summary>
        /// Re-resolved from Region on every read; an unrecognised region string falls back to
        /// USEast1 here instead of failing.
        /// </summary>
        [JsonIgnore]
        public Amazon.RegionEndpoint RegionEndpoint
        {
            get
            {
                if (TryGetEndpointFromString(Region, out Amazon.RegionEndpoint endpoint))
                {
                    return endpoint;
                }
                // Default if can't determine
                return Amazon.RegionEndpoint.USEast1;
            }
        }
        public string ClientId { get; set; }

        /// <summary>
        /// Used as the HMAC key in CalculateSecretHash.
        /// </summary>
        public string ClientSecret { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Filled from the "initialPassword" parameter when built from initialization details.
        /// </summary>
        public string Password { get; set; }

        public string Domain { get; set; }

        [JsonIgnore]
        public string SecretHash => CalculateSecretHash();
        /// <summary>
        /// Stays at DateTime.MinValue until something assigns it; FromInitializationDetails leaves
        /// it there.
        /// </summary>
        public DateTime LastPasswordChange { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Computes Base64(HMAC-SHA256(key = UTF-8 ClientSecret, message = UTF-8 of Username
        /// followed by ClientId)), the Cognito SECRET_HASH form; the 32-byte digest always encodes
        /// to 44 characters.
        /// </summary>
        private string CalculateSecretHash()
        {
            byte[] valueBytes = Encoding.UTF8.GetBytes(ClientSecret);
            using (var hmac = new HMACSHA256(valueBytes))
            {
                byte[] message = Encoding.UTF8.GetBytes(Username + ClientId);
                byte[] hash = hmac.ComputeHash(message);
                return Convert.ToBase64String(hash);
            }
        }

        public static CognitoConnection FromInitializationDetails(InitializationDetails details)
        {
            if (details == null) throw new ArgumentNullException(nameof(details));

            // All six required keys are checked before any value is read.
            details.AuthParameters.ValidateSetting("region");
            details.AuthParameters.ValidateSetting("clientId");
            details.AuthParameters.ValidateSetting("clientSecret");
            details.AuthParameters.ValidateSetting("username");
            details.AuthParameters.ValidateSetting("initialPassword");
            details.AuthParameters.ValidateSetting("domain");

            // The endpoint is resolved only to reject unsupported regions; Region keeps the
            // original string, which RegionEndpoint resolves again on read.
            bool gotRegionEndpoint = TryGetEndpointFromString(details.AuthParameters["region"], out Amazon.RegionEndpoint regionEndpoint);
            if (gotRegionEndpoint == false)
            {
                throw new ArgumentException("Could not translate " + details.AuthParameters["region"] + " to a valid Region Endpoint");
            }

            return new CognitoConnection
            {
                AgentId = details.AgentId,
                AgentName = details.AgentName,
                Region = details.AuthParameters["region"],
                ClientId = details.AuthParameters["clientId"],
                ClientSecret = details.AuthParameters["clientSecret"],
                Username = details.AuthParameters["username"],
                Password = details.AuthParameters["initialPassword"],
                Domain = details.AuthParameters["domain"]
            };
        }

        /// <summary>
        /// Matches case-insensitively because of ToLower, so "EU-West-1" gives EUWest1; 19 region
        /// names are recognised and anything else, such as "af-south-1", returns false. A null
        /// region throws from ToLower.
        /// </summary>
        public static bool TryGetEndpointFromString(string region, out Amazon.RegionEndpoint endpoint)
        {
            // An out parameter must be assigned on every path, so the default case returns with it
            // still null.
            endpoint = null;

            switch (region.ToLower())
            {
                case "us-east-1":
                    endpoint = Amazon.RegionEndpoint.USEast1;
                    break;
                case "us-east-2":
                    endpoint = Amazon.RegionEndpoint.USEast2;
                    break;
                case "us-west-1":
                    endpoint = Amazon.RegionEndpoint.USWest1;
                    break;
                case "us-west-2":
                    endpoint = Amazon.RegionEndpoint.USWest2;
                    break;
                case "ap-east-1":
                    endpoint = Amazon.RegionEndpoint.APEast1;
                    break;
                case "ap-south-1":
                    endpoint = Amazon.RegionEndpoint.APSouth1;
                    break;
                case "ap-northeast-1":
                    endpoint = Amazon.RegionEndpoint.APNortheast1;
                    break;
                case "ap-northeast-2":
                    endpoint = Amazon.RegionEndpoint.APNortheast2;
                    break;
                case "ap-northeast-3":
                    endpoint = Amazon.RegionEndpoint.APNortheast3;
                    break;
                case "ap-southeast-1":
                    endpoint = Amazon.RegionEndpoint.APSoutheast1;
                    break;
                case "ap-southeast-2":
                    endpoint = Amazon.RegionEndpoint.APSoutheast2;
                    break;
                case "ca-central-1":
                    endpoint = Amazon.RegionEndpoint.CACentral1;
                    break;
                case "eu-central-1":
                    endpoint = Amazon.RegionEndpoint.EUCentral1;
                    break;
                case "eu-north-1":
                    endpoint = Amazon.RegionEndpoint.EUNorth1;
                    break;
                case "eu-west-1":
                    endpoint = Amazon.RegionEndpoint.EUWest1;
                    break;
                case "eu-west-2":
                    endpoint = Amazon.RegionEndpoint.EUWest2;
                    break;
                case "eu-west-3":
                    endpoint = Amazon.RegionEndpoint.EUWest3;
                    break;
                case "me-south-1":
                    endpoint = Amazon.RegionEndpoint.MESouth1;
                    break;
                case "sa-east-1":
                    endpoint = Amazon.RegionEndpoint.SAEast1;
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Each of the length characters is drawn independently by RandomNumberGenerator.GetInt32,
        /// uniform over the 81 characters of charBuffer, which has no digit zero; the default gives
        /// 36 characters and a length of 0 gives an empty string.
        /// </summary>
        public static string GenerateNewPassword(int length = 36)
        {
            var chars = new char[length];
            var charBuffer = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ123456789!@#$%^&*()~-_=+{}[]|";
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = charBuffer[RandomNumberGenerator.GetInt32(charBuffer.Length)];
            }
            // Joins the characters with no separator.
            return string.Join(null, chars);
        }
    }
}
