// Stand-in for the OpenID Connect provider the program signs readers in through (authority
// http://HOST:PORT/oidc): discovery document, authorization endpoint, token endpoint (authorization code
// with PKCE), keys document and userinfo. The authorization endpoint signs in, without asking, the account
// given on the `serve` command line: --oidc-subject SUB [--oidc-email ADDRESS] [--oidc-email-verified false]
// [--oidc-username NAME] [--oidc-client-secret SECRET]. With no subject it answers access_denied.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace StandIns;

public static class OidcProvider
{
    public const string PathPrefix = "/oidc";

    private sealed record Grant(string ClientId, string RedirectUri, string? Nonce, string? CodeChallenge, string? ChallengeMethod, OidcAccount Account);

    private sealed record OidcAccount(string Subject, string? Email, bool EmailVerified, string? UserName);

    public static void Map(WebApplication app)
    {
        var configuration = app.Configuration;
        var subject = configuration["oidc-subject"];
        var account = string.IsNullOrWhiteSpace(subject)
            ? null
            : new OidcAccount(
                subject,
                configuration["oidc-email"],
                !string.Equals(configuration["oidc-email-verified"], "false", StringComparison.OrdinalIgnoreCase),
                configuration["oidc-username"]);
        var clientSecret = configuration["oidc-client-secret"];

        var rsa = RSA.Create(2048);
        var signingKey = new RsaSecurityKey(rsa) { KeyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
        var codes = new ConcurrentDictionary<string, Grant>();
        var accessTokens = new ConcurrentDictionary<string, OidcAccount>();

        static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}{PathPrefix}";

        app.MapGet(PathPrefix + "/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "/authorize",
                ["token_endpoint"] = issuer + "/token",
                ["userinfo_endpoint"] = issuer + "/userinfo",
                ["jwks_uri"] = issuer + "/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["response_modes_supported"] = new[] { "query" },
                ["grant_types_supported"] = new[] { "authorization_code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
                ["scopes_supported"] = new[] { "openid", "profile", "email" },
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "client_secret_basic", "none" },
                ["code_challenge_methods_supported"] = new[] { "S256", "plain" },
                ["claims_supported"] = new[] { "sub", "email", "email_verified", "preferred_username" },
            });
        });

        app.MapGet(PathPrefix + "/jwks", () =>
        {
            var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(signingKey);
            return Results.Json(new { keys = new[] { new { kty = jwk.Kty, use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = jwk.Kid, n = jwk.N, e = jwk.E } } });
        });

        app.MapGet(PathPrefix + "/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string? redirectUri = query["redirect_uri"];
            string? clientId = query["client_id"];
            // Any client_id and any absolute redirect_uri are taken here, with no registration; a
            // real provider accepts only a registered client and a redirect URI that matches one
            // registered for it.
            if (string.IsNullOrWhiteSpace(redirectUri) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _) || string.IsNullOrWhiteSpace(clientId))
            {
                return Results.BadRequest("redirect_uri and client_id are required.");
            }

            var parameters = new Dictionary<string, string?> { ["state"] = query["state"] };
            if (query["response_type"] != "code" || !query["scope"].ToString().Split(' ').Contains("openid"))
            {
                parameters["error"] = "unsupported_response_type";
            }
            else if (account is null)
            {
                parameters["error"] = "access_denied";
            }
            else
            {
                var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
                // Codes stay in the map until redeemed, with no time limit; a real provider lets
                // an unused authorization code lapse after a short time.
                codes[code] = new Grant(clientId, redirectUri, query["nonce"], query["code_challenge"], query["code_challenge_method"], account);
                parameters["code"] = code;
                Console.WriteLine($"oidc: signed in {account.Subject} for client {clientId}");
            }

            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, parameters));
        });

        app.MapPost(PathPrefix + "/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var (clientId, secret) = ReadClientCredentials(request, form);
            if (form["grant_type"] != "authorization_code")
            {
                return TokenError("unsupported_grant_type");
            }

            if (!codes.TryRemove(form["code"].ToString(), out var grant)
                || grant.ClientId != clientId
                || grant.RedirectUri != form["redirect_uri"])
            {
                return TokenError("invalid_grant");
            }

            if (!string.IsNullOrEmpty(clientSecret) && secret != clientSecret)
            {
                return TokenError("invalid_client", StatusCodes.Status401Unauthorized);
            }

            if (grant.CodeChallenge is not null && !VerifierMatches(form["code_verifier"], grant.CodeChallenge, grant.ChallengeMethod))
            {
                return TokenError("invalid_grant");
            }

            var now = DateTime.UtcNow;
            var claims = new Dictionary<string, object> { ["sub"] = grant.Account.Subject };
            if (grant.Account.Email is not null)
            {
                claims["email"] = grant.Account.Email;
                claims["email_verified"] = grant.Account.EmailVerified;
            }
            if (grant.Account.UserName is not null)
            {
                claims["preferred_username"] = grant.Account.UserName;
            }
            if (grant.Nonce is not null)
            {
                claims["nonce"] = grant.Nonce;
            }

            var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Issuer(request),
                Audience = clientId,
                Claims = claims,
                IssuedAt = now,
                NotBefore = now,
                Expires = now.AddMinutes(5),
                SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256),
            });
            var accessToken = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            // Access tokens stay valid for the life of the process, so userinfo keeps answering
            // after the 300 seconds the response advertises; a real provider refuses an expired
            // access token.
            accessTokens[accessToken] = grant.Account;

            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 300, id_token = idToken });
        });

        app.MapMethods(PathPrefix + "/userinfo", ["GET", "POST"], (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                || !accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var signedIn))
            {
                return Results.Unauthorized();
            }

            var claims = new Dictionary<string, object> { ["sub"] = signedIn.Subject };
            if (signedIn.Email is not null)
            {
                claims["email"] = signedIn.Email;
                claims["email_verified"] = signedIn.EmailVerified;
            }
            if (signedIn.UserName is not null)
            {
                claims["preferred_username"] = signedIn.UserName;
            }
            return Results.Json(claims);
        });
    }

    private static (string? ClientId, string? Secret) ReadClientCredentials(HttpRequest request, IFormCollection form)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..].Trim())).Split(':', 2);
            return (Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null);
        }

        return (form["client_id"], form["client_secret"]);
    }

    private static bool VerifierMatches(string? verifier, string challenge, string? method)
    {
        if (string.IsNullOrEmpty(verifier))
        {
            return false;
        }

        var expected = method == "S256"
            ? Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            : verifier;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(challenge));
    }

    private static IResult TokenError(string error, int status = StatusCodes.Status400BadRequest) =>
        Results.Json(new { error }, statusCode: status);
}
