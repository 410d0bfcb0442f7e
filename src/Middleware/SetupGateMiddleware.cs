using System.Security.Claims;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Middleware;

/// <summary>
/// Two-state setup gate.
///
/// - Non-admin pathway: any authenticated request while the application is
///   still pending setup is redirected to <see cref="PendingPath"/>.
///
/// - Admin pathway: authenticated users recognised as administrators
///   continue through the normal navigation surface, so they can drive
///   the first-run configuration.
///
/// Static-asset / health / login / logout / signin-oidc paths and all error
/// pages remain unconditionally accessible so the blocked screen, errors,
/// and sign-out flow all work for everyone.
/// </summary>
public sealed class SetupGateMiddleware
{
    public const string PendingPath = "/SetupPending";

    private readonly RequestDelegate _next;

    public SetupGateMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        KavitaAdminService adminService,
        SetupWizardService setupWizardService)
    {
        // Exempt paths and anonymous requests always pass, so login and the sign-in callbacks stay
        // reachable before a user has any identity.
        if (IsAlwaysAllowed(context.Request.Path) || context.User?.Identity?.IsAuthenticated != true)
        {
            await _next(context);
            return;
        }

        // Admin pathway: let administrators through so the setup is reachable.
        var nameIdRaw = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // The NameIdentifier claim must parse as an int before the admin lookup runs; a missing or
        // non-numeric claim counts as not admin.
        var isAdminUser = int.TryParse(nameIdRaw, out var nameIdNumber)
            && await adminService.IsAdminUserAsync(nameIdNumber, default);
        // Admins are let through before readiness is checked, so they can reach first-run
        // configuration while setup is still pending.
        if (isAdminUser)
        {
            await _next(context);
            return;
        }

        // Non-admin pathway: blocked until setup is complete.
        var isReady = await setupWizardService.IsAppReadyAsync(context.RequestAborted);
        if (isReady)
        {
            await _next(context);
            return;
        }

        // A non-admin request goes no further in the pipeline while the app is not ready.
        context.Response.Redirect(PendingPath);
    }

    private static bool IsAlwaysAllowed(PathString path)
    {
        // An empty path gets no exemption and goes through the admin and readiness checks.
        if (!path.HasValue)
        {
            return false;
        }

        var value = path.Value!;

        if (path.StartsWithSegments("/css", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/js", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/lib", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/images", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/health", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/Login", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/Logout", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/signin-oidc", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/signout-callback-oidc", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/Error", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/offline.html", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments(PendingPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any path ending in one of these extensions is allowed, whatever folder it sits in, so
        // assets outside the listed folders still load on the pending page.
        return value.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(".map", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase);
    }
}
