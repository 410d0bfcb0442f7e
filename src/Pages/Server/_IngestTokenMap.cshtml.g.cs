namespace KavitaDiscordWeb.Pages.Server
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Html;
    using global::Microsoft.AspNetCore.Mvc.RazorPages;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Razor.TagHelpers;
    using global::Microsoft.Extensions.Logging;
    using KavitaDiscordWeb.Pages.Server;
    using Markdig;
    using KavitaDiscordWeb.Data;
    using KavitaDiscordWeb.Services;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Server/_IngestTokenMap.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Server__IngestTokenMap : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<KavitaDiscordWeb.Services.LibraryIngestService.IngestBrowseItem>
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            var item = Model;
            WriteLiteral("<div class=\"ing-tokenmap\">\n");
            if (!string.IsNullOrWhiteSpace(item.ParsedGroup))
            {
                WriteLiteral("        <span class=\"ing-tk ing-tk--group\" title=\"group\">[");
                Write(item.ParsedGroup);
                WriteLiteral("]</span>");
                WriteLiteral(" ");
            }
            if (!string.IsNullOrWhiteSpace(item.ParsedTitle))
            {
                WriteLiteral("        <span class=\"ing-tk ing-tk--series\" title=\"series\">");
                Write(item.ParsedTitle);
                WriteLiteral("</span>\n");
            }
            if (!string.IsNullOrWhiteSpace(item.ParsedVolume))
            {
                WriteLiteral(" <span class=\"ing-tk ing-tk--vol\" title=\"volume\">");
                Write(item.ParsedVolume);
                WriteLiteral("</span>\n");
            }
            if (!string.IsNullOrWhiteSpace(item.ParsedChapter))
            {
                WriteLiteral(" <span class=\"ing-tk ing-tk--chap\" title=\"chapter\">");
                Write(FormatChapterLabel(item));
                WriteLiteral("</span>\n");
            }
            if (!string.IsNullOrWhiteSpace(item.ParsedChapterTitle))
            {
                WriteLiteral(" <span class=\"ing-tk ing-tk--flag\" title=\"chapter title (dropped unless Keep title)\">");
                Write(item.ParsedChapterTitle);
                WriteLiteral("</span>\n");
            }
            WriteLiteral("    <span class=\"ing-tk ing-tk--dim\" title=\"extension\">");
            Write(System.IO.Path.GetExtension(item.FileName));
            WriteLiteral("</span>\n</div>\n\n");
            if (!string.IsNullOrWhiteSpace(item.ProposedFileName) && !string.IsNullOrWhiteSpace(item.DestinationRelativePath))
            {
                WriteLiteral("    <div class=\"ing-outcome\">\n        <span class=\"ing-outcome-arr\">→</span>\n        <span class=\"ing-mono ing-outcome-dir\">");
                Write(item.DestinationRelativePath);
                WriteLiteral("/</span>\n        <span class=\"ing-mono ing-outcome-file\">");
                Write(item.ProposedFileName);
                WriteLiteral("</span>\n");
                if (!string.IsNullOrWhiteSpace(item.ParsedChapterTitle))
                {
                    WriteLiteral("            <span class=\"ing-outcome-drop\">drops “");
                    Write(item.ParsedChapterTitle);
                    WriteLiteral("”</span>\n");
                }
                WriteLiteral("    </div>\n");
            }
            else if (item.IsContainerArchive && !string.IsNullOrWhiteSpace(item.ContainerNamingPattern))
            {
                var innerTotal = item.EmbeddedFileCount ?? item.EmbeddedFiles.Count;
                // The archive's naming pattern and its inner files with what each
                // becomes: expanded when short, collapsed behind the count when many.
                if (item.EmbeddedFiles.Count > 0)
                {
                    var shownMore = innerTotal - item.EmbeddedFiles.Count;
                    WriteLiteral("        <details class=\"ing-inner\"");
                    Write(item.EmbeddedFiles.Count <= 12 ? " open" : null);
                    WriteLiteral(">\n            <summary class=\"ing-inner-summary\">\n                <span class=\"ing-outcome-arr\">→</span>\n");
                    if (!string.IsNullOrWhiteSpace(item.DestinationRelativePath))
                    {
                        WriteLiteral("                    <span class=\"ing-mono ing-outcome-dir\">");
                        Write(item.DestinationRelativePath);
                        WriteLiteral("/</span>\n");
                    }
                    WriteLiteral("                <span class=\"ing-mono\">");
                    Write(item.ContainerNamingPattern);
                    WriteLiteral("</span>\n                <span class=\"ing-tag\">");
                    Write(innerTotal);
                    WriteLiteral(" inner files</span>\n            </summary>\n            <ul class=\"ing-inner-list\">\n");
                    foreach (var inner in item.EmbeddedFiles)
                    {
                        WriteLiteral("                    <li");
                        BeginWriteAttribute("class", " class=\"", 4306, "\"", 4423, 3);
                        WriteAttributeValue("", 4314, "ing-inner-row", 4314, 13, true);
                        WriteAttributeValue("", 4327, inner.IsOverridden ? " is-edited" : null, 4327, 43, false);
                        WriteAttributeValue("", 4370, inner.CollidesWithSibling ? " is-collision" : null, 4370, 53, false);
                        EndWriteAttribute();
                        WriteLiteral(">\n                        <span class=\"ing-mono ing-inner-raw\">");
                        Write(inner.RawName);
                        WriteLiteral("</span>\n                        <span class=\"ing-outcome-arr\">→</span>\n                        <span class=\"ing-mono ing-inner-file\">");
                        Write(string.IsNullOrWhiteSpace(inner.ProposedName) ? "—" : inner.ProposedName);
                        WriteLiteral("</span>\n");
                        if (inner.IsOverridden)
                        {
                            WriteLiteral("                            <span class=\"ing-tag ing-inner-flag ing-inner-flag--edited\" title=\"You corrected this file\'s numbering\">edited</span>\n");
                        }
                        if (inner.CollidesWithSibling)
                        {
                            WriteLiteral("                            <span class=\"ing-tag ing-inner-flag ing-inner-flag--collision\" title=\"Another file in this archive lands on the same name; import will disambiguate rather than overwrite\">same name as another file</span>\n");
                        }
                        WriteLiteral("                        <details class=\"ing-inner-edit\">\n                            <summary class=\"ing-inner-edit-btn\" title=\"Correct this file\'s volume/chapter\">&#9998;</summary>\n                            ");
                        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "c092fe409e0d73412431572c7289cfdd8cad06c554772830d427ea08739e00b418509", async() => {
                            WriteLiteral("\n                                <input type=\"hidden\" name=\"IngestItemId\"");
                            BeginWriteAttribute("value", " value=\"", 5705, "\"", 5725, 1);
                            WriteAttributeValue("", 5713, item.ItemId, 5713, 12, false);
                            EndWriteAttribute();
                            WriteLiteral(" />\n                                <input type=\"hidden\" name=\"EmbeddedEntryName\"");
                            BeginWriteAttribute("value", " value=\"", 5807, "\"", 5829, 1);
                            WriteAttributeValue("", 5815, inner.RawName, 5815, 14, false);
                            EndWriteAttribute();
                            WriteLiteral(" />\n                                <label>vol <input name=\"EmbeddedVolumeEdit\" class=\"ing-inner-editfield\"");
                            BeginWriteAttribute("value", " value=\"", 5937, "\"", 5958, 1);
                            WriteAttributeValue("", 5945, inner.Volume, 5945, 13, false);
                            EndWriteAttribute();
                            WriteLiteral(" placeholder=\"none\" autocomplete=\"off\" /></label>\n                                <label>ch <input name=\"EmbeddedChapterEdit\" class=\"ing-inner-editfield\"");
                            BeginWriteAttribute("value", " value=\"", 6112, "\"", 6134, 1);
                            WriteAttributeValue("", 6120, inner.Chapter, 6120, 14, false);
                            EndWriteAttribute();
                            WriteLiteral(" placeholder=\"none\" autocomplete=\"off\" /></label>\n                                <button type=\"submit\" class=\"ing-q-go ing-q-go--ghost ing-inner-editgo\">Save</button>\n");
                            if (inner.IsOverridden)
                            {
                                WriteLiteral("                                    <button type=\"submit\" name=\"EmbeddedParseReset\" value=\"true\" class=\"ing-inner-editreset\">reset to detected</button>\n");
                            }
                            WriteLiteral("                                <span class=\"ing-inner-edithint\">leave a box empty for “no volume” / “no chapter”</span>\n                            ");
                        }
                        );
                        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
                        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
                        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
                        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_1.Value;
                        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                        __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
                        BeginWriteTagHelperAttribute();
                        Write(inner.RawName);
                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                        __tagHelperExecutionContext.AddHtmlAttribute("data-entry-name", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                        {
                            await __tagHelperExecutionContext.SetOutputContentAsync();
                        }
                        Write(__tagHelperExecutionContext.Output);
                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                        WriteLiteral("\n                        </details>\n                    </li>\n");
                    }
                    if (shownMore > 0)
                    {
                        WriteLiteral("                    <li class=\"ing-inner-more\">… and ");
                        Write(shownMore);
                        WriteLiteral(" more</li>\n");
                    }
                    WriteLiteral("            </ul>\n        </details>\n");
                }
                else
                {
                    WriteLiteral("        <div class=\"ing-outcome\">\n            <span class=\"ing-outcome-arr\">→</span>\n            <span class=\"ing-mono\">");
                    Write(item.ContainerNamingPattern);
                    WriteLiteral("</span>\n            <span class=\"ing-tag\">");
                    Write(innerTotal);
                    WriteLiteral(" inner files</span>\n        </div>\n");
                }
            }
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<KavitaDiscordWeb.Services.LibraryIngestService.IngestBrowseItem> Html { get; private set; } = default!;
        #nullable disable
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #nullable restore
        public Pages_Server__IngestTokenMap()
        {
        }
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "ApplyEmbeddedParse", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("ing-inner-editform"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);

        internal static string FormatChapterLabel(KavitaDiscordWeb.Services.LibraryIngestService.IngestBrowseItem item)
        {
            var label = item.ParsedChapter;
            if (string.IsNullOrWhiteSpace(label)) return "—";
            if (!string.IsNullOrWhiteSpace(item.ParsedChapterEnd)) label = label + "–" + item.ParsedChapterEnd;
            if (!string.IsNullOrWhiteSpace(item.ParsedDecimal)) label += item.ParsedDecimal;
            if (!string.IsNullOrWhiteSpace(item.ParsedPart)) label = label + "·part " + item.ParsedPart;
            if (!string.IsNullOrWhiteSpace(item.ParsedVersion)) label = label + "·v" + item.ParsedVersion;
            return label;
        }
    }
}
#pragma warning restore 1591
