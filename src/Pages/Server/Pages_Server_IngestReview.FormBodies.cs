using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages.Server;

#pragma warning disable CS1998

/// <summary>
/// Form bodies of the ingest review page's answer buttons and edit forms.
/// </summary>
internal sealed partial class Pages_Server_IngestReview : Page
{
    // ---------- attribute helpers ----------

    private void WriteValueAttribute(string name, object? value)
    {
        BeginWriteAttribute(name, $" {name}=\"", 0, "\"", 0, 1);
        WriteAttributeValue("", 0, value, 0, 0, false);
        EndWriteAttribute();
    }

    private void WritePrefixedAttribute(string name, string prefix, object? value)
    {
        BeginWriteAttribute(name, $" {name}=\"", 0, "\"", 0, 2);
        WriteAttributeValue("", 0, prefix, 0, prefix.Length, true);
        WriteAttributeValue("", 0, value, 0, 0, false);
        EndWriteAttribute();
    }

    private void WriteFolderFields(Func<object, object> filterFields, string mappingId, string topFolder)
    {
        WriteLiteral("\n");
        Write(filterFields(""));
        WriteLiteral("\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"FolderMappingId\"");
        WriteValueAttribute("value", mappingId);
        WriteLiteral(" />\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"FolderTopPath\"");
        WriteValueAttribute("value", topFolder);
        WriteLiteral(" />\n");
    }

    private void WriteLandsRange(Func<string, string?> landsRange, string name)
    {
        var range = landsRange(name);
        if (range != null)
        {
            WriteLiteral("<span b-xpdeq3wiy6 class=\"ing-mono ing-outcome-file\">");
            Write(range);
            WriteLiteral("</span>\n");
        }
    }

    // ---------- series skip ----------

    private async Task SkipSeriesAnswerBody(Func<object, object> filterFields, long repItemId, int ansIdx)
    {
        WriteLiteral("\n");
        Write(filterFields(""));
        WriteLiteral("\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"IngestItemId\"");
        WriteValueAttribute("value", repItemId);
        WriteLiteral(" />\n<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-answer-btn\" data-skip-button>\n"
            + "<span b-xpdeq3wiy6 class=\"ing-q-answer-keycap ing-mono\">");
        Write(ansIdx);
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-q-answer-name\">Skip everything like this</span>\n"
            + "<span b-xpdeq3wiy6 class=\"ing-q-answer-meta\">adds a series skip rule</span>\n</button>\n");
    }

    private async Task SkipSeriesLinkBody(Func<object, object> filterFields, long repItemId)
    {
        WriteLiteral("\n");
        Write(filterFields(""));
        WriteLiteral("\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"IngestItemId\"");
        WriteValueAttribute("value", repItemId);
        WriteLiteral(" />\n<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-skip\" data-skip-button>Skip &mdash; adds a series skip rule</button>\n");
    }

    // ---------- folder skip ----------

    private async Task SkipFolderAnswerBody(Func<object, object> filterFields, string mappingId, string topFolder, int ansIdx)
    {
        WriteFolderFields(filterFields, mappingId, topFolder);
        WriteLiteral("<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-answer-btn\">\n"
            + "<span b-xpdeq3wiy6 class=\"ing-q-answer-keycap ing-mono\">");
        Write(ansIdx);
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-q-answer-name\">Skip the whole folder</span>\n</button>\n");
    }

    private async Task SkipFolderLinkBody(Func<object, object> filterFields, string mappingId, string topFolder)
    {
        WriteFolderFields(filterFields, mappingId, topFolder);
        WriteLiteral("<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-skip\" data-skip-button>Skip folder</button>\n");
    }

    // ---------- parse correction ----------

    private async Task EditParseBody(Func<object, object> filterFields, LibraryIngestService.IngestBrowseItem item)
    {
        WriteLiteral("\n");
        Write(filterFields(""));
        WriteLiteral("\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"IngestItemId\"");
        WriteValueAttribute("value", item.ItemId);
        WriteLiteral(" />\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"ParsedTitleEdit\"");
        WriteValueAttribute("value", item.ParsedTitle ?? string.Empty);

        WriteLiteral(" />\n<label b-xpdeq3wiy6");
        WritePrefixedAttribute("for", "q-vol-", item.ItemId);
        WriteLiteral(">vol</label>\n<input b-xpdeq3wiy6");
        WritePrefixedAttribute("id", "q-vol-", item.ItemId);
        WriteLiteral(" name=\"ParsedVolumeEdit\" class=\"ing-q-editfield\"");
        WriteValueAttribute("value", item.ParsedVolume ?? string.Empty);
        WriteLiteral(" placeholder=\"&mdash;\" autocomplete=\"off\" />\n");

        WriteLiteral("<label b-xpdeq3wiy6");
        WritePrefixedAttribute("for", "q-ch-", item.ItemId);
        WriteLiteral(">ch</label>\n<input b-xpdeq3wiy6");
        WritePrefixedAttribute("id", "q-ch-", item.ItemId);
        WriteLiteral(" name=\"ParsedChapterEdit\" class=\"ing-q-editfield\"");
        WriteValueAttribute("value", item.ParsedChapter ?? string.Empty);
        WriteLiteral(" placeholder=\"&mdash;\" autocomplete=\"off\" />\n");

        WriteLiteral("<label b-xpdeq3wiy6");
        WritePrefixedAttribute("for", "q-os-", item.ItemId);
        WriteLiteral("><input b-xpdeq3wiy6");
        WritePrefixedAttribute("id", "q-os-", item.ItemId);
        WriteLiteral(" type=\"checkbox\" name=\"IsOneShotEdit\" value=\"true\" ");
        Write(item.IsOneShot ? "checked" : null);
        WriteLiteral(" /> one-shot</label>\n"
            + "<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-go ing-q-go--ghost\">Save parse</button>\n");
    }

    // ---------- series picks ----------

    private async Task ExistingSeriesPickBody(Func<object, object> filterFields, string mappingId, string topFolder,
        LibraryIngestService.IngestSeriesSuggestion pick, int ansIdx, Func<string, string?> landsRange)
    {
        WriteFolderFields(filterFields, mappingId, topFolder);
        WriteLiteral("<input b-xpdeq3wiy6 type=\"hidden\" name=\"FolderKavitaSeriesId\"");
        WriteValueAttribute("value", pick.KavitaSeriesId);
        WriteLiteral(" />\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"SaveFolderMap\" value=\"true\" />\n"
            + "<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-answer-btn\">\n"
            + "<span b-xpdeq3wiy6 class=\"ing-q-answer-keycap ing-mono\">");
        Write(ansIdx);
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-q-answer-name\">");
        Write(pick.Name);
        WriteLiteral(" <span b-xpdeq3wiy6 class=\"ing-tag ing-tag--ok\">in library</span></span>\n"
            + "<span b-xpdeq3wiy6 class=\"ing-q-answer-meta\">score ");
        Write(pick.Score.ToString("0.00"));
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-outcome ing-q-answer-lands\">\n"
            + "<span b-xpdeq3wiy6 class=\"ing-outcome-arr\">lands as &rarr;</span>\n"
            + "<span b-xpdeq3wiy6 class=\"ing-mono ing-outcome-dir\">");
        Write(pick.FolderName ?? pick.Name);
        WriteLiteral("/</span>\n");
        WriteLandsRange(landsRange, pick.Name);
        WriteLiteral("<span b-xpdeq3wiy6 class=\"ing-tag\">existing series</span>\n</span>\n</button>\n");
    }

    private async Task NewSeriesPickBody(Func<object, object> filterFields, string mappingId, string topFolder,
        LibraryIngestService.IngestSeriesSuggestion pick, int ansIdx, Func<string, string?> landsRange)
    {
        WriteFolderFields(filterFields, mappingId, topFolder);
        WriteLiteral("<input b-xpdeq3wiy6 type=\"hidden\" name=\"FolderSeriesNameInput\"");
        WriteValueAttribute("value", pick.Name);
        WriteLiteral(" />\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"SaveFolderMap\" value=\"true\" />\n"
            + "<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-answer-btn\">\n"
            + "<span b-xpdeq3wiy6 class=\"ing-q-answer-keycap ing-mono\">");
        Write(ansIdx);
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-q-answer-name\">");
        Write(pick.Name);
        WriteLiteral(" <span b-xpdeq3wiy6 class=\"ing-tag ing-tag--info\">MangaBaka</span></span>\n"
            + "<span b-xpdeq3wiy6 class=\"ing-q-answer-meta\">score ");
        Write(pick.Score.ToString("0.00"));
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-outcome ing-q-answer-lands\">\n"
            + "<span b-xpdeq3wiy6 class=\"ing-outcome-arr\">lands as &rarr;</span>\n"
            + "<span b-xpdeq3wiy6 class=\"ing-mono ing-outcome-dir\">");
        Write(pick.Name);
        WriteLiteral("/</span>\n");
        WriteLandsRange(landsRange, pick.Name);
        WriteLiteral("<span b-xpdeq3wiy6 class=\"ing-outcome-drop\">creates new series folder</span>\n</span>\n</button>\n");
    }
}
