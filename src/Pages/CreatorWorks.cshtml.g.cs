#pragma warning disable 1591

namespace KavitaDiscordWeb.Pages
{
    #line default
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
    #line 1 "/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity;

    #line default
    #line hidden
#nullable disable
#nullable restore
#line 2 "/Pages/_ViewImports.cshtml"
using KavitaDiscordWeb;

    #line default
    #line hidden
#nullable disable
#nullable restore
#line 3 "/Pages/_ViewImports.cshtml"
using KavitaDiscordWeb.Auth;

    #line default
    #line hidden
#nullable disable
#nullable restore
#line 4 "/Pages/_ViewImports.cshtml"
using KavitaDiscordWeb.Data;

    #line default
    #line hidden
#nullable disable
#nullable restore
#line 5 "/Pages/_ViewImports.cshtml"
using KavitaDiscordWeb.Models;

    #line default
    #line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/CreatorWorks.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_CreatorWorks : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Library", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = string.IsNullOrWhiteSpace(Model.CreatorName) ? "Creator" : Model.CreatorName;
            WriteLiteral("\n<div b-i9tf27xpir class=\"creator-works-page\">\n    <div b-i9tf27xpir class=\"container-xxl cw-shell\">\n        <nav b-i9tf27xpir class=\"cw-breadcrumb\" aria-label=\"Breadcrumb\">\n            ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "99f5daea47826390c947af9c09cf7c8a0059c976ab2718d82b3ff180560f42ab4004", async() => {
                WriteLiteral("\n                <svg b-i9tf27xpir xmlns=\"http://www.w3.org/2000/svg\" width=\"15\" height=\"15\" fill=\"currentColor\" viewBox=\"0 0 16 16\" aria-hidden=\"true\">\n                    <path b-i9tf27xpir fill-rule=\"evenodd\" d=\"M11.354 1.646a.5.5 0 0 1 0 .708L5.707 8l5.647 5.646a.5.5 0 0 1-.708.708l-6-6a.5.5 0 0 1 0-.708l6-6a.5.5 0 0 1 .708 0\"/>\n                </svg>\n                Browse\n            ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n            <span b-i9tf27xpir aria-hidden=\"true\">/</span>\n            <span b-i9tf27xpir>Creator</span>\n        </nav>\n\n        <header b-i9tf27xpir class=\"cw-hero\">\n            <div b-i9tf27xpir>\n                <p b-i9tf27xpir class=\"cw-kicker\">Creator bibliography</p>\n                <h1 b-i9tf27xpir>");
#nullable restore
#line 26 "/Pages/Pages/CreatorWorks.cshtml"
               Write(Model.CreatorName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h1>\n");
#nullable restore
#line 27 "/Pages/Pages/CreatorWorks.cshtml"
                if (Model.CatalogAvailable && Model.CatalogReady)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <p b-i9tf27xpir class=\"cw-summary\">\n                        ");
#nullable restore
#line 29 "/Pages/Pages/CreatorWorks.cshtml"
                   Write(Model.Works.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 29 "/Pages/Pages/CreatorWorks.cshtml"
                             Write(Model.Works.Count == 1 ? "work" : "works");

#line default
#line hidden
#nullable disable
            WriteLiteral(" across the full MangaBaka catalog\n");
#nullable restore
#line 30 "/Pages/Pages/CreatorWorks.cshtml"
                        if (Model.AvailableInKavitaCount > 0)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <span b-i9tf27xpir class=\"cw-summary-separator\" aria-hidden=\"true\">·</span>\n                            <span b-i9tf27xpir>");
#nullable restore
#line 32 "/Pages/Pages/CreatorWorks.cshtml"
                             Write(Model.AvailableInKavitaCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(" in your Kavita libraries</span>\n");
#nullable restore
#line 33 "/Pages/Pages/CreatorWorks.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </p>\n");
#nullable restore
#line 35 "/Pages/Pages/CreatorWorks.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </div>\n");
#nullable restore
#line 37 "/Pages/Pages/CreatorWorks.cshtml"
             if (Model.CatalogAvailable && Model.CatalogReady && Model.Works.Count > 0)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div b-i9tf27xpir class=\"cw-stat\"");
            BeginWriteAttribute("aria-label", " aria-label=\"", 1700, "\"", 1790, 7);
#nullable restore
#line 38 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 1713, Model.AvailableInKavitaCount, 1713, 29, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 1742, "of", 1743, 3, true);
#nullable restore
#line 38 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue(" ", 1745, Model.Works.Count, 1746, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 1764, "works", 1765, 6, true);
            WriteAttributeValue(" ", 1770, "available", 1771, 10, true);
            WriteAttributeValue(" ", 1780, "in", 1781, 3, true);
            WriteAttributeValue(" ", 1783, "Kavita", 1784, 7, true);
            EndWriteAttribute();
            WriteLiteral(">\n                    <strong b-i9tf27xpir>");
#nullable restore
#line 39 "/Pages/Pages/CreatorWorks.cshtml"
                       Write(Model.AvailableInKavitaCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\n                    <span b-i9tf27xpir>ready to read</span>\n                </div>\n");
#nullable restore
#line 41 "/Pages/Pages/CreatorWorks.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </header>\n\n");
#nullable restore
#line 44 "/Pages/Pages/CreatorWorks.cshtml"
         if (!Model.CatalogAvailable)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <section b-i9tf27xpir class=\"cw-empty\">\n                <span b-i9tf27xpir class=\"cw-empty-icon\" aria-hidden=\"true\">i</span>\n                <div b-i9tf27xpir>\n                    <h2 b-i9tf27xpir>The creator catalog isn’t available</h2>\n                    <p b-i9tf27xpir>The MangaBaka database is not configured or could not be read right now.</p>\n                </div>\n            </section>\n");
#nullable restore
#line 52 "/Pages/Pages/CreatorWorks.cshtml"
        }
        else if (!Model.CatalogReady)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <section b-i9tf27xpir class=\"cw-empty cw-warming\" data-creator-catalog-warming>\n                <span b-i9tf27xpir class=\"cw-warming-spinner\" aria-hidden=\"true\"></span>\n                <div b-i9tf27xpir>\n                    <h2 b-i9tf27xpir>The creator catalog is warming up</h2>\n                    <p b-i9tf27xpir>Marginalia is indexing every MangaBaka author and artist in the background. This page will refresh automatically when it’s ready.</p>\n                </div>\n            </section>\n");
#nullable restore
#line 61 "/Pages/Pages/CreatorWorks.cshtml"
        }
        else if (Model.Works.Count == 0)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <section b-i9tf27xpir class=\"cw-empty\">\n                <span b-i9tf27xpir class=\"cw-empty-icon\" aria-hidden=\"true\">i</span>\n                <div b-i9tf27xpir>\n                    <h2 b-i9tf27xpir>No works found</h2>\n                    <p b-i9tf27xpir>MangaBaka does not currently list an active work credited to ");
#nullable restore
#line 68 "/Pages/Pages/CreatorWorks.cshtml"
                                                                                                  Write(Model.CreatorName);

#line default
#line hidden
#nullable disable
            WriteLiteral(".</p>\n                </div>\n            </section>\n");
#nullable restore
#line 71 "/Pages/Pages/CreatorWorks.cshtml"
        }
        else
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <section b-i9tf27xpir class=\"cw-catalog\" aria-labelledby=\"cw-catalog-title\">\n                <header b-i9tf27xpir class=\"cw-section-header\">\n                    <div b-i9tf27xpir>\n                        <p b-i9tf27xpir class=\"cw-kicker\">Complete catalog</p>\n                        <h2 b-i9tf27xpir id=\"cw-catalog-title\">All credited works</h2>\n                    </div>\n                    <p b-i9tf27xpir>Newest first. Availability reflects only the Kavita libraries you can access.</p>\n                </header>\n\n                <div b-i9tf27xpir class=\"cw-filter-row\">\n                    <div b-i9tf27xpir class=\"cw-filter-group\" role=\"group\" aria-label=\"Filter works by Kavita availability\">\n                        <button b-i9tf27xpir type=\"button\"\n                                class=\"cw-filter is-active\"\n                                data-cw-filter=\"all\"\n                                aria-pressed=\"true\"\n                                aria-controls=\"creatorWorksGrid\">\n                            All\n                            <span b-i9tf27xpir>");
#nullable restore
#line 92 "/Pages/Pages/CreatorWorks.cshtml"
                             Write(Model.Works.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                        </button>\n                        <button b-i9tf27xpir type=\"button\"\n                                class=\"cw-filter\"\n                                data-cw-filter=\"available\"\n                                aria-pressed=\"false\"\n                                aria-controls=\"creatorWorksGrid\">\n                            In Kavita\n                            <span b-i9tf27xpir>");
#nullable restore
#line 100 "/Pages/Pages/CreatorWorks.cshtml"
                             Write(Model.AvailableInKavitaCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                        </button>\n                        <button b-i9tf27xpir type=\"button\"\n                                class=\"cw-filter\"\n                                data-cw-filter=\"missing\"\n                                aria-pressed=\"false\"\n                                aria-controls=\"creatorWorksGrid\">\n                            Not in Kavita\n                            <span b-i9tf27xpir>");
#nullable restore
#line 108 "/Pages/Pages/CreatorWorks.cshtml"
                             Write(Model.Works.Count - Model.AvailableInKavitaCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                        </button>\n                    </div>\n                    <p b-i9tf27xpir class=\"cw-filter-status\" id=\"creatorWorksFilterStatus\" aria-live=\"polite\">\n                        Showing all ");
#nullable restore
#line 112 "/Pages/Pages/CreatorWorks.cshtml"
                              Write(Model.Works.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(" works\n                    </p>\n                </div>\n\n                <div b-i9tf27xpir class=\"cw-grid\" id=\"creatorWorksGrid\" role=\"list\">\n");
#nullable restore
#line 117 "/Pages/Pages/CreatorWorks.cshtml"
                     foreach (var work in Model.Works)
                    {
                        var metadata = work.Metadata;
                        var title = string.IsNullOrWhiteSpace(metadata.Title)
                            ? $"MangaBaka series {metadata.Id}"
                            : metadata.Title;
                        var fallback = title[0].ToString().ToUpperInvariant();
                        var type = SeriesDetailModel.Humanize(metadata.Type);
                        var status = SeriesDetailModel.Humanize(metadata.Status);
                        var targetUrl = work.IsInKavita
                            ? Url.Page("/SeriesDetail", new { id = work.KavitaSeriesId })
                            : $"https://mangabaka.org/{metadata.Id}?utm_source=marginalia";

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <article b-i9tf27xpir");
            BeginWriteAttribute("class", " class=\"", 6294, "\"", 6348, 2);
            WriteAttributeValue("", 6302, "cw-card", 6302, 7, true);
#nullable restore
#line 127 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue(" ", 6309, work.IsInKavita ? "is-owned" : null, 6310, 38, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\n                                 data-cw-availability=\"");
#nullable restore
#line 128 "/Pages/Pages/CreatorWorks.cshtml"
                                                 Write(work.IsInKavita ? "available" : "missing");

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                                 role=\"listitem\">\n                            <a b-i9tf27xpir class=\"cw-cover\"");
            BeginWriteAttribute("href", " href=\"", 6548, "\"", 6565, 1);
#nullable restore
#line 130 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 6555, targetUrl, 6555, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("target", "\n                               target=\"", 6566, "\"", 6642, 1);
#nullable restore
#line 131 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 6606, work.IsInKavita ? null : "_blank", 6606, 36, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("rel", "\n                               rel=\"", 6643, "\"", 6729, 1);
#nullable restore
#line 132 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 6680, work.IsInKavita ? null : "noreferrer noopener", 6680, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("aria-label", "\n                               aria-label=\"", 6730, "\"", 6780, 1);
#nullable restore
#line 133 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 6774, title, 6774, 6, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n");
#nullable restore
#line 134 "/Pages/Pages/CreatorWorks.cshtml"
                                if (!string.IsNullOrWhiteSpace(work.KavitaCoverImage))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <img b-i9tf27xpir");
            BeginWriteAttribute("src", " src=\"", 6945, "\"", 7032, 1);
#nullable restore
#line 135 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 6951, Url.Page("/ReadingHistory", "Cover", new { coverImage = work.KavitaCoverImage }), 6951, 81, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("alt", "\n                                         alt=\"", 7033, "\"", 7080, 0);
            EndWriteAttribute();
            WriteLiteral("\n                                         loading=\"lazy\"\n                                         decoding=\"async\"\n                                         onerror=\"this.closest(\'.cw-cover\')?.classList.add(\'cover-failed\'); this.remove();\" />\n");
#nullable restore
#line 139 "/Pages/Pages/CreatorWorks.cshtml"
                                }
                                else if (!string.IsNullOrWhiteSpace(metadata.CoverImageUrl))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <img b-i9tf27xpir");
            BeginWriteAttribute("src", " src=\"", 7524, "\"", 7591, 1);
#nullable restore
#line 141 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 7530, Url.Page("/CreatorWorks", "Cover", new { id = metadata.Id }), 7530, 61, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("alt", "\n                                         alt=\"", 7592, "\"", 7639, 0);
            EndWriteAttribute();
            WriteLiteral("\n                                         loading=\"lazy\"\n                                         decoding=\"async\"\n                                         onerror=\"this.closest(\'.cw-cover\')?.classList.add(\'cover-failed\'); this.remove();\" />\n");
#nullable restore
#line 145 "/Pages/Pages/CreatorWorks.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <span b-i9tf27xpir class=\"cw-cover-fallback\" aria-hidden=\"true\">");
#nullable restore
#line 146 "/Pages/Pages/CreatorWorks.cshtml"
                                                                Write(fallback);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 147 "/Pages/Pages/CreatorWorks.cshtml"
                                if (work.IsInKavita)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <span b-i9tf27xpir class=\"cw-owned-badge\">\n                                        <span b-i9tf27xpir aria-hidden=\"true\">✓</span>\n                                        In Kavita\n                                    </span>\n");
#nullable restore
#line 152 "/Pages/Pages/CreatorWorks.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </a>\n\n                            <div b-i9tf27xpir class=\"cw-card-body\">\n                                <div b-i9tf27xpir class=\"cw-card-flags\">\n");
#nullable restore
#line 156 "/Pages/Pages/CreatorWorks.cshtml"
                                     if (work.IsAuthor(Model.CreatorName))
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span b-i9tf27xpir>Story</span>\n");
#nullable restore
#line 158 "/Pages/Pages/CreatorWorks.cshtml"
                                    }
                                    if (work.IsArtist(Model.CreatorName))
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span b-i9tf27xpir>Art</span>\n");
#nullable restore
#line 160 "/Pages/Pages/CreatorWorks.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                </div>\n\n                                <h3 b-i9tf27xpir>\n                                    <a b-i9tf27xpir");
            BeginWriteAttribute("href", " href=\"", 9060, "\"", 9077, 1);
#nullable restore
#line 165 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 9067, targetUrl, 9067, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("target", "\n                                       target=\"", 9078, "\"", 9162, 1);
#nullable restore
#line 166 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 9126, work.IsInKavita ? null : "_blank", 9126, 36, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("rel", "\n                                       rel=\"", 9163, "\"", 9257, 1);
#nullable restore
#line 167 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 9208, work.IsInKavita ? null : "noreferrer noopener", 9208, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 167 "/Pages/Pages/CreatorWorks.cshtml"
                                                                                                                                         Write(title);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                                </h3>\n\n                                <p b-i9tf27xpir class=\"cw-meta\">\n");
#nullable restore
#line 170 "/Pages/Pages/CreatorWorks.cshtml"
                                     if (metadata.Year is int year)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span b-i9tf27xpir>");
#nullable restore
#line 172 "/Pages/Pages/CreatorWorks.cshtml"
                                         Write(year);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 173 "/Pages/Pages/CreatorWorks.cshtml"
                                    }
                                    if (!string.IsNullOrWhiteSpace(type))
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span b-i9tf27xpir>");
#nullable restore
#line 175 "/Pages/Pages/CreatorWorks.cshtml"
                                         Write(type);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 176 "/Pages/Pages/CreatorWorks.cshtml"
                                    }
                                    if (!string.IsNullOrWhiteSpace(status))
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span b-i9tf27xpir>");
#nullable restore
#line 178 "/Pages/Pages/CreatorWorks.cshtml"
                                         Write(status);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 179 "/Pages/Pages/CreatorWorks.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                </p>\n\n                                <div b-i9tf27xpir class=\"cw-card-footer\">\n");
#nullable restore
#line 183 "/Pages/Pages/CreatorWorks.cshtml"
                                     if (metadata.Rating is double rating)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span b-i9tf27xpir class=\"cw-rating\"");
            BeginWriteAttribute("aria-label", " aria-label=\"", 10264, "\"", 10367, 5);
            WriteAttributeValue("", 10277, "Rating", 10277, 6, true);
#nullable restore
#line 185 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue(" ", 10283, rating.ToString("0", CultureInfo.InvariantCulture), 10284, 72, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 10356, "out", 10357, 4, true);
            WriteAttributeValue(" ", 10360, "of", 10361, 3, true);
            WriteAttributeValue(" ", 10363, "100", 10364, 4, true);
            EndWriteAttribute();
            WriteLiteral(">\n                                            <span b-i9tf27xpir aria-hidden=\"true\">★</span>\n                                            ");
#nullable restore
#line 187 "/Pages/Pages/CreatorWorks.cshtml"
                                        Write(rating.ToString("0", CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                                        </span>\n");
#nullable restore
#line 189 "/Pages/Pages/CreatorWorks.cshtml"
                                    }
                                    else
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span b-i9tf27xpir></span>\n");
#nullable restore
#line 192 "/Pages/Pages/CreatorWorks.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
#nullable restore
#line 194 "/Pages/Pages/CreatorWorks.cshtml"
                                     if (work.IsInKavita && !string.IsNullOrWhiteSpace(work.KavitaUrl))
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <a b-i9tf27xpir class=\"cw-read-link\"");
            BeginWriteAttribute("href", " href=\"", 11028, "\"", 11050, 1);
#nullable restore
#line 195 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 11035, work.KavitaUrl, 11035, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" target=\"_blank\" rel=\"noreferrer noopener\">\n                                            Read now\n                                            <span b-i9tf27xpir aria-hidden=\"true\">↗</span>\n                                        </a>\n");
#nullable restore
#line 199 "/Pages/Pages/CreatorWorks.cshtml"
                                    }
                                    else
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <a b-i9tf27xpir class=\"cw-source-link\"");
            BeginWriteAttribute("href", "\n                                           href=\"", 11453, "\"", 11559, 3);
            WriteAttributeValue("", 11503, "https://mangabaka.org/", 11503, 22, true);
#nullable restore
#line 201 "/Pages/Pages/CreatorWorks.cshtml"
WriteAttributeValue("", 11525, metadata.Id, 11525, 12, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 11537, "?utm_source=marginalia", 11537, 22, true);
            EndWriteAttribute();
            WriteLiteral("\n                                           target=\"_blank\"\n                                           rel=\"noreferrer noopener\">\n                                            MangaBaka\n                                            <span b-i9tf27xpir aria-hidden=\"true\">↗</span>\n                                        </a>\n");
#nullable restore
#line 206 "/Pages/Pages/CreatorWorks.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                </div>\n\n");
#nullable restore
#line 209 "/Pages/Pages/CreatorWorks.cshtml"
                                 if (work.LocalEditionCount > 1)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <p b-i9tf27xpir class=\"cw-editions\">");
#nullable restore
#line 211 "/Pages/Pages/CreatorWorks.cshtml"
                                                      Write(work.LocalEditionCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(" local editions</p>\n");
#nullable restore
#line 212 "/Pages/Pages/CreatorWorks.cshtml"
                                }
                                else if (work.IsInKavita && !string.IsNullOrWhiteSpace(work.KavitaLibraryName))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <p b-i9tf27xpir class=\"cw-editions\">");
#nullable restore
#line 214 "/Pages/Pages/CreatorWorks.cshtml"
                                                      Write(work.KavitaLibraryName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n");
#nullable restore
#line 215 "/Pages/Pages/CreatorWorks.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </div>\n                        </article>\n");
#nullable restore
#line 218 "/Pages/Pages/CreatorWorks.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </div>\n\n                <div b-i9tf27xpir class=\"cw-filter-empty\" data-cw-filter-empty hidden>\n                    <p b-i9tf27xpir>No works match this availability filter.</p>\n                </div>\n            </section>\n");
#nullable restore
#line 224 "/Pages/Pages/CreatorWorks.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </div>\n</div>\n\n");
            DefineSection("Scripts", async() => {
                WriteLiteral("\n");
#nullable restore
#line 229 "/Pages/Pages/CreatorWorks.cshtml"
        if (Model.CatalogAvailable && !Model.CatalogReady)
        {

#line default
#line hidden
#nullable disable
                WriteLiteral(@"        <script>
            window.setTimeout(function () {
                window.location.reload();
            }, 5000);
        </script>
");
#nullable restore
#line 236 "/Pages/Pages/CreatorWorks.cshtml"
        }
        else if (Model.CatalogReady && Model.Works.Count > 0)
        {

#line default
#line hidden
#nullable disable
                WriteLiteral(@"        <script>
            document.addEventListener(""DOMContentLoaded"", function () {
                const buttons = Array.from(document.querySelectorAll(""[data-cw-filter]""));
                const cards = Array.from(document.querySelectorAll(""[data-cw-availability]""));
                const status = document.getElementById(""creatorWorksFilterStatus"");
                const empty = document.querySelector(""[data-cw-filter-empty]"");

                function applyFilter(filter) {
                    let visibleCount = 0;
                    for (const card of cards) {
                        const visible = filter === ""all"" || card.dataset.cwAvailability === filter;
                        card.hidden = !visible;
                        if (visible) {
                            visibleCount++;
                        }
                    }

                    for (const button of buttons) {
                        const active = button.dataset.cwFilter === filter;
                        button.classList");
                WriteLiteral(@".toggle(""is-active"", active);
                        button.setAttribute(""aria-pressed"", active ? ""true"" : ""false"");
                    }

                    const label = filter === ""available""
                        ? ""works in Kavita""
                        : filter === ""missing""
                            ? ""works not in Kavita""
                            : ""works"";
                    status.textContent = `Showing ${visibleCount} ${label}`;
                    empty.hidden = visibleCount !== 0;
                }

                for (const button of buttons) {
                    button.addEventListener(""click"", function () {
                        applyFilter(button.dataset.cwFilter);
                    });
                }
            });
        </script>
");
#nullable restore
#line 277 "/Pages/Pages/CreatorWorks.cshtml"
        }

#line default
#line hidden
#nullable disable
            }
            );
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<CreatorWorksModel> Html { get; private set; } = default!;
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<CreatorWorksModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<CreatorWorksModel>)PageContext?.ViewData;
        public CreatorWorksModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
