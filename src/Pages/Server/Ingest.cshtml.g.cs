#pragma warning disable 1591

namespace KavitaDiscordWeb.Pages.Server
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    #nullable restore
    #line 1 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using System.Linq;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 2 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Helpers;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 3 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Services;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 4 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Models;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 5 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Services.Settings;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 6 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using Microsoft.AspNetCore.WebUtilities;

#line default
#line hidden
    #nullable disable
    #line hidden
    #nullable restore
    #line 7 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Controllers;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 8 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Pages.Server;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 10 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 11 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Authorization;

#line default
#line hidden
    #nullable disable
    #nullable restore
    #line 12 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    using KavitaDiscordWeb.Authorization.Permissions;

#line default
#line hidden
    #nullable disable
    #line hidden
    internal sealed partial class Pages_Server_Ingest : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Library Ingest";
            ViewData["SettingsSubtitle"] = "Scan raw download folders, review and correct how each file matched a series, and run the import — all in one place.";
            string activeTab = string.Equals(ViewContext.HttpContext.Request.Query["tab"], "runs", StringComparison.OrdinalIgnoreCase) ? "runs" : "review";
            Dictionary<string, string> filterValues = new Dictionary<string, string>
            {
                ["SearchTerm"] = Model.SearchTerm,
                ["LibraryId"] = Model.LibraryId.HasValue ? Model.LibraryId.GetValueOrDefault().ToString() : null,
                ["GroupBy"] = Model.GroupBy,
                ["QuickFilter"] = Model.QuickFilter,
                ["NamingPreview"] = Model.NamingPreview,
                ["IncludeMatched"] = Model.IncludeMatched.ToString(),
                ["IncludePending"] = Model.IncludePending.ToString(),
                ["IncludeBlocked"] = Model.IncludeBlocked.ToString(),
                ["IncludeFailed"] = Model.IncludeFailed.ToString(),
                ["IncludeImported"] = Model.IncludeImported.ToString(),
                ["PageNumber"] = Model.PageNumber.ToString()
            };
            string ingestFilterQs = QueryHelpers.AddQueryString(string.Empty, (IDictionary<string, string>)filterValues).TrimStart('?');
#nullable restore
#line (167,39)-(169,10) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"

                List<LibraryIngestService.IngestFolderSettingsItem> offlineMappings = Model.IngestFolderSettings.Where(m => m.IsEnabled && string.Equals(m.LastScanStatus, "volume-offline", StringComparison.Ordinal)).ToList();

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");

            WriteLiteral("<div class=\"settings-page-host ingest-worklist\">\n");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf16409", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n\n");

#nullable restore
#line (194,9)-(244,10) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
 if (!string.IsNullOrEmpty(Model.StatusMessage))
    {

#line default
#line hidden
#nullable disable

            WriteLiteral("        <div");

            BeginWriteAttribute("class", " class=\"", 1979, "\"", 2072, 5);
            WriteAttributeValue("", 1987, "alert", 1987, 5, true);
#nullable restore
#line (195,34)-(195,93) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue(" ", 1992, Model.IsError ? "alert-danger" : "alert-success", 1993, 51, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 2044, "alert-dismissible", 2045, 18, true);
            WriteAttributeValue(" ", 2062, "fade", 2063, 5, true);
            WriteAttributeValue(" ", 2067, "show", 2068, 5, true);
            EndWriteAttribute();
            WriteLiteral(" role=\"alert\">\n            ");

#nullable restore
#line (196,13)-(196,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
       Write(Model.StatusMessage);

#line default
#line hidden
#nullable disable

            WriteLiteral("\n            <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"alert\" aria-label=\"Close\"></button>\n        </div>\n");

#nullable restore
#line (199,9)-(199,16) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
    }

#line default
#line hidden
#nullable disable

            WriteLiteral(@"
    <section class=""card server-settings-section-card mb-3"">
        <div class=""card-body"">
            <div class=""d-flex justify-content-between align-items-start flex-wrap gap-3 mb-3"">
                <div>
                    <div class=""server-settings-section-kicker"">Pipeline</div>
                    <h2 class=""h4 mb-1"">Ingest Status</h2>
                    <div class=""text-muted small"">
");

#nullable restore
#line (211,25)-(220,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                            if (Model.WorklistPage.TotalFolderCount > 0)
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <span>");

#nullable restore
#line (213,35)-(213,75) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                             Write(Model.WorklistPage.TotalFolderCount);

#line default
#line hidden
#nullable disable

            WriteLiteral(" folder");

#nullable restore
#line (213,88)-(213,147) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                          Write(Model.WorklistPage.TotalFolderCount == 1 ? "" : "s");

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                            <span> · ");

#nullable restore
#line (214,38)-(214,105) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                               Write(Model.WorklistPage.TotalFileCount.ToString("N0"));

#line default
#line hidden
#nullable disable

            WriteLiteral(" file");

#nullable restore
#line (214,116)-(214,174) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                        Write(Model.WorklistPage.TotalFileCount == 1 ? "" : "s");

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                            <span> · </span>\n");

#nullable restore
#line (216,30)-(217,37) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                            }

#line default
#line hidden
#nullable disable

#nullable restore
#line (218,29)-(227,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                            if (Model.LatestScanRun != null)
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <span>last scan ");

#nullable restore
#line (220,42)-(220,121) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                       Write(Model.LatestScanRun.StartedAtUtc.ToLocalTime().ToString("MMM dd, HH:mm"));

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n");

#nullable restore
#line (221,33)-(222,40) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (!string.IsNullOrWhiteSpace(Model.LatestScanRun.Status))
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span> · ");

#nullable restore
#line (223,44)-(223,75) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                   Write(Model.LatestScanRun.Status);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n");

#nullable restore
#line (224,33)-(225,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

#nullable restore
#line (226,29)-(233,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                            }
                            else
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <span>No scans recorded yet</span>\n");

#nullable restore
#line (230,32)-(231,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    </div>\n                </div>\n                <div class=\"d-flex flex-wrap gap-2\">\n");

#nullable restore
#line (236,25)-(236,168) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        int pendingQuestionCount = Model.WorklistPage.Groups.Sum(g => g.NeedsYouCount);

#line default
#line hidden
#nullable disable

#nullable restore
#line (237,25)-(246,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        if (pendingQuestionCount > 0)
                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                        ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf23714", async() => {
                WriteLiteral("Resolve ");
#nullable restore
#line (239,52)-(239,80) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                 Write(pendingQuestionCount);

#line default
#line hidden
#nullable disable
                WriteLiteral(" Question");
#nullable restore
#line (239,97)-(239,131) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                          Write(pendingQuestionCount == 1 ? "" : "s");

#line default
#line hidden
#nullable disable
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");

#nullable restore
#line (240,25)-(240,31) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf25757", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_4.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_4);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf27560", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_5.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_5);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf31231", async() => {
                WriteLiteral("Scan Ingest Files");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_6.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_6);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_7);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                </div>\n            </div>\n\n");
            WriteLiteral("            <div id=\"ingest-op-status\" class=\"ingest-op-status\" data-endpoint=\"");
#nullable restore
#line (253,30)-(253,82) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
Write(Url.Page("Ingest", "OperationStatus"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\" hidden>\n                <div class=\"ingest-op-status__head\">\n                    <span class=\"ingest-op-status__kind\"></span>\n                    <span class=\"ingest-op-status__phase\"></span>\n                    <span class=\"ingest-op-status__elapsed\"></span>\n                </div>\n                <div class=\"ingest-op-track\" data-track=\"outer\" hidden>\n                    <span class=\"ingest-op-track__label\"></span>\n                    <span class=\"ingest-op-track__bar\"><i></i></span>\n                    <span class=\"ingest-op-track__pct\"></span>\n                    <span class=\"ingest-op-track__count\"></span>\n                </div>\n                <div class=\"ingest-op-track ingest-op-track--nested\" data-track=\"inner\" hidden>\n                    <span class=\"ingest-op-track__label\"></span>\n                    <span class=\"ingest-op-track__bar\"><i></i></span>\n                    <span class=\"ingest-op-track__pct\"></span>\n                    <span class=\"ingest-op-track__count\"></span>\n                </div>");

            WriteLiteral(@"
                <div class=""ingest-op-track ingest-op-track--nested"" data-track=""unit"" hidden>
                    <span class=""ingest-op-track__label""></span>
                    <span class=""ingest-op-track__bar""><i></i></span>
                    <span class=""ingest-op-track__pct""></span>
                    <span class=""ingest-op-track__count""></span>
                </div>
            </div>

");

#nullable restore
#line (267,29)-(267,186) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
            List<LibraryIngestService.IngestFolderSettingsItem> enabledMappings = Model.IngestFolderSettings.Where(m => m.IsEnabled).ToList();

#line default
#line hidden
#nullable disable

#nullable restore
#line (268,13)-(281,14) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
            if (enabledMappings.Count > 0)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <div class=\"server-settings-pipeline mb-3\">\n");

#nullable restore
#line (270,21)-(279,22) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                    for (int i = 0; i < enabledMappings.Count; i++)
                    {
                        LibraryIngestService.IngestFolderSettingsItem m = enabledMappings[i];
                        bool isOffline = string.Equals(m.LastScanStatus, "volume-offline", StringComparison.Ordinal);

#line default
#line hidden
#nullable disable

#nullable restore
#line (274,25)-(276,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        if (i > 0)
                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <span class=\"server-settings-pipeline-sep\">›</span>\n");

#nullable restore
#line (275,29)-(278,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        <span class=\"server-settings-pipeline-node\"");

            BeginWriteAttribute("title", " title=\"", 8096, "\"", 8126, 1);
#nullable restore
#line (277,70)-(277,92) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue("", 8104, m.EffectivePath, 8104, 22, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                            <span");

            BeginWriteAttribute("class", " class=\"", 8162, "\"", 8236, 2);
            WriteAttributeValue("", 8170, "server-settings-pipeline-dot", 8170, 28, true);
#nullable restore
#line (278,48)-(278,91) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue(" ", 8198, isOffline ? "is-offline" : "is-ok", 8199, 37, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></span>\n                            <span>");

#nullable restore
#line (279,36)-(279,57) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                           Write(m.LibraryName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                        </span>\n");

#nullable restore
#line (281,25)-(281,31) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("                </div>\n");

#nullable restore
#line (282,21)-(282,27) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");

#nullable restore
#line (284,13)-(295,14) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
            if (offlineMappings.Count > 0)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <div class=\"alert alert-warning d-flex flex-column gap-1 mb-3\" role=\"alert\">\n                    <div class=\"fw-semibold\">");

#nullable restore
#line (286,47)-(286,74) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                        Write(offlineMappings.Count);

#line default
#line hidden
#nullable disable

            WriteLiteral(" mapping(s) reported their volume offline on the last scan — no files were enumera" +
            "ted.</div>\n");

#nullable restore
#line (287,21)-(293,22) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                    foreach (var m in offlineMappings)
                    {

#line default
#line hidden
#nullable disable

            WriteLiteral("                        <div class=\"small\">\n                            <span class=\"fw-semibold\">");

#nullable restore
#line (289,56)-(289,77) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                Write(m.LibraryName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                            <span class=\"text-muted\">(");

#nullable restore
#line (290,57)-(290,79) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                 Write(m.EffectivePath);

#line default
#line hidden
#nullable disable

            WriteLiteral(")</span>\n");

#nullable restore
#line (291,29)-(292,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                            if (!string.IsNullOrWhiteSpace(m.LastScanMessage))
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span> — ");

#nullable restore
#line (291,91)-(291,111) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                           Write(m.LastScanMessage);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n");

#nullable restore
#line (292,29)-(293,30) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        </div>\n");

#nullable restore
#line (294,21)-(294,27) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <div class=\"small text-muted\">Confirm the mount is present (and the onl" +
            "ine marker file, if configured), then run another scan.</div>\n                </di" +
            "v>\n");

#nullable restore
#line (297,21)-(297,27) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("\n            <div class=\"ing-funnel\">\n                <div class=\"ing-funnel-seg\">\n                    <span class=\"ing-funnel-n\">");

#nullable restore
#line (301,48)-(301,89) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                        Write(Model.WorklistPage.PipelineFolderCount);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                    <span class=\"ing-funnel-l\">Folders</span>\n                </div>\n                <div class=\"ing-funnel-seg ing-funnel-seg--ready\">\n                    <span class=\"ing-funnel-n\">");

#nullable restore
#line (305,48)-(305,86) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                        Write(Model.WorklistPage.ReadyFolderCount);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                    <span class=\"ing-funnel-l\">Ready</span>\n                </div>\n                <div class=\"ing-funnel-seg ing-funnel-seg--pending\">\n                    <span class=\"ing-funnel-n\">");

#nullable restore
#line (309,48)-(309,89) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                        Write(Model.WorklistPage.NeedsYouFolderCount);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                    <span class=\"ing-funnel-l\">Need you</span>\n                </div>\n                <div class=\"ing-funnel-seg ing-funnel-seg--mixed\">\n                    <span class=\"ing-funnel-n\">");

#nullable restore
#line (313,48)-(313,85) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                        Write(Model.WorklistPage.MixedFolderCount);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                    <span class=\"ing-funnel-l\">Mixed</span>\n                </div>\n            </div>\n        </div>\n    </section>\n\n    <ul class=\"nav nav-tabs mb-3\" role=\"tablist\">\n        <li class=\"nav-item\" role=\"presentation\">\n            <button");

            BeginWriteAttribute("class", " class=\"", 10630, "\"", 10689, 2);
            WriteAttributeValue("", 10638, "nav-link", 10638, 8, true);
#nullable restore
#line (320,56)-(320,102) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue(" ", 10646, activeTab == "review" ? "active" : null, 10647, 42, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" id=\"review-tab\" data-bs-toggle=\"tab\" data-bs-target=\"#tab-review\" type=\"button\" ro" +
            "le=\"tab\">Review &amp; Match</button>\n        </li>\n        <li class=\"nav-item\" role" +
            "=\"presentation\">\n            <button");

            BeginWriteAttribute("class", " class=\"", 10893, "\"", 10950, 2);
            WriteAttributeValue("", 10901, "nav-link", 10901, 8, true);
#nullable restore
#line (324,51)-(324,96) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue(" ", 10909, activeTab == "runs" ? "active" : null, 10910, 40, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" id=\"runs-tab\" data-bs-toggle=\"tab\" data-bs-target=\"#tab-runs\" type=\"button\" rol" +
            "e=\"tab\">Import Runs (");

#nullable restore
#line (326,116)-(326,141) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                            Write(Model.Runs.Count);

#line default
#line hidden
#nullable disable

            WriteLiteral(")</button>\n        </li>\n    </ul>\n\n    <div class=\"tab-content\">\n    <div");

            BeginWriteAttribute("class", " class=\"", 11143, "\"", 11212, 3);
            WriteAttributeValue("", 11151, "tab-pane", 11151, 8, true);
            WriteAttributeValue(" ", 11159, "fade", 11160, 5, true);
#nullable restore
#line (330,51)-(330,98) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue(" ", 11164, activeTab == "review" ? "show active" : null, 11165, 47, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" id=\"tab-review\" role=\"tabpanel\" data-ingest-qs=\"");
#nullable restore
#line (330,136)-(330,149) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
Write(ingestFilterQs);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n\n        ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf45290", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_16.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_16);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_17);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n\n");

#nullable restore
#line (335,17)-(342,20) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
             if (Model.WorklistPage.Groups.Count == 0)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("            <div class=\"card server-settings-section-card\"><div class=\"card-body text-" +
            "muted\">No ingest folders matched the current filters. Run a scan, or relax the st" +
            "atus filters.</div></div>\n");

#nullable restore
#line (337,17)-(341,18) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
            }
            else
            {
                Func<LibraryIngestService.IngestFolderGroup, IHtmlContent> RenderApplyForm = (LibraryIngestService.IngestFolderGroup g) => RenderApplyFormTemplate(g);

#line default
#line hidden
#nullable disable

#nullable restore
#line (346,30)-(505,18) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                foreach (var folder in Model.WorklistPage.Groups)
                {
                    int total = Math.Max(1, folder.TotalCount);
                    double pM = folder.MatchedCount   * 100.0 / total;
                    double pI = folder.ImportedCount  * 100.0 / total;
                    double pP = folder.PendingCount   * 100.0 / total;
                    double pB = folder.BlockedCount   * 100.0 / total;
                    double pF = folder.FailedCount    * 100.0 / total;
                    bool canApply = (string.Equals(folder.GroupKind, "folder", StringComparison.Ordinal) ||
                                     string.Equals(folder.GroupKind, "loose",  StringComparison.Ordinal))
                                 && !string.IsNullOrEmpty(folder.TopFolder);

#line default
#line hidden
#nullable disable

            WriteLiteral("                <div class=\"card ing-group\" data-mapping-id=\"");
#nullable restore
#line (348,53)-(348,83) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
Write(folder.MappingId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-top-folder=\"");
#nullable restore
#line (348,88)-(348,109) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
Write(folder.TopFolder);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-can-load=\"");
#nullable restore
#line (348,137)-(348,182) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
Write(canApply ? "true" : "false");

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n                    <button type=\"button\" class=\"ing-grouphead\" aria-expanded=\"false\">\n   " +
            "                     <svg class=\"ing-caret\" width=\"14\" height=\"14\" viewBox=\"0 0 16 " +
            "16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" aria-hidden=\"true\"><path d=" +
            "\"M6 4l4 4-4 4\" /></svg>\n");

#nullable restore
#line (354,27)-(354,150) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        string ok = folder.IsReady ? "var(--ing-matched)" : folder.NeedsYouCount > 0 ? "var(--ing-pending)" : "var(--ing-blocked)";

#line default
#line hidden
#nullable disable

            WriteLiteral("                        <svg class=\"ing-foldericon\" width=\"18\" height=\"18\" viewBox=\"0 0 1" +
            "6 16\" fill=\"none\"");

            BeginWriteAttribute("style", "\n                             style=\"", 22692, "\"", 22753, 2);
            WriteAttributeValue("", 22729, "stroke:", 22729, 7, true);
#nullable restore
#line (356,44)-(356,58) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue(" ", 22736, ok, 22737, 16, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" stroke-width=\"1.6\" aria-hidden=\"true\">\n                            <path d=\"M1.5 4" +
            ".5h5l1.5 2h6.5v7h-13z\" />\n                        </svg>\n                        <" +
            "div class=\"ing-folder\">\n                            <div class=\"ing-folder-nm\">\n   " +
            "                             <span>");

#nullable restore
#line (360,61)-(360,90) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                             Write(folder.DisplayName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n");

#nullable restore
#line (361,37)-(363,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (folder.HasSavedFolderMap)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <span class=\"ing-tag\" title=\"Saved folder → se" +
            "ries override\">remembered</span>\n");

#nullable restore
#line (364,37)-(367,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

#nullable restore
#line (368,33)-(370,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (folder.IsMixed)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <span class=\"ing-tag ing-tag--warn\"");

            BeginWriteAttribute("title", " title=\"", 23468, "\"", 23546, 7);
#nullable restore
#line (370,88)-(370,124) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue("", 23476, folder.DistinctParsedTitleCount, 23476, 32, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 23508, "distinct", 23509, 9, true);
            WriteAttributeValue(" ", 23517, "parsed", 23518, 7, true);
            WriteAttributeValue(" ", 23524, "titles", 23525, 7, true);
            WriteAttributeValue(" ", 23531, "in", 23532, 3, true);
            WriteAttributeValue(" ", 23534, "this", 23535, 5, true);
            WriteAttributeValue(" ", 23539, "folder", 23540, 7, true);
            EndWriteAttribute();
            WriteLiteral(">mixed · ");

#nullable restore
#line (370,222)-(370,261) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                 Write(folder.DistinctParsedTitleCount);

#line default
#line hidden
#nullable disable

            WriteLiteral(" titles</span>\n");

#nullable restore
#line (371,33)-(373,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

#nullable restore
#line (374,33)-(376,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (string.Equals(folder.GroupKind, "loose", StringComparison.Ordinal))
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <span class=\"ing-tag\">loose files</span>\n");

#nullable restore
#line (377,33)-(379,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                            </div>\n                            <div class=\"ing-fo" +
            "lder-pa ing-mono\">");

#nullable restore
#line (380,80)-(380,104) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                            Write(folder.SourcePath);

#line default
#line hidden
#nullable disable

            WriteLiteral("</div>\n                        </div>\n                        <div class=\"ing-hea" +
            "lth\">\n                            <div class=\"ing-bar\">\n                             " +
            "   <i class=\"ing-bar-matched\"");

            BeginWriteAttribute("style", " style=\"", 24199, "\"", 24242, 3);
            WriteAttributeValue("", 24207, "width:", 24207, 6, true);
#nullable restore
#line (382,78)-(382,104) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue("", 24213, pM.ToString("0.##"), 24213, 28, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 24241, "%", 24241, 1, true);
            EndWriteAttribute();
            WriteLiteral("></i>\n                                <i class=\"ing-bar-imported\"");

            BeginWriteAttribute("style", " style=\"", 24308, "\"", 24352, 3);
            WriteAttributeValue("", 24316, "width:", 24316, 6, true);
#nullable restore
#line (383,80)-(383,106) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue("", 24322, pI.ToString("0.##"), 24322, 29, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 24351, "%", 24351, 1, true);
            EndWriteAttribute();
            WriteLiteral("></i>\n                                <i class=\"ing-bar-pending\"");

            BeginWriteAttribute("style", " style=\"", 24417, "\"", 24460, 3);
            WriteAttributeValue("", 24425, "width:", 24425, 6, true);
#nullable restore
#line (384,79)-(384,105) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue("", 24431, pP.ToString("0.##"), 24431, 28, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 24459, "%", 24459, 1, true);
            EndWriteAttribute();
            WriteLiteral("></i>\n                                <i class=\"ing-bar-blocked\"");

            BeginWriteAttribute("style", " style=\"", 24525, "\"", 24568, 3);
            WriteAttributeValue("", 24533, "width:", 24533, 6, true);
#nullable restore
#line (385,79)-(385,105) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue("", 24539, pB.ToString("0.##"), 24539, 28, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 24567, "%", 24567, 1, true);
            EndWriteAttribute();
            WriteLiteral("></i>\n                                <i class=\"ing-bar-failed\"");

            BeginWriteAttribute("style", " style=\"", 24632, "\"", 24674, 3);
            WriteAttributeValue("", 24640, "width:", 24640, 6, true);
#nullable restore
#line (386,75)-(386,101) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue("", 24646, pF.ToString("0.##"), 24646, 27, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 24673, "%", 24673, 1, true);
            EndWriteAttribute();
            WriteLiteral("></i>\n                            </div>\n                            <div clas" +
            "s=\"ing-counts\">\n                                <b>");

#nullable restore
#line (389,37)-(389,61) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                              Write(folder.TotalCount);

#line default
#line hidden
#nullable disable

            WriteLiteral("</b> file");

#nullable restore
#line (389,73)-(389,114) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                               Write(folder.TotalCount == 1 ? "" : "s");

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");

#nullable restore
#line (390,33)-(393,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (folder.NeedsYouCount > 0)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <span> · <b>");

#nullable restore
#line (392,48)-(392,77) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                          Write(folder.NeedsYouCount);

#line default
#line hidden
#nullable disable

            WriteLiteral("</b> need you</span>\n");

#nullable restore
#line (393,37)-(395,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }
                                else
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <span> · all ready ✓</span>\n");

#nullable restore
#line (396,37)-(397,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                            </div>\n                        </div>\n                " +
            "        <div class=\"ing-dest\">\n");

#nullable restore
#line (400,33)-(402,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (!string.IsNullOrWhiteSpace(folder.ResolvedSeriesName) && !folder.RequiresNewSeriesFolder)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span class=\"ing-dest-ok\">");

#nullable restore
#line (401,60)-(401,92) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                    Write(folder.ResolvedSeriesName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                                <div class=\"ing-dest-mt\">\n");

#nullable restore
#line (403,37)-(406,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                    if (folder.KavitaSeriesId.HasValue)
                                    {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                        <span>Kavita #");

#nullable restore
#line (404,54)-(404,88) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                  Write(folder.KavitaSeriesId);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                                        <span> · </span>\n");

#nullable restore
#line (406,37)-(407,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <span>");

#nullable restore
#line (408,44)-(408,116) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                     Write(folder.HasSavedFolderMap ? "folder map" : "routed");

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                                </div>\n");

#nullable restore
#line (410,33)-(411,33) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }
                                else if (folder.RequiresNewSeriesFolder && !string.IsNullOrWhiteSpace(folder.ResolvedSeriesName))
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span class=\"ing-dest-new\">");

#nullable restore
#line (412,61)-(412,93) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                     Write(folder.ResolvedSeriesName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                                <div class=\"ing-dest-mt\">new — create o" +
            "n import</div>\n");

#nullable restore
#line (414,33)-(416,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }
                                else
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span class=\"ing-dest-none\">Name this series</span>" +
            "\n                                <div class=\"ing-dest-mt\">no destination yet</div>\n");

#nullable restore
#line (418,33)-(419,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        </div>\n                    </button>\n\n                " +
            "    <div class=\"ing-groupbody\" hidden>\n");

#nullable restore
#line (423,33)-(481,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (canApply)
                                {

#line default
#line hidden
#nullable disable

#nullable restore
#line (425,37)-(438,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                    if (string.IsNullOrWhiteSpace(folder.ResolvedSeriesName))
                                    {

#line default
#line hidden
#nullable disable

#nullable restore
#line (428,45)-(428,80) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                        Write(RenderApplyForm(folder));

#line default
#line hidden
#nullable disable

#nullable restore
#line (429,43)-(437,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                    }
                                    else
                                    {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <div class=\"ing-applybar\">\n                      " +
            "              <span class=\"ing-applybar-lbl\">Routed to ");

#nullable restore
#line (431,99)-(431,131) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                       Write(folder.ResolvedSeriesName);

#line default
#line hidden
#nullable disable

            WriteLiteral(" · all ");

#nullable restore
#line (431,144)-(431,168) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                            Write(folder.TotalCount);

#line default
#line hidden
#nullable disable

            WriteLiteral(" file");

#nullable restore
#line (431,180)-(431,221) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                         Write(folder.TotalCount == 1 ? "" : "s");

#line default
#line hidden
#nullable disable

            WriteLiteral(":</span>\n                                    <details class=\"ing-rerout" +
            "e\">\n                                        <summary class=\"btn btn-sm btn" +
            "-outline-secondary\">Route to series…</summary>\n                           " +
            "             <div class=\"ing-reroute-body\">\n                                " +
            "            ");

#nullable restore
#line (434,48)-(434,80) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                Write(RenderApplyForm(folder));

#line default
#line hidden
#nullable disable

            WriteLiteral("\n                                        </div>\n                    " +
            "                </details>\n                                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf110972", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_20.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_20);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_21);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf116454", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_22.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_22);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_21);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_23);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");

#nullable restore
#line (437,45)-(442,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                            if (folder.HasSavedFolderMap)
                                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                        <span class=\"ing-applybar-hint\">Remembered" +
            " — future scans auto-route this folder to ");

#nullable restore
#line (441,169)-(441,222) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                    Write(folder.SavedFolderSeriesName ?? folder.ResolvedSeriesName);

#line default
#line hidden
#nullable disable

            WriteLiteral(".</span>\n");

#nullable restore
#line (442,45)-(444,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                                </div>\n");

#nullable restore
#line (446,33)-(449,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                    }
                                }

#line default
#line hidden
#nullable disable

#nullable restore
#line (450,33)-(453,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (canApply)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"ing-folder-items\" data-loaded=\"false\">\n       " +
            "                         <div class=\"ing-folder-loading text-muted small\">Loading" +
            " files…</div>\n                            </div>\n");

#nullable restore
#line (455,33)-(458,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }
                                else
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"ing-empty\">Switch <b>Group by</b> to <b>Fo" +
            "lder</b> to drill into these files and route a whole folder at once.</div>\n");

#nullable restore
#line (458,57)-(460,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    </div>\n                </div>\n");

#nullable restore
#line (462,17)-(462,21) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                }

#line default
#line hidden
#nullable disable

            WriteLiteral("            <div class=\"ing-pager\">\n                <div class=\"text-muted small\">" +
            "Page ");

#nullable restore
#line (464,66)-(464,105) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                       Write(Model.WorklistPage.PageNumber);

#line default
#line hidden
#nullable disable

            WriteLiteral(" of ");

#nullable restore
#line (464,112)-(464,154) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                     Write(Model.WorklistPage.TotalPages);

#line default
#line hidden
#nullable disable

            WriteLiteral(" · ");

#nullable restore
#line (464,159)-(464,200) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                         Write(Model.WorklistPage.TotalFolderCount);

#line default
#line hidden
#nullable disable

            WriteLiteral(" folder(s)</div>\n                <div class=\"d-flex gap-2\">\n                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf125589", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_24.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_24);
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-SearchTerm", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,94)-(466,112) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                             WriteLiteral(Model.SearchTerm);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["SearchTerm"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-SearchTerm", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["SearchTerm"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,138)-(466,157) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                             WriteLiteral(Model.LibraryId);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["LibraryId"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-LibraryId", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["LibraryId"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,178)-(466,192) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                       WriteLiteral(Model.GroupBy);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["GroupBy"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-GroupBy", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["GroupBy"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,214)-(466,231) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                          WriteLiteral(Model.QuickFilter);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["QuickFilter"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-QuickFilter", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["QuickFilter"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,258)-(466,276) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                             WriteLiteral(Model.NamingPreview);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["NamingPreview"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-NamingPreview", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["NamingPreview"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,302)-(466,323) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                     WriteLiteral(Model.IncludeMatched);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeMatched"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeMatched", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeMatched"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,350)-(466,372) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                      WriteLiteral(Model.IncludePending);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludePending"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludePending", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludePending"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,398)-(466,419) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                     WriteLiteral(Model.IncludeBlocked);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeBlocked"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeBlocked", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeBlocked"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,446)-(466,466) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                    WriteLiteral(Model.IncludeFailed);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeFailed"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeFailed", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeFailed"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,492)-(466,515) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                       WriteLiteral(Model.IncludeImported);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeImported"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeImported", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeImported"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (466,549)-(466,599) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                           WriteLiteral(Math.Max(1, Model.WorklistPage.PageNumber - 1));

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["PageNumber"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-PageNumber", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["PageNumber"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "class", 4, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 32412, "btn", 32412, 3, true);
            AddHtmlAttributeValue(" ", 32415, "btn-sm", 32416, 7, true);
            AddHtmlAttributeValue(" ", 32422, "btn-outline-secondary", 32423, 22, true);
#nullable restore
#line (467,125)-(467,173) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
AddHtmlAttributeValue(" ", 32444, Model.WorklistPage.PageNumber <= 1 ? "disabled" : null, 32445, 57, false);

#line default
#line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf135693", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_24.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_24);
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-SearchTerm", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,94)-(468,112) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                             WriteLiteral(Model.SearchTerm);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["SearchTerm"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-SearchTerm", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["SearchTerm"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,138)-(468,157) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                             WriteLiteral(Model.LibraryId);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["LibraryId"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-LibraryId", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["LibraryId"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,178)-(468,192) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                       WriteLiteral(Model.GroupBy);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["GroupBy"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-GroupBy", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["GroupBy"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,214)-(468,231) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                          WriteLiteral(Model.QuickFilter);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["QuickFilter"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-QuickFilter", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["QuickFilter"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,258)-(468,276) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                             WriteLiteral(Model.NamingPreview);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["NamingPreview"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-NamingPreview", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["NamingPreview"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,302)-(468,323) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                     WriteLiteral(Model.IncludeMatched);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeMatched"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeMatched", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeMatched"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,350)-(468,372) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                      WriteLiteral(Model.IncludePending);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludePending"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludePending", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludePending"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,398)-(468,419) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                     WriteLiteral(Model.IncludeBlocked);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeBlocked"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeBlocked", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeBlocked"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,446)-(468,466) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                    WriteLiteral(Model.IncludeFailed);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeFailed"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeFailed", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeFailed"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,492)-(468,515) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                       WriteLiteral(Model.IncludeImported);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeImported"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-IncludeImported", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["IncludeImported"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (468,549)-(468,628) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                           WriteLiteral(Math.Min(Model.WorklistPage.TotalPages, Model.WorklistPage.PageNumber + 1));

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["PageNumber"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-PageNumber", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["PageNumber"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "class", 4, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 33400, "btn", 33400, 3, true);
            AddHtmlAttributeValue(" ", 33403, "btn-sm", 33404, 7, true);
            AddHtmlAttributeValue(" ", 33410, "btn-outline-secondary", 33411, 22, true);
#nullable restore
#line (469,125)-(469,200) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
AddHtmlAttributeValue(" ", 33432, Model.WorklistPage.PageNumber >= Model.WorklistPage.TotalPages ? "disabled" : null, 33433, 85, false);

#line default
#line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                </div>\n            </div>\n");

#nullable restore
#line (473,13)-(506,14) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("    </div>\n\n    <div");

            BeginWriteAttribute("class", " class=\"", 33601, "\"", 33668, 3);
            WriteAttributeValue("", 33609, "tab-pane", 33609, 8, true);
            WriteAttributeValue(" ", 33617, "fade", 33618, 5, true);
#nullable restore
#line (508,51)-(508,94) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
WriteAttributeValue(" ", 33622, activeTab == "runs" ? "show active" : null, 33623, 45, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" id=\"tab-runs\" role=\"tabpanel\">\n        <div class=\"row g-3\">\n            <div class=" +
            "\"col-xl-5 col-lg-6\">\n                <section class=\"card server-settings-section-c" +
            "ard h-100\">\n                    <div class=\"card-body\">\n                        <div" +
            " class=\"server-settings-section-heading mb-3\">\n                            <div>\n   " +
            "                             <div class=\"server-settings-section-kicker\">History</div>\n" +
            "                                <h2 class=\"h4 mb-2\">Recent Runs</h2>\n                    " +
            "            <p class=\"text-muted mb-0\">Showing the latest ");

#nullable restore
#line (519,108)-(519,131) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                         Write(Model.Runs.Count);

#line default
#line hidden
#nullable disable

            WriteLiteral(" run(s).</p>\n                            </div>\n                        </d" +
            "iv>\n\n");

#nullable restore
#line (524,17)-(526,18) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        if (Model.Runs.Count == 0)
                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"text-muted\">No import runs recorded yet.<" +
            "/div>\n");

#nullable restore
#line (528,25)-(553,26) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        }
                        else
                        {
                            

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"d-flex flex-column gap-3\">\n");

#nullable restore
#line (532,37)-(552,38) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                foreach (var run in Model.Runs)
                                {
                                    bool isSelected = Model.SelectedRun != null && run.Id == Model.SelectedRun.Id;

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf148658", async() => {
#nullable restore
#line (535,58)-(535,100) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                 WriteLiteral("<div class=\"fw-semibold\">Run #");
                                                 Write(run.Id);
                                                 WriteLiteral("</div><div class=\"text-muted\">");
                                                 Write(run.RunIdentifier);
                                                 WriteLiteral(" · ");
                                                 Write(run.FilesProcessed);
                                                 WriteLiteral(" processed</div>");

#line default
#line hidden
#nullable disable
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_24.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_24);
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-RunId", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            BeginWriteTagHelperAttribute();
#nullable restore
#line (535,134)-(535,153) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                   WriteLiteral(run.Id);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["RunId"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-RunId", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["RunId"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-tab", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["tab"] = (string)__tagHelperAttribute_25.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_25);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "class", 5, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 35096, "server-settings-state-card", 35096, 26, true);
            AddHtmlAttributeValue(" ", 35122, "small", 35123, 6, true);
            AddHtmlAttributeValue(" ", 35128, "text-decoration-none", 35129, 21, true);
            AddHtmlAttributeValue(" ", 35149, "text-reset", 35150, 11, true);
#nullable restore
#line (535,368)-(535,430) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
AddHtmlAttributeValue(" ", 35160, isSelected ? "border border-primary" : null, 35161, 44, false);

#line default
#line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");

#nullable restore
#line (556,33)-(587,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                            </div>\n");

#nullable restore
#line (559,25)-(560,26) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    </div>\n                </section>\n            </div>\n\n   " +
            "         <div class=\"col-xl-7 col-lg-6\">\n                <section class=\"card server-" +
            "settings-section-card\">\n                    <div class=\"card-body\">\n");

#nullable restore
#line (566,25)-(567,26) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        if (Model.SelectedRun == null)
                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"text-muted\">Select a run to inspect details" +
            ".</div>\n");

#nullable restore
#line (568,25)-(573,26) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        }
                        else
                        {
                            

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"server-settings-section-heading mb-3\">\n                            " +
            "    <div>\n                                    <div class=\"server-settings-section-k" +
            "icker\">Selected Run</div>\n                                    <h2 class=\"h4 mb-2\">Run #" +
            "");

#nullable restore
#line (572,220)-(572,248) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                   Write(Model.SelectedRun.Id);

#line default
#line hidden
#nullable disable

            WriteLiteral("</h2>\n                                    <p class=\"text-muted mb-0\">Run ID: ");

#nullable restore
#line (573,73)-(573,113) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                   Write(Model.SelectedRun.RunIdentifier);

#line default
#line hidden
#nullable disable

            WriteLiteral(@"</p>
                                </div>
                                <div>
                                    ");

            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f61c3540980a91d12a046bbd5e799899047427f816f79ee6868e92b423806dbf158522", async() => {
                WriteLiteral("View Run Log");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_26.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_26);
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-RunId", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            BeginWriteTagHelperAttribute();
#nullable restore
#line (576,127)-(576,155) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                                                                  WriteLiteral(Model.SelectedRun.Id);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["RunId"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-RunId", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["RunId"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_27);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
                Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                                </div>\n                            </div>\n");

            WriteLiteral(@"                            <div class=""server-settings-stat-grid mb-3"">
                                <div class=""server-settings-stat-card"">
                                    <span class=""server-settings-stat-label"">Processed</span>
                                    <strong class=""server-settings-stat-value"">");

#nullable restore
#line 592 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                            Write(Model.SelectedRun.FilesProcessed);

#line default
#line hidden
#nullable disable

            WriteLiteral(@"</strong>
                                </div>
                                <div class=""server-settings-stat-card"">
                                    <span class=""server-settings-stat-label"">Skipped</span>
                                    <strong class=""server-settings-stat-value"">");

#nullable restore
#line 596 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                            Write(Model.SelectedRun.FilesSkipped);

#line default
#line hidden
#nullable disable

            WriteLiteral(@"</strong>
                                </div>
                                <div class=""server-settings-stat-card"">
                                    <span class=""server-settings-stat-label"">Conflicted</span>
                                    <strong class=""server-settings-stat-value"">");

#nullable restore
#line 600 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                            Write(Model.SelectedRun.FilesConflicted);

#line default
#line hidden
#nullable disable

            WriteLiteral(@"</strong>
                                </div>
                                <div class=""server-settings-stat-card"">
                                    <span class=""server-settings-stat-label"">Failed</span>
                                    <strong class=""server-settings-stat-value"">");

#nullable restore
#line 604 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                            Write(Model.SelectedRun.FilesFailed);

#line default
#line hidden
#nullable disable

            WriteLiteral("</strong>\n                                </div>\n                            </div" +
            ">\n");

            WriteLiteral("                            <div class=\"small mb-3\">\n                         " +
            "       <div class=\"text-muted\">Original bytes: ");

#nullable restore
#line 609 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                           Write(FormatBytes(Model.SelectedRun.TotalOriginalBytes));

#line default
#line hidden
#nullable disable

            WriteLiteral("</div>\n                                <div class=\"text-muted\">Final bytes: ");

#nullable restore
#line 610 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                         Write(FormatBytes(Model.SelectedRun.TotalFinalBytes));

#line default
#line hidden
#nullable disable

            WriteLiteral("</div>\n                                <div class=\"text-muted\">Space saved: ");

#nullable restore
#line 611 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                         Write(FormatBytes(Model.SelectedRun.SpaceSavedBytes));

#line default
#line hidden
#nullable disable

            WriteLiteral("</div>\n");

#nullable restore
#line (612,33)-(614,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (!string.IsNullOrWhiteSpace(Model.SelectedRun.ErrorMessage))
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <div class=\"text-danger mt-2\">");

#nullable restore
#line 613 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                             Write(Model.SelectedRun.ErrorMessage);

#line default
#line hidden
#nullable disable

            WriteLiteral("</div>\n");

#nullable restore
#line (614,33)-(615,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                            </div>\n");

            WriteLiteral("                            <h3 class=\"h6 mb-3\">Per-File Processing Records</h3>" +
            "\n");

#nullable restore
#line (617,33)-(619,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                if (Model.SelectedRunRecords.Count == 0)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <div class=\"text-muted small\">No processing recor" +
            "ds were written for this run.</div>\n");

#nullable restore
#line (620,33)-(663,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }
                                else
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral(@"                                <div class=""table-responsive"">
                                    <table class=""table table-sm align-middle"">
                                        <thead>
                                            <tr>
                                                <th>Processed</th>
                                                <th>Result</th>
                                                <th>Original</th>
                                                <th>Final</th>
                                                <th>Saved</th>
                                                <th>Source</th>
                                                <th>Destination</th>
                                            </tr>
                                        </thead>
                                        <tbody>
");

#nullable restore
#line (641,45)-(646,46) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                            foreach (var record in Model.SelectedRunRecords)
                                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                                <tr>\n                                 " +
            "                   <td>");

#nullable restore
#line 643 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                  Write(record.ProcessedAtUtc.ToLocalTime().ToString("MM-dd HH:mm"));

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                                    <td>");

#nullable restore
#line 644 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                   Write(record.ConversionResult);

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                                    <td>");

#nullable restore
#line 645 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                   Write(FormatBytes(record.OriginalSizeBytes));

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                                    <td>");

#nullable restore
#line 646 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                   Write(FormatBytes(record.FinalSizeBytes));

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                                    <td>");

#nullable restore
#line 647 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                   Write(FormatBytes(record.SpaceSavedBytes));

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                                    <td class=\"text-break sm" +
            "all\">");

#nullable restore
#line 648 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                     Write(record.SourcePath);

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                                    <td class=\"text-break sm" +
            "all\">");

#nullable restore
#line 649 "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                                                     Write(record.DestinationPath);

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                                </tr>\n");

#nullable restore
#line (651,45)-(652,46) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                            }

#line default
#line hidden
#nullable disable

            WriteLiteral(@"                                        </tbody>
                                    </table>
                                </div>
");

#nullable restore
#line (656,33)-(657,34) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                                }

#line default
#line hidden
#nullable disable

#nullable restore
#line (658,29)-(660,26) "/Users/melvania/Desktop/Kavita/CollectionAgent/Marginalia/Pages/Server/Ingest.cshtml"
                        }
                        

#line default
#line hidden
#nullable disable

            WriteLiteral("                    </div>\n                </section>\n            </div>\n    " +
            "    </div>\n    </div>\n    </div>\n</div>\n\n");

            DefineSection("Scripts", async() => {
                WriteLiteral("\n    <script>\n        document.addEventListener(\'click\', async (e) => {\n     " +
                "       const header = e.target.closest(\'.ing-grouphead\');\n            if (!head" +
                "er) return;\n            const group = header.closest(\'.ing-group\');\n            " +
                "const open = group.classList.toggle(\'open\');\n            header.setAttribute(\'aria" +
                "-expanded\', open ? \'true\' : \'false\');\n            const body = group.querySelect" +
                "or(\'.ing-groupbody\');\n            body.hidden = !open;\n            // lazy-load the" +
                " group\'s files the first time it opens (server paginates; we fetch them all)\n    " +
                "        const items = group.querySelector(\'.ing-folder-items\');\n            if (op" +
                "en && items && items.dataset.loaded === \'false\') { items.dataset.loaded = \'loading\'" +
                "; await loadFolder(group, 1); }\n        });\n        document.addEventListener(\'cha" +
                "nge\', function (e) {\n            const box = e.target;\n            if (!box.classLi" +
                "st || !box.classList.contains(\'ing-chk\')) return;\n            const f = box.closes" +
                "t(\'.ing-folder\');\n            // recompute enabled state of tick buttons for that fol" +
                "der\n            f.querySelectorAll(\'.ing-tickbtn\').forEach(function (b) { b.disabled =" +
                " !f.querySelector(\'.ing-chk:checked\'); });\n        });\n        async function loadFo" +
                "lder(group, page) {\n            const items = group.querySelector(\'.ing-folder-items\')" +
                ";\n            const base = group.dataset.ingestLoadUrl;\n            const url = base" +
                " + \'?page=\' + encodeURIComponent(page) + \'&pageSize=500&\' + (group.dataset.ingestQs || " +
                "\'\');\n            const resp = await fetch(url, {headers:{\'Accept\':\'application/json" +
                "\'}});\n            if (!resp.ok) { items.innerHTML = \'<div class=\"alert alert-warning m" +
                "0\">Could not load files.</div>\'; items.dataset.loaded = \'false\'; return; }\n         " +
                "   const folder = await resp.json();\n            let html = \'<label class=\"ing-selgrou" +
                "p\"><input type=\"checkbox\" class=\"form-check-input ing-sel-all\"> Select all in this group" +
                "</label>\';\n            for (const it of folder.items || []) html += (window.renderIngest" +
                "Item ? window.renderIngestItem(it, group.dataset) : \'\');\n            if ((folder.i" +
                "tems || []).length === 0) html = \'<div class=\"ing-folder-loading text-muted small\">No " +
                "files on this page.</div>\';\n            items.innerHTML = html;\n            items.data" +
                "set.loaded = \'true\';\n        }\n    </script>\n");
            }
            );
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
