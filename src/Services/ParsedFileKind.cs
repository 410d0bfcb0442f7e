namespace KavitaDiscordWeb.Services;

/// <summary>
/// What a parsed file name stands for. Chapter comes first: the tokenizer leaves the kind at its
/// default for a plain chapter.
/// </summary>
public enum ParsedFileKind
{
    Chapter,
    Volume,
    Oneshot,
    Cover,
    Unknown
}
