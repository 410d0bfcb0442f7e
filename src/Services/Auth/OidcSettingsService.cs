using System.Collections.Concurrent;
using System.Collections.Frozen;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace KavitaDiscordWeb.Services.Auth;

/// <summary>
/// Holds the OpenID Connect configuration and keeps it reloadable.
///
/// <b>Reload is atomic, and the previous settings survive a failed reload.</b> <see cref="ReloadAsync"/>
/// reads every <c>oidc_*</c> row, builds a complete new <see cref="OidcSettings"/>, and only then
/// publishes it. A database error leaves the previous complete settings — or, at startup, the inert
/// <see cref="OidcSettings.Disabled"/> baseline — in place.
///
/// <b>The client secret round-trips through Data Protection.</b> The admin enters a plaintext secret,
/// this service protects it before the row is written, and the reverse happens on load. Loading
/// "fails closed": if the data-protection keys are lost, the stored ciphertext no longer unprotects,
/// and SSO is left without a client secret until the admin re-enters it.
/// </summary>
public sealed class OidcSettingsService
{
    /// <summary>
    /// Versioned purpose string: changing it makes every previously stored secret unreadable, so it only
    /// changes deliberately, alongside a migration that re-protects the column.
    /// </summary>
    private const string SecretProtectorPurpose = "Marginalia.Oidc.ClientSecret.v1";

    /// <summary>The <c>ApplicationSettings</c> keys this feature owns.</summary>
    private static readonly HashSet<string> SettingKeys =
    [
        "oidc_enabled",
        "oidc_authority",
        "oidc_client_id",
        "oidc_client_secret",
        "oidc_provider_name",
        "oidc_additional_scopes",
        "oidc_allow_email_match",
        "oidc_require_verified_email",
    ];

    /// <summary>Identity scopes Marginalia always asks for.</summary>
    public static readonly string[] DefaultScopes = ["openid", "profile", "email"];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IDataProtector _secretProtector;
    private readonly ILogger<OidcSettingsService> _logger;

    /// <summary>
    /// Only Publish takes this lock. Readers go through Volatile.Read and never block.
    /// </summary>
    private readonly object _reloadLock = new();

    /// <summary>
    /// Starting from the inert baseline means Current is never null, even before the first reload
    /// or after a failed one.
    /// </summary>
    private OidcSettings _current = OidcSettings.Disabled;

    /// <summary>
    /// Replaced, and the old instance cancelled, on every successful reload. Swapped under
    /// <see cref="_reloadLock"/>; read with <see cref="Volatile.Read{T}(ref T)"/>.
    /// </summary>
    private CancellationTokenSource _changeTokenSource = new();

    public OidcSettingsService(
        IServiceScopeFactory scopeFactory,
        IDataProtectionProvider dataProtectionProvider,
        ILogger<OidcSettingsService> logger)
    {
        _scopeFactory = scopeFactory;
        _secretProtector = dataProtectionProvider.CreateProtector(SecretProtectorPurpose);
        _logger = logger;
    }

    /// <summary>The most recently loaded, complete settings. Read from OIDC event handlers, so never re-parse per call.</summary>
    public OidcSettings Current => Volatile.Read(ref _current);

    /// <summary>
    /// A change token that fires when <see cref="ReloadAsync"/> publishes new settings.
    /// </summary>
    public IChangeToken GetChangeToken() => new CancellationChangeToken(Volatile.Read(ref _changeTokenSource).Token);

    /// <summary>
    /// Re-reads the <c>oidc_*</c> rows and publishes the result only if every read succeeded; a failure
    /// leaves <see cref="Current"/> untouched. Handles its own scope, so it is safe to call from an
    /// Admin page handler or a timer.
    /// </summary>
    public async Task<OidcSettings> ReloadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The DbContext comes from this scope and is disposed when the reload finishes, so no
            // context outlives a single reload.
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Duplicate keys make ToDictionaryAsync throw. That lands in the catch below, so the
            // previous settings stay published.
            var values = await context.ApplicationSettings
                .AsNoTracking()
                .Where(setting => SettingKeys.Contains(setting.Key))
                .ToDictionaryAsync(setting => setting.Key, setting => setting.Value, cancellationToken);

            // An undecryptable secret does not throw here, because UnprotectClientSecret returns
            // null. The new settings are still published, with no client secret in place of the
            // old one.
            var settings = Build(values);
            Publish(settings);
            return settings;
        }
        catch (Exception exception)
        {
            // This also catches OperationCanceledException, so a cancelled reload returns the
            // current settings instead of throwing.
            _logger.LogError(exception, "Could not load OIDC settings; keeping the previous configuration.");
            return Current;
        }
    }

    /// <summary>
    /// Protects a plaintext client secret for storage. Exposed so the admin UI never writes plaintext to
    /// <c>ApplicationSettings</c>.
    /// </summary>
    public string ProtectClientSecret(string plaintextSecret) =>
        string.IsNullOrWhiteSpace(plaintextSecret) ? null! : _secretProtector.Protect(plaintextSecret);

    private OidcSettings Build(IReadOnlyDictionary<string, string> values)
    {
        // A flag that is missing, blank or unparsable falls back to its absentDefault. For
        // example, "yes" leaves Enabled false, and RequireVerifiedEmail stays true. bool.TryParse
        // accepts "True" or "false" in any case.
        return new OidcSettings
        {
            Enabled = ReadBool("oidc_enabled", absentDefault: false),
            Authority = ReadTrimmed("oidc_authority"),
            ClientId = ReadTrimmed("oidc_client_id"),
            ClientSecret = UnprotectClientSecret(ReadTrimmed("oidc_client_secret")),
            ProviderName = ReadTrimmed("oidc_provider_name") ?? "single sign-on",
            AdditionalScopes = ParseScopes(ReadTrimmed("oidc_additional_scopes")),
            AllowEmailMatch = ReadBool("oidc_allow_email_match", absentDefault: false),
            RequireVerifiedEmail = ReadBool("oidc_require_verified_email", absentDefault: true),
        };

        // A whitespace-only value counts as absent, so a blank provider name still falls back to
        // "single sign-on".
        string? ReadTrimmed(string key) =>
            values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

        bool ReadBool(string key, bool absentDefault) =>
            bool.TryParse(ReadTrimmed(key), out var parsed) ? parsed : absentDefault;
    }

    private string? UnprotectClientSecret(string? storedSecret)
    {
        if (string.IsNullOrWhiteSpace(storedSecret))
        {
            return null;
        }

        try
        {
            return _secretProtector.Unprotect(storedSecret);
        }
        catch (Exception exception)
        {
            // The data-protection keys changed (or were lost) since the secret was saved. Fail closed:
            // SSO has no client secret until the admin re-enters it, rather than either sending a
            // ciphertext blob to the provider as a client secret or throwing at login time.
            _logger.LogError(
                exception,
                "The stored OIDC client secret could not be decrypted — re-enter it on the Server → Authentication page.");
            return null;
        }
    }

    private static IReadOnlyList<string> ParseScopes(string? rawScopes)
    {
        if (string.IsNullOrWhiteSpace(rawScopes))
        {
            return [];
        }

        // Default scopes are dropped because they are always requested anyway. Duplicates are
        // compared without case, and the first spelling wins. For example, "openid groups, Groups
        // offline_access" gives ["groups", "offline_access"].
        return rawScopes
            .Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(scope => !DefaultScopes.Contains(scope, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private void Publish(OidcSettings settings)
    {
        CancellationTokenSource previous;
        lock (_reloadLock)
        {
            // Current is written before the change token is swapped and the old one cancelled, so
            // any callback fired by that cancellation already reads the new settings.
            Volatile.Write(ref _current, settings);
            // The old source is captured inside the lock, so each source is cancelled and disposed
            // by exactly one reload even when two reloads race.
            previous = _changeTokenSource;
            Volatile.Write(ref _changeTokenSource, new CancellationTokenSource());
        }

        // Outside the lock: cancellation runs observers' callbacks synchronously.
        previous.Cancel();
        previous.Dispose();
    }
}

/// <summary>
/// The identity facts a Kavita account needs from an upstream login.
/// </summary>
/// <param name="Subject">
/// The stable <c>sub</c> claim. This — never the email — is what identifies the upstream account,
/// because emails are reassignable and mutable.
/// </param>
/// <param name="Email">The <c>email</c> claim, or <c>null</c> when the provider did not send one.</param>
/// <param name="EmailVerified">
/// Whether the provider asserted that <paramref name="Email"/> is verified. An absent claim counts as
/// "not asserted", which is treated as unverified: a missing signal must never unlock the
/// account-takeover path.
/// </param>
/// <param name="PreferredUsername">The <c>preferred_username</c> claim.</param>
public sealed record OidcIdentity(string Subject, string? Email, bool EmailVerified, string? PreferredUsername);

/// <summary>The outcome of matching an OIDC identity to a Kavita account.</summary>
public sealed record OidcMatchResult(KavitaOidcCandidate? Account, OidcMatchFailure Failure, string? MatchedBy)
{
    /// <summary>
    /// Both conditions are needed, because a result only counts as a success when it has an account
    /// and also carries no failure.
    /// </summary>
    public bool Succeeded => Account is not null && Failure == OidcMatchFailure.None;

    public static OidcMatchResult Success(KavitaOidcCandidate account, string matchedBy) =>
        new(account, OidcMatchFailure.None, matchedBy);

    public static OidcMatchResult Failed(OidcMatchFailure failure) => new(null, failure, null);
}

/// <summary>
/// Matches an authenticated OIDC identity to a Kavita account, by stable id first and then — when the
/// admin has opted in — by email.
///
/// This is a genuine source of account takeover, and every guard below exists because of that:
/// <list type="bullet">
/// <item><description>Stable-id matching is the only default. It links an identity to an account that was
/// already linked, so compromising the provider buys nothing new.</description></item>
/// <item><description>Email matching, unless the admin turns it off, also requires <c>email_verified</c>, because
/// email is mutable and reusable and the provider's word on it is only as good as its own verification.</description></item>
/// <item><description>An ambiguous match — more than one candidate — is refused outright rather than guessed.</description></item>
/// </list>
/// </summary>
public sealed class OidcUserResolver
{
    private readonly IKavitaOidcUserLookup _lookup;
    private readonly ILogger<OidcUserResolver> _logger;

    public OidcUserResolver(IKavitaOidcUserLookup lookup, ILogger<OidcUserResolver> logger)
    {
        _lookup = lookup;
        _logger = logger;
    }

    /// <summary>
    /// Resolves <paramref name="identity"/> against <paramref name="settings"/>, or explains why it does
    /// not. A bad identity yields a failure result, so the caller turns it into a login error rather
    /// than a 500.
    /// </summary>
    public async Task<OidcMatchResult> ResolveAsync(
        OidcIdentity identity,
        OidcSettings settings,
        CancellationToken cancellationToken = default)
    {
        // The schema check comes before any identity check. An unsupported Kavita reports
        // SchemaUnsupported even when the identity is also bad.
        if (!await _lookup.SupportsOidcColumnsAsync(cancellationToken))
        {
            return OidcMatchResult.Failed(OidcMatchFailure.SchemaUnsupported);
        }

        if (string.IsNullOrWhiteSpace(identity.Subject))
        {
            _logger.LogWarning("An OIDC sign-in arrived without a subject claim; refusing it.");
            return OidcMatchResult.Failed(OidcMatchFailure.MissingSubject);
        }

        // 1. The stable identifier. `sub` is the provider's own promise of permanence, so it is the
        //    default key and — while allow_email_match is off — the only one.
        var byId = await _lookup.FindByOidcIdAsync(identity.Subject, cancellationToken);
        // A stable-id match wins even when email matching is on. It also ignores email_verified,
        // since the link already exists.
        if (byId is not null)
        {
            return OidcMatchResult.Success(byId, "oidc-id");
        }

        // 2. Email matching, which is an explicit opt-in because email is mutable and reusable.
        if (!settings.AllowEmailMatch || string.IsNullOrWhiteSpace(identity.Email))
        {
            return OidcMatchResult.Failed(OidcMatchFailure.NoLinkedAccount);
        }

        // With RequireVerifiedEmail off, an unverified address can still reach the email lookup.
        if (settings.RequireVerifiedEmail && !identity.EmailVerified)
        {
            // Logged, not just returned: this is the signal that a provider hands out addresses it has
            // not verified, which is worth an admin's attention.
            _logger.LogWarning(
                "Refused an OIDC email match because the provider did not assert email_verified for the address.");
            return OidcMatchResult.Failed(OidcMatchFailure.EmailNotVerified);
        }

        var byEmail = await _lookup.FindByEmailAsync(identity.Email, cancellationToken);
        // This gives the same failure as email matching being off, so the sign-in page shows the
        // same message in both cases.
        if (byEmail.Count == 0)
        {
            return OidcMatchResult.Failed(OidcMatchFailure.NoLinkedAccount);
        }

        // 3. More than one candidate is not "first match wins" — that would let whoever registered a
        //    Kavita account with that address first take it over.
        if (byEmail.Count > 1)
        {
            _logger.LogWarning("Refused an OIDC email match: {Count} Kavita accounts share the authenticated address.", byEmail.Count);
            return OidcMatchResult.Failed(OidcMatchFailure.AmbiguousEmail);
        }

        // Exactly one candidate is left at this point.
        return OidcMatchResult.Success(byEmail[0], "email");
    }

    /// <summary>
    /// Extracts the identity facts from a validated id_token principal. Claim absence is meaningful —
    /// <c>email_verified</c> missing is not the same as <c>false</c>, but it is treated the same way.
    /// </summary>
    public static OidcIdentity ReadIdentity(System.Security.Claims.ClaimsPrincipal principal)
    {
        // Claim types are tried in the order given, so the OIDC short name takes priority over the
        // long schema URI. Blank values are skipped, and the result is trimmed.
        static string? First(System.Security.Claims.ClaimsPrincipal p, params string[] claimTypes)
        {
            foreach (var claimType in claimTypes)
            {
                var value = p.FindFirst(claimType)?.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        // The claim arrives as a string. A JSON true in the token is read as "true", which parses;
        // an absent claim gives null, which fails to parse and so counts as false.
        var rawVerified = First(principal, "email_verified");

        return new OidcIdentity(
            Subject: First(principal, "sub", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"),
            Email: First(principal, "email", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"),
            // Only an explicit true is verification; 'email_verified': 'maybe' must not pass as one.
            EmailVerified: bool.TryParse(rawVerified, out var verified) && verified,
            PreferredUsername: First(principal, "preferred_username", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"));
    }

    /// <summary>Human-readable, sign-in-page-ready explanation of a match failure.</summary>
    public static string DescribeFailure(OidcMatchFailure failure, OidcSettings settings) => failure switch
    {
        OidcMatchFailure.SchemaUnsupported =>
            "This server's Kavita version doesn't support single sign-on. Ask your administrator to update Kavita.",
        OidcMatchFailure.MissingSubject =>
            $"{settings.ProviderName} didn't return an account identifier. Ask your administrator to check the client registration.",
        OidcMatchFailure.EmailNotVerified =>
            $"{settings.ProviderName} hasn't verified your email address, so it can't be matched to a Kavita account.",
        OidcMatchFailure.AmbiguousEmail =>
            "More than one Kavita account uses your email address, so we can't tell which one is yours. Ask your administrator to link your account.",
        _ =>
            "You signed in successfully, but no Kavita account is linked to that identity. Sign into Kavita itself once with the same provider, then try again.",
    };
}
