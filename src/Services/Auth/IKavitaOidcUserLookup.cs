using System.Data;
using System.Data.Common;
using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Auth;

/// <summary>
/// An account that might be the one being signed in, identified without loading the full entity.
/// </summary>
public sealed record KavitaOidcCandidate(
    int UserId,
    string UserName,
    string? Email,
    KavitaIdentityProvider IdentityProvider);

/// <summary>
/// Reads Kavita's user table for the OIDC sign-in flow.
/// </summary>
public interface IKavitaOidcUserLookup
{
    /// <summary>True when the Kavita database has the OIDC identity columns.</summary>
    Task<bool> SupportsOidcColumnsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The account provisioned for this provider subject, or null when none exists or the database
    /// cannot record one.
    /// </summary>
    Task<KavitaOidcCandidate?> FindByOidcIdAsync(string subject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Accounts whose normalised email matches. This is a candidate list, not a link.
    /// </summary>
    Task<IReadOnlyList<KavitaOidcCandidate>> FindByEmailAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>Reads the stored identity-provider flag for one account, or null if it cannot be read.</summary>
    Task<KavitaIdentityProvider?> GetIdentityProviderAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>How many accounts are managed by the identity provider rather than by Kavita.</summary>
    Task<int> CountOidcManagedUsersAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Raw-SQL implementation of <see cref="IKavitaOidcUserLookup"/>.
///
/// <para>This reads with the shared <see cref="KavitaDbContext"/> connection rather than opening a
/// second connection to the file. The connection is only opened for the duration of a query and closed
/// afterwards when this class opened it.</para>
///
/// <para>Raw SQL is used because the result set is shaped by the SELECT list rather than by the
/// model, and the OIDC columns are probed from SQLite's own catalogue before they are named, so their
/// absence is an answer rather than an error.</para>
/// </summary>
public sealed class KavitaOidcUserLookup : IKavitaOidcUserLookup
{
    // Three States: 0 is unprobed, and must survive as such: "has not answered yet" is not "no".
    private const int ProbeUnknown = 0;
    private const int ProbeSupported = 1;
    private const int ProbeUnsupported = 2;

    private readonly KavitaDbContext _kavitaContext;
    private readonly ILogger<KavitaOidcUserLookup> _logger;

    // Cached because the schema does not change at runtime.
    private static int _oidcColumnProbe;

    public KavitaOidcUserLookup(KavitaDbContext kavitaContext, ILogger<KavitaOidcUserLookup> logger)
    {
        _kavitaContext = kavitaContext;
        _logger = logger;
    }

    public async Task<bool> SupportsOidcColumnsAsync(CancellationToken cancellationToken = default)
    {
        // The probe result is static, so one answer serves every instance. Reads take no lock: two
        // first callers may both probe, which does no harm because they store the same answer for
        // an unchanged schema.
        var cached = Volatile.Read(ref _oidcColumnProbe);
        if (cached != ProbeUnknown)
        {
            return cached == ProbeSupported;
        }

        try
        {
            // Counts how many of the two named columns exist. Every public method calls this first
            // because naming a missing column in SQL would fail the query rather than return no
            // rows.
            var columnCount = await ExecuteAsync(
                "SELECT COUNT(*) FROM pragma_table_info('AspNetUsers') WHERE name IN ('OidcId', 'IdentityProvider');",
                command => { },
                async reader => await reader.ReadAsync(cancellationToken) ? reader.GetInt32(0) : 0,
                cancellationToken);

            // Both columns are required: a count of 1 (a partly upgraded table) is treated as
            // unsupported, exactly like 0.
            var supported = columnCount == 2;
            // Written only on a completed probe. The failure path below leaves the state at
            // unprobed so the next call probes again.
            Volatile.Write(ref _oidcColumnProbe, supported ? ProbeSupported : ProbeUnsupported);

            if (!supported)
            {
                _logger.LogWarning(
                    "This Kavita database has no OIDC identity columns, so single sign-on cannot be offered. " +
                    "Upgrade Kavita to a version with OpenID Connect support.");
            }

            return supported;
        }
        catch (Exception ex)
        {
            // Not cached on failure: a transient lock should not disable sign-in until restart.
            _logger.LogError(ex, "Could not determine whether the Kavita database supports OIDC columns.");
            // False here means "could not tell right now". For this call only, callers see it the
            // same as an unsupported schema.
            return false;
        }
    }

    public async Task<KavitaOidcCandidate?> FindByOidcIdAsync(string subject, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(subject) || !await SupportsOidcColumnsAsync(cancellationToken))
        {
            return null;
        }

        // LIMIT 2, not 1: one row is enough to link, and the second proves ambiguity without
        // scanning the table. Two matches must not be papered over.
        var matches = await QueryCandidatesAsync(
            "SELECT Id, UserName, Email, IdentityProvider FROM AspNetUsers WHERE OidcId = $subject LIMIT 2;",
            command => AddParameter(command, "$subject", subject),
            cancellationToken);

        // A duplicate subject returns null, the same as no match. Only the log tells the two
        // apart.
        if (matches.Count > 1)
        {
            _logger.LogError("More than one Kavita account carries the same OIDC subject; refusing to sign in.");
            return null;
        }

        // Zero rows gives null.
        return matches.FirstOrDefault();
    }

    public async Task<IReadOnlyList<KavitaOidcCandidate>> FindByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email) || !await SupportsOidcColumnsAsync(cancellationToken))
        {
            return [];
        }

        return await QueryCandidatesAsync(
            // Returns a candidate list, not a single row: "exactly one" is a decision for the caller,
            // not for this query.
            "SELECT Id, UserName, Email, IdentityProvider FROM AspNetUsers WHERE NormalizedEmail = $email LIMIT 5;",
            command => AddParameter(command, "$email", email.Trim().ToUpperInvariant()),
            cancellationToken);
    }

    public async Task<KavitaIdentityProvider?> GetIdentityProviderAsync(int userId, CancellationToken cancellationToken = default)
    {
        if (!await SupportsOidcColumnsAsync(cancellationToken))
        {
            return null;
        }

        try
        {
            // Null is returned for an unsupported schema, a missing row, a NULL column or a failed
            // read, and the caller cannot distinguish these.
            return await ExecuteAsync<KavitaIdentityProvider?>(
                "SELECT IdentityProvider FROM AspNetUsers WHERE Id = $id LIMIT 1;",
                command => AddParameter(command, "$id", userId),
                async reader => await reader.ReadAsync(cancellationToken) && !reader.IsDBNull(0)
                    ? (KavitaIdentityProvider)reader.GetInt32(0)
                    : null,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not read the identity provider for Kavita user {UserId}.", userId);
            return null;
        }
    }

    public async Task<int> CountOidcManagedUsersAsync(CancellationToken cancellationToken = default)
    {
        if (!await SupportsOidcColumnsAsync(cancellationToken))
        {
            return 0;
        }

        try
        {
            // Returns 0 on an unsupported schema or an error, so 0 does not prove there are no
            // such accounts.
            return await ExecuteAsync(
                "SELECT COUNT(*) FROM AspNetUsers WHERE IdentityProvider = 1;",
                command => { },
                async reader => await reader.ReadAsync(cancellationToken) ? reader.GetInt32(0) : 0,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not count OIDC-managed Kavita users.");
            return 0;
        }
    }

    private async Task<IReadOnlyList<KavitaOidcCandidate>> QueryCandidatesAsync(
        string sql,
        Action<DbCommand> configureCommand,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ExecuteAsync(
                sql,
                configureCommand,
                async reader =>
                {
                    var candidates = new List<KavitaOidcCandidate>();
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // A NULL user name becomes an empty string, and a NULL provider becomes
                        // the enum's default value rather than failing the row.
                        candidates.Add(new KavitaOidcCandidate(
                            reader.GetInt32(0),
                            reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            reader.IsDBNull(2) ? null : reader.GetString(2),
                            reader.IsDBNull(3) ? default : (KavitaIdentityProvider)reader.GetInt32(3)));
                    }

                    return candidates;
                },
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Returns an empty list rather than throwing.
            _logger.LogError(ex, "Could not query Kavita accounts while resolving an OIDC sign-in.");
            return [];
        }
    }

    /// <summary>
    /// Runs one query on the shared connection, opening it first and closing it afterwards when it
    /// was not already open.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(
        string sql,
        Action<DbCommand> configureCommand,
        Func<DbDataReader, Task<T>> readAsync,
        CancellationToken cancellationToken)
    {
        // This connection belongs to the context, so it is never disposed here. It is at most
        // closed.
        var connection = _kavitaContext.Database.GetDbConnection();
        // If the connection was already open, for example by the context, it is left open so its
        // owner's work is not cut off.
        var openedHere = connection.State != ConnectionState.Open;

        // Opened explicitly and closed after every read, so a pooled connection is not held for the
        // whole request.
        if (openedHere)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            configureCommand(command);

            // The command and reader are disposed at the end of the try block, before the finally
            // block closes the connection.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await readAsync(reader);
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Values are bound as parameters, never spliced into the SQL text. The name keeps the "$"
    /// prefix used in the query.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
