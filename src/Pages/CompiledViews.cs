using Microsoft.AspNetCore.Razor.Hosting;

// Views that exist only as Razor-generated C# (*.cshtml.g.cs) are registered here, one line each.
[assembly: RazorCompiledItem(typeof(KavitaDiscordWeb.Pages.Server.Pages_Server__ViewStart), "mvc.1.0.view", "/Pages/Server/_ViewStart.cshtml")]
[assembly: RazorCompiledItem(typeof(KavitaDiscordWeb.Pages.Server.Pages_Server__IngestTokenMap), "mvc.1.0.view", "/Pages/Server/_IngestTokenMap.cshtml")]
[assembly: RazorCompiledItem(typeof(KavitaDiscordWeb.Pages.Pages_CreatorWorks), "mvc.1.0.razor-page", "/Pages/CreatorWorks.cshtml")]
[assembly: RazorCompiledItem(typeof(KavitaDiscordWeb.Pages.Shared.Pages_Shared__AchievementBrowser), "mvc.1.0.view", "/Pages/Shared/_AchievementBrowser.cshtml")]
