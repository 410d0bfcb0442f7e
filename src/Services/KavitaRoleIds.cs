namespace KavitaDiscordWeb.Services;

/// <summary>
/// Kavita's role ids. Kavita's built-in "Admin" role is id 1; it has no separate owner role, so
/// the server's owner is an admin like any other.
/// </summary>
public static class KavitaRoleIds
{
    public const int Admin = 1;
    public const int Owner = Admin;
}
