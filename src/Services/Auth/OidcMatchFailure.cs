namespace KavitaDiscordWeb.Services.Auth;

/// <summary>Why an OIDC sign-in could not be matched to a Kavita account.</summary>
public enum OidcMatchFailure
{
    None,
    SchemaUnsupported,
    MissingSubject,
    NoLinkedAccount,
    EmailNotVerified,
    AmbiguousEmail
}
