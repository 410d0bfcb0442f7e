namespace KavitaDiscordWeb.Pages.Server;

internal sealed partial class Pages_Server_IngestReview : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
{
}
