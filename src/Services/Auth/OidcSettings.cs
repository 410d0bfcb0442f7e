namespace KavitaDiscordWeb.Services.Auth;

/// <summary>
/// A snapshot of the administrator-editable OIDC configuration.
/// </summary>
public sealed record OidcSettings
{
    /// <summary>
    /// Enabled is false here, so IsUsable is false, and the configurator then falls back to the
    /// placeholder client id.
    /// </summary>
    public static readonly OidcSettings Disabled = new();

    /// <summary>
    /// Whether single sign-on is offered.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// The provider's issuer URL.
    /// </summary>
    public string? Authority { get; init; }

    public string? ClientId { get; init; }

    /// <summary>
    /// Not part of IsUsable, so settings without a secret still count as usable.
    /// </summary>
    public string? ClientSecret { get; init; }

    /// <summary>
    /// The login-page button label.
    /// </summary>
    public string ProviderName { get; init; } = "single sign-on";

    /// <summary>
    /// Scopes requested in addition to the default ones.
    /// </summary>
    public IReadOnlyList<string> AdditionalScopes { get; init; } = [];

    /// <summary>
    /// When on, an account may be linked by normalised email.
    /// </summary>
    public bool AllowEmailMatch { get; init; }

    /// <summary>
    /// When on, a matched email is ignored unless the provider asserts <c>email_verified</c>.
    /// Only meaningful while <see cref="AllowEmailMatch"/> is on.
    /// </summary>
    public bool RequireVerifiedEmail { get; init; } = true;

    /// <summary>True only when every field sign-in depends on is present.</summary>
    public bool IsUsable =>
        Enabled
        && !string.IsNullOrWhiteSpace(Authority)
        && !string.IsNullOrWhiteSpace(ClientId);
}
