namespace KavitaDiscordWeb.Services.Updates;

/// <summary>Which new releases the admins are told about.</summary>
public enum UpdateNotifyMode
{
    All,
    SecurityOnly,
    Off
}
