using System;
using System.Threading.Tasks;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages.Server;

internal sealed partial class Pages_Server_IngestReview : Page
{
    /// <summary>
    /// One answer of a review question: a suggested series that is already in the library,
    /// posted as the manual pick for the item. It shows where the file would land under that series.
    /// </summary>
    private async Task RenderLibraryPickAnswerAsync(
        Func<string, IHtmlContent> filterFields,
        string repItemId,
        int ansIdx,
        Func<string, string?> landsRange,
        LibraryIngestService.IngestSeriesSuggestion pick)
    {
        // The caller's extra filter fields go first inside the form, so the current filter state
        // is posted along with this pick and survives the round trip.
        WriteLiteral("\n");
        Write(filterFields(""));
        WriteLiteral("\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"IngestItemId\"");
        WriteValueAttribute(repItemId);
        WriteLiteral(" />\n<input b-xpdeq3wiy6 type=\"hidden\" name=\"ManualKavitaSeriesId\"");
        WriteValueAttribute(pick.KavitaSeriesId);
        WriteLiteral(" />\n<button b-xpdeq3wiy6 type=\"submit\" class=\"ing-q-answer-btn\">\n<span b-xpdeq3wiy6 class=\"ing-q-answer-keycap ing-mono\">");
        // The key number shown on the answer button.
        Write(ansIdx);
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-q-answer-name\">");
        Write(pick.Name);
        WriteLiteral(" <span b-xpdeq3wiy6 class=\"ing-tag ing-tag--ok\">in library</span></span>\n<span b-xpdeq3wiy6 class=\"ing-q-answer-meta\">score ");
        // Fixed two decimals, e.g. a score of 0.8 shows as "0.80".
        Write(pick.Score.ToString("0.00"));
        WriteLiteral("</span>\n<span b-xpdeq3wiy6 class=\"ing-outcome ing-q-answer-lands\">\n<span b-xpdeq3wiy6 class=\"ing-outcome-arr\">lands as &rarr;</span>\n<span b-xpdeq3wiy6 class=\"ing-mono ing-outcome-dir\">");
        // Falls back to the series name when no folder name is known, so the folder segment is
        // never empty; the trailing slash marks it as a directory.
        Write(pick.FolderName ?? pick.Name);
        WriteLiteral("/</span>\n");

        // A null result means no file name could be worked out, and only the folder is shown.
        var landsFile = landsRange(pick.Name);
        if (landsFile != null)
        {
            WriteLiteral("<span b-xpdeq3wiy6 class=\"ing-mono ing-outcome-file\">");
            Write(landsFile);
            WriteLiteral("</span>\n");
        }

        WriteLiteral("</span>\n</button>\n");
    }

    // A null value leaves the attribute out, as a single-valued Razor attribute does.
    private void WriteValueAttribute(object? value)
    {
        if (value is null)
        {
            return;
        }

        WriteLiteral(" value=\"");
        Write(value);
        WriteLiteral("\"");
    }
}
