/*
 * Turns note Markdown into HTML in two stages, both built once in the constructor and reused for
 * every render. First, a Markdig pipeline escapes raw HTML and auto-links bare URLs. Then an
 * HtmlSanitizer keeps only a fixed tag list, the href attribute, and the http and https schemes.
 */
using AngleSharp;
using AngleSharp.Dom;
using Ganss.Xss;
using Markdig;

namespace KavitaDiscordWeb.Services;

public sealed class BookmarkNoteMarkdownService
{
    private readonly MarkdownPipeline _pipeline;
    private readonly HtmlSanitizer _sanitizer;

    public BookmarkNoteMarkdownService()
    {
        _pipeline = new MarkdownPipelineBuilder()
            // Bookmark notes are reader-authored annotations, not publishing surfaces. Keep raw embedded
            // HTML off entirely instead of relying on sanitizing arbitrary markup into something else.
            .DisableHtml()
            .UseAutoLinks()
            .Build();

        // KeepChildNodes keeps the text inside a disallowed tag instead of dropping it along with
        // the tag.
        _sanitizer = new HtmlSanitizer
        {
            KeepChildNodes = true
        };

        _sanitizer.AllowedTags.Clear();
        foreach (var tag in new[]
                 {
                    "p", "br", "strong", "em", "b", "i", "ul", "ol", "li", "blockquote", "code", "pre",
                    "a", "del", "h1", "h2", "h3", "h4", "h5", "h6", "hr"
                 })
        {
            _sanitizer.AllowedTags.Add(tag);
        }

        _sanitizer.AllowedAttributes.Clear();
        _sanitizer.AllowedAttributes.Add("href");

        _sanitizer.AllowedSchemes.Clear();
        _sanitizer.AllowedSchemes.Add("http");
        _sanitizer.AllowedSchemes.Add("https");

        // Every surviving link is forced to open in a new tab without passing the opener or the
        // referrer. These attributes are set here, after filtering, so the href-only allowlist
        // does not strip them.
        _sanitizer.PostProcessNode += (_, e) =>
        {
            if (e.Node is IElement element && element.TagName.Equals("A", StringComparison.OrdinalIgnoreCase))
            {
                element.SetAttribute("rel", "nofollow noopener noreferrer");
                element.SetAttribute("target", "_blank");
            }
        };
    }

    public string RenderSafeHtml(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        var rawHtml = Markdig.Markdown.ToHtml(markdown, _pipeline);
        return _sanitizer.Sanitize(rawHtml);
    }
}
