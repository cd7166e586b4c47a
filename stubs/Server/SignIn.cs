// Stand-in for Microsoft's sign-in service (login.microsoftonline.com): discovery, authorize and token.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuabeRia.Stubs.Server
{
    public static class SignIn
    {
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static string B64Url(object o) => B64Url(JsonSerializer.SerializeToUtf8Bytes(o));

        static string Host(HttpRequest r) => $"{r.Scheme}://{r.Host}";

        static string Random() => B64Url(RandomNumberGenerator.GetBytes(24));

        static IResult Error(string error, string description, int status = 400) => Results.Json(new Dictionary<string, object>
        {
            ["error"] = error, ["error_description"] = description, ["error_codes"] = new[] { 70000 },
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ"), ["trace_id"] = Guid.NewGuid(), ["correlation_id"] = Guid.NewGuid()
        }, statusCode: status);

        static string WithQuery(string uri, IDictionary<string, string> q) =>
            uri + (uri.Contains('?') ? "&" : "?") + string.Join("&", q.Where(p => p.Value != null).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));

        public static void Map(WebApplication app, Store s)
        {
            app.MapGet("/{tenant}/discovery/instance", (HttpRequest r, string tenant) => Results.Json(new Dictionary<string, object>
            {
                ["tenant_discovery_endpoint"] = $"{Host(r)}/{tenant}/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new[] { new { preferred_network = r.Host.Value, preferred_cache = r.Host.Value, aliases = new[] { r.Host.Value } } }
            }));
            app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (HttpRequest r, string tenant) =>
            {
                var h = Host(r);
                return Results.Json(new Dictionary<string, object>
                {
                    ["authorization_endpoint"] = $"{h}/{tenant}/oauth2/v2.0/authorize",
                    ["token_endpoint"] = $"{h}/{tenant}/oauth2/v2.0/token",
                    ["end_session_endpoint"] = $"{h}/{tenant}/oauth2/v2.0/logout",
                    ["jwks_uri"] = $"{h}/{tenant}/discovery/v2.0/keys",
                    ["issuer"] = $"{h}/{{tenantid}}/v2.0",
                    ["response_types_supported"] = new[] { "code", "id_token", "code id_token", "id_token token" },
                    ["response_modes_supported"] = new[] { "query", "fragment", "form_post" },
                    ["subject_types_supported"] = new[] { "pairwise" },
                    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                    ["scopes_supported"] = new[] { "openid", "profile", "email", "offline_access" },
                    ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "private_key_jwt", "client_secret_basic" },
                    ["tenant_region_scope"] = "WW",
                    ["cloud_instance_name"] = r.Host.Value,
                });
            });
            // The real service publishes its public signing keys here, while this stub returns an
            // empty key set; that fits the unsigned id_token the token endpoint builds.
            app.MapGet("/{tenant}/discovery/v2.0/keys", () => Results.Json(new { keys = Array.Empty<object>() }));
            app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest r) =>
            {
                var q = r.Query;
                string redirect = q["redirect_uri"], state = q["state"];
                if (string.IsNullOrEmpty(redirect) || string.IsNullOrEmpty(q["client_id"]))
                    return Results.Text("AADSTS900144: The request body must contain client_id and redirect_uri.", "text/plain", null, 400);
                // The real service shows a sign-in page and rejects a client_id or redirect_uri
                // that is not registered, but here any values pass, and unless RefuseSignIn is set
                // the browser goes straight back to redirect_uri with a new code.
                lock (s.Lock)
                {
                    if (s.RefuseSignIn)
                        return Results.Redirect(WithQuery(redirect, new Dictionary<string, string>
                        {
                            ["error"] = "unauthorized_client", ["error_description"] = $"AADSTS700016: Application with identifier '{q["client_id"]}' was not found in the directory.", ["state"] = state
                        }));
                    var code = Random();
                    // A code stays valid here until it is redeemed, while the real service lets
                    // codes expire after about ten minutes.
                    s.AuthCodes[code] = new AuthCode { ClientId = q["client_id"], RedirectUri = redirect, Challenge = q["code_challenge"], Scope = q["scope"], Nonce = q["nonce"] };
                    return Results.Redirect(WithQuery(redirect, new Dictionary<string, string> { ["code"] = code, ["state"] = state }));
                }
            });
            app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest r) =>
            {
                var form = await ReadForm(r);
                string clientId = form.GetValueOrDefault("client_id"), scope = form.GetValueOrDefault("scope"), nonce = null;
                lock (s.Lock)
                {
                    // admin/fail?path=oauth2/v2.0/token makes the token endpoint fail too.
                    if (s.Faults.GetValueOrDefault("oauth2/v2.0/token") is > 0 and var fault)
                        return Error("temporarily_unavailable", "AADSTS50196: The server failed (" + fault + ").", fault);
                    switch (form.GetValueOrDefault("grant_type"))
                    {
                        case "authorization_code":
                            var code = form.GetValueOrDefault("code") ?? "";
                            if (!s.AuthCodes.Remove(code, out var ac))
                                return Error("invalid_grant", "AADSTS70000: The provided authorization code is invalid or has expired.");
                            var verifier = form.GetValueOrDefault("code_verifier");
                            // The real service rejects a redemption that carries no code_verifier
                            // after a code_challenge was sent, or whose redirect_uri differs from
                            // the authorize request; this stub checks neither.
                            if (!string.IsNullOrEmpty(ac.Challenge) && verifier != null && ac.Challenge != verifier
                                && ac.Challenge != B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))
                                return Error("invalid_grant", "AADSTS501481: The Code_Verifier does not match the code_challenge supplied in the authorization request.");
                            clientId ??= ac.ClientId;
                            scope ??= ac.Scope;
                            nonce = ac.Nonce;
                            break;
                        case "refresh_token":
                            if (!s.MsRefreshTokens.Contains(form.GetValueOrDefault("refresh_token") ?? ""))
                                return Error("invalid_grant", "AADSTS70008: The provided refresh token has expired or is invalid.");
                            break;
                        default:
                            return Error("unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
                    }
                    var u = s.User;
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var claims = new Dictionary<string, object>
                    {
                        ["aud"] = clientId, ["iss"] = $"{Host(r)}/{s.MsTenantId}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
                        ["name"] = u.Name ?? u.Smtp, ["oid"] = u.AzureId, ["preferred_username"] = u.Smtp, ["email"] = u.Smtp, ["upn"] = u.Smtp,
                        ["sub"] = B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(u.AzureId + clientId))), ["tid"] = s.MsTenantId, ["ver"] = "2.0",
                    };
                    if (nonce != null) claims["nonce"] = nonce;
                    var refresh = "RT." + Random();
                    s.MsRefreshTokens.Add(refresh);
                    var granted = string.Join(" ", (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(x => x is not ("openid" or "profile" or "offline_access")));
                    // The id_token is unsigned (alg none, empty signature part), although
                    // discovery lists RS256, the algorithm the real service signs with.
                    return Results.Json(new Dictionary<string, object>
                    {
                        ["token_type"] = "Bearer", ["scope"] = granted, ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
                        ["access_token"] = "AT." + Random(), ["refresh_token"] = refresh,
                        ["id_token"] = B64Url(new { typ = "JWT", alg = "none" }) + "." + B64Url(claims) + ".",
                        ["client_info"] = B64Url(new { uid = u.AzureId, utid = s.MsTenantId }),
                    });
                }
            });
        }

        /// <summary>Reads an url-encoded form whatever its Content-Type says (the app's browser flow sends none).</summary>
        static async Task<Dictionary<string, string>> ReadForm(HttpRequest r)
        {
            var text = await new StreamReader(r.Body).ReadToEndAsync();
            return Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(text).ToDictionary(p => p.Key, p => p.Value.ToString());
        }
    }
}
