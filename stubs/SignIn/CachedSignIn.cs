// Stand-in for a sign-in through the Azure AD B2C service, which is not rebuilt. It makes what MSAL
// keeps after a real sign-in: its token cache (MSAL v3 JSON) holding one account with an id token,
// an access token, a refresh token and the app's metadata, for the client, authority and scope the
// auth library uses (read from its AzureB2C class as initialised, staging or not). The tokens
// carry the given email and name and are not signed (the library never checks their signature).
// The caller stores the bytes where the library reads its token cache (the library's own
// LocalFileStorage of that cache); MSAL's silent sign-in then answers from that cache with no
// network, until the access token expires.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace SignIn
{
    public static class CachedSignIn
    {
        /// <summary>
        /// Hands the MSAL cache bytes to save and returns the tokens in it, for the B2C client of the
        /// given auth library assembly: its ClientId, its sign-in authority
        /// (https://{host}/tfp/{tenant}/{policy}) and its API scope.
        /// </summary>
        public static (string IdToken, string AccessToken) Put(Action<byte[]> save, Assembly authLib, string email, string name)
        {
            var b2c = authLib.GetTypes().Single(t => t.Name == "AzureB2C");
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            var clientId = (string)b2c.GetField("ClientId", flags).GetValue(null);
            var authority = (string)b2c.GetProperty("AuthoritySignIn", flags).GetValue(null);
            var scope = ((string[])b2c.GetProperty("ApiScopes", flags).GetValue(null))[0];

            var uri = new Uri(authority);
            var environment = uri.Host.ToLowerInvariant();
            var realm = uri.Segments[2].TrimEnd('/').ToLowerInvariant();
            var policy = uri.Segments[3].TrimEnd('/').ToLowerInvariant();
            var objectId = Guid.NewGuid().ToString();
            var tenantId = Guid.NewGuid().ToString();
            var homeAccountId = $"{objectId}-{policy}.{tenantId}";
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var expires = now + (long)TimeSpan.FromHours(1).TotalSeconds;

            var idToken = Jwt(new JsonObject
            {
                ["iss"] = $"https://{environment}/{tenantId}/v2.0/", ["aud"] = clientId, ["sub"] = objectId,
                ["oid"] = objectId, ["tid"] = tenantId, ["tfp"] = policy, ["ver"] = "1.0",
                ["iat"] = now, ["nbf"] = now, ["exp"] = expires,
                ["name"] = name, ["emails"] = new JsonArray(email),
            });
            var accessToken = Jwt(new JsonObject
            {
                ["iss"] = $"https://{environment}/{tenantId}/v2.0/", ["aud"] = scope, ["sub"] = objectId,
                ["scp"] = scope.Substring(scope.LastIndexOf('/') + 1), ["iat"] = now, ["nbf"] = now, ["exp"] = expires,
            });

            JsonObject Credential(string type, string secret) => new()
            {
                ["home_account_id"] = homeAccountId, ["environment"] = environment, ["client_id"] = clientId,
                ["credential_type"] = type, ["secret"] = secret, ["realm"] = realm,
            };
            var at = Credential("AccessToken", accessToken);
            at["target"] = scope;
            at["cached_at"] = now.ToString();
            at["expires_on"] = expires.ToString();
            at["extended_expires_on"] = expires.ToString();
            var rt = Credential("RefreshToken", Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
            rt.Remove("realm");

            var cache = new JsonObject
            {
                ["Account"] = One(new JsonObject
                {
                    ["home_account_id"] = homeAccountId, ["environment"] = environment, ["realm"] = realm,
                    ["local_account_id"] = objectId, ["username"] = email, ["name"] = name, ["authority_type"] = "MSSTS",
                    ["client_info"] = Base64Url(new JsonObject { ["uid"] = $"{objectId}-{policy}", ["utid"] = tenantId }.ToJsonString()),
                }),
                ["IdToken"] = One(Credential("IdToken", idToken)),
                ["AccessToken"] = One(at),
                ["RefreshToken"] = One(rt),
                ["AppMetadata"] = One(new JsonObject { ["client_id"] = clientId, ["environment"] = environment }),
            };
            save(Encoding.UTF8.GetBytes(cache.ToJsonString()));
            return (idToken, accessToken);
        }

        /// <summary>MSAL keys each section by its own key, made again on reading; any unique key serves.</summary>
        private static JsonObject One(JsonObject item) => new() { [Guid.NewGuid().ToString()] = item };

        private static string Jwt(JsonObject payload) =>
            Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(payload.ToJsonString()) + ".";

        private static string Base64Url(string s) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
