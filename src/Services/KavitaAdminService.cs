using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Kavita stores user roles via Identity's <c>AspNetUserRoles</c> join table.
/// In Kavita's built-in roles, <c>RoleId = 1</c> is always "Admin". Exposing that
/// as a helper keeps the cache hygiene page from hard-coding Kavita's schema.
/// </summary>
public class KavitaAdminService(KavitaDbContext kavitaContext)
{
    /// <summary>
    /// Every check here rests on role id 1 being Kavita's admin role. The id is matched directly,
    /// not looked up by role name.
    /// </summary>
    private const int AdminRoleId = KavitaRoleIds.Admin;

    public Task<bool> IsAdminUserAsync(int userId, CancellationToken cancellationToken = default)
    {
        return kavitaContext.UserRoles
            .AsNoTracking()
            .AnyAsync(userRole => userRole.UserId == userId && userRole.RoleId == AdminRoleId, cancellationToken);
    }

    /// <summary>
    /// Distinct returns each user id once. AsNoTracking fits because these rows are only read.
    /// </summary>
    public Task<List<int>> GetAdminUserIdsAsync(CancellationToken cancellationToken = default)
    {
        return kavitaContext.UserRoles
            .AsNoTracking()
            .Where(userRole => userRole.RoleId == AdminRoleId)
            .Select(userRole => userRole.UserId)
            .Distinct()
            .ToListAsync(cancellationToken);
    }
}
