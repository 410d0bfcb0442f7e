using System.Text.RegularExpressions;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Tokenizer → grammar → finisher pipeline for manga archive filenames.
/// Splits a file name (.cbz/.cbr/.zip/.rar/...) into a series title, a numeric
/// chapter, and optional volume / part / version / group metadata, honouring
/// the scanlator filenaming conventions.
/// Pure function: no I/O, no DB, no ILogger.
/// </summary>
public static class MangaFilenameTokenizer
{
    // ─── Regexes (compiled once, reused across all files) ─────────────────
    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// Only the last extension is removed, so "Title.cbz.zip" keeps ".cbz" in the core. Matching is
    /// case-insensitive through Opts.
    /// </summary>
    private static readonly Regex ExtRe    = new(@"\.(cbz|cbr|cb7|cbt|zip|rar|7z|tar|jpg|jpeg|png)$", Opts);
    /// <summary>
    /// Matches a four-digit year from 1900 to 2099 with no surrounding text, so "(2019)" becomes a
    /// year but "(2019-2020)" falls through to flag or group.
    /// </summary>
    private static readonly Regex YearRe   = new(@"^(19|20)\d{2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Default ignore list
    private static readonly HashSet<string> KnownFlags = new(StringComparer.OrdinalIgnoreCase)
    {
        "digital", "web", "f", "c2c", "pre"
    };

    // Merge/compilation signal words — treated as non-group tags
    private static readonly HashSet<string> MergeSignals = new(StringComparer.OrdinalIgnoreCase)
    {
        "mix", "multiple", "combined", "compilation"
    };

    // Number token: optional c/# prefix then a number (with optional v/x part, range, decimals)
    private static readonly Regex NumTokenRe =
        new(@"^([c#])?(\d+(?:[vx]\d+)?(?:-\d+(?:[vx]\d+)?)?(?:\.\d+)?)$", Opts);

    // Decompose a number string into its parts for v/x parsing
    private static readonly Regex NumPartsRe =
        new(@"^(\d+)(?:([vx])(\d+))?(?:-(\d+)(?:([vx])(\d+))?)?(?:\.(\d+))?$", Opts);

    // Version token inside brackets (v2, v2a)
    private static readonly Regex VerTokenRe = new(@"^v(\d+)$", Opts);

    // Volume keyword tokens (standalone "vol", "vol.", "volume" before a number)
    private static readonly Regex VolWordRe  = new(@"^(?:vol\.?|volume)$", Opts);

    // Chapter keyword tokens (standalone "ch", "ch.", "chapter", "ep", "episode")
    private static readonly Regex ChWordRe   = new(@"^(?:ch\.?|chapter|episode|ep\.?)$", Opts);

    // Glued keyword+number (ch12, vol16b) — whole-token match
    private static readonly Regex GluedMarkerRe =
        new(@"^(ch\.?|chapter|episode|ep\.?|vol\.?|volume)(\d.*)$", Opts);

    // One-shot marker: (oneshot), [one shot], {one-shot}, etc.
    private static readonly Regex OneShotRe  = new(@"\s*[(\[{]\s*one[\s_-]?shot\s*[)\]}]", Opts);

    // Trailing bracket group (any type: (), [], {})
    private static readonly Regex TrailingEncRe = new(@"\s*[(\[{]([^)\]}]*)[)\]}]\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // [Cover] suffix
    private static readonly Regex CoverRe    = new(@"\s*\[cover\].*$", Opts);

    // Dash delimiter split helper (" - ", captured)
    private static readonly Regex DelimSplitRe =
        new(@"(\s-\s)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Known-series hint: trailing parenthetical qualifier to strip (e.g. "(pixiv)")
    private static readonly Regex HintTrailingParenRe =
        new(@"\s*\([^)]*\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Collapses doubled spaces that appear once marker and delimiter tokens have been dropped from
    /// a title.
    /// </summary>
    private static readonly Regex WhitespaceRe = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Token kind
    private enum TokKind { Word, Num, Delim, VolWord, ChWord }

    private sealed class Tok
    {
        public TokKind Kind;
        public string Text = string.Empty;
        /// <summary>
        /// True when the number carried a glued c/# prefix. Used to override
        /// volume anchor guards on chapter selection.
        /// </summary>
        public bool CPrefixed;
        /// <summary>
        /// Filled only for Num tokens, from SplitNum. For "12-13x2", Num is "12", End is "13" and
        /// Part is "2".
        /// </summary>
        public string? Num, End, Dec, Part, Ver;
    }

    private sealed class Builder
    {
        public string? Chapter, ChapterEnd, Decimal, Part, Version, Volume;
        public string? ChapterTitle, VolumeTitle, Year, Group;
        public ParsedFileKind Kind;
        public string Series = string.Empty;
        public readonly List<string> Flags = new();
        public readonly List<string> Notes = new();

        public ParsedFilename ToParsed(string raw) => new()
        {
            Raw          = raw,
            Series       = Series,
            Chapter      = Chapter,
            ChapterEnd   = ChapterEnd,
            Decimal      = Decimal,
            Part         = Part,
            Version      = Version,
            Volume       = Volume,
            ChapterTitle = ChapterTitle,
            VolumeTitle  = VolumeTitle,
            Year         = Year,
            Flags        = Flags.ToArray(),
            Group        = Group,
            Kind         = Kind,
            Notes        = Notes.ToArray(),
        };
    }

    // ─── Public entry point ───────────────────────────────────────────────

    public static ParsedFilename Parse(string filename, string? seriesHint = null)
    {
        // Builder collects every field and is turned into a ParsedFilename exactly once, at each
        // return.
        var b = new Builder();
        // A null filename is treated as empty. An empty core gives no tokens, so the result is
        // Unknown with an empty series.
        var raw = filename ?? string.Empty;

        // ── extract(): strip extension ──
        var core = ExtRe.Replace(raw, string.Empty).Trim();

        // ── detectCover ──
        if (core.Contains("[cover]", StringComparison.OrdinalIgnoreCase))
        {
            // A cover has no chapter or volume. Everything from "[cover]" onward, including later
            // brackets, is dropped from the series.
            b.Kind   = ParsedFileKind.Cover;
            b.Series = CoverRe.Replace(core, string.Empty).Trim();
            return b.ToParsed(raw);
        }

        // ── detectOneshot ──
        if (OneShotRe.IsMatch(core))
        {
            b.Kind  = ParsedFileKind.Oneshot;
            // The marker becomes a space rather than being deleted, so words on either side stay
            // separate. Brackets left after it are stripped as metadata.
            core    = StripTrailingMetadata(OneShotRe.Replace(core, " ").Trim(), b);
            var oneshotToks = Tokenize(core);
            // Series title: everything before the (oneshot) marker — unless the
            // caller already knows the series, in which case the hint framing
            // wins ("SeriesName (oneshot)" → chapterTitle).
            if (seriesHint == null || !ApplyHint(b, core, seriesHint))
                b.Series = JoinTitle(oneshotToks, oneshotToks.Count);
            return b.ToParsed(raw);
        }

        // ── standard path ──
        core = StripTrailingMetadata(core, b);
        // StripTrailingMetadata may already have set Volume from a trailing "[v3]". The token scan
        // below can overwrite that with a vol word but not with a bare v-word.
        var toks = Tokenize(core);

        // Find volume markers: standalone "vol"/"volume" word followed by a
        // number, or a bare "v<num>" word.
        int? volNumIdx    = null;
        int? volAnchorIdx = null;
        // A later "vol N" overwrites an earlier one, so the last volume word wins. A bare "v3"
        // counts only while no volume is set yet.
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            if (t.Kind == TokKind.VolWord && i + 1 < toks.Count && toks[i + 1].Kind == TokKind.Num)
            {
                b.Volume       = toks[i + 1].Num!;
                volNumIdx      = i + 1;
                volAnchorIdx   = i;
            }
            else if (t.Kind == TokKind.Word && VerTokenRe.Match(t.Text) is { Success: true } verMh
                     && b.Volume == null)
            {
                b.Volume     = verMh.Groups[1].Value;
                volNumIdx    = i;
                volAnchorIdx = i;
            }
        }

        // volNumIdx is excluded, as in ParseWithKnownSeries, so the volume number is never the
        // chapter. volAnchorIdx also guards numbers before the volume word.
        var cidx = ChooseChapter(toks, volNumIdx, volAnchorIdx);

        if (cidx < 0)
        {
            // Volume-only file
            if (b.Volume != null)
            {
                b.Kind         = ParsedFileKind.Volume;
                // The series stops at the volume word. "Title v3" gives the series "Title".
                b.Series       = JoinTitle(toks, volAnchorIdx ?? toks.Count);
                if (string.IsNullOrEmpty(b.Series) && seriesHint != null)
                    ApplyHint(b, core, seriesHint);
                // When no volume number token exists (only a trailing "[v3]"), -1 makes the whole
                // token list the volume title.
                b.VolumeTitle  = JoinAfter(toks, volNumIdx ?? -1);
            }
            else
            {
                b.Kind = ParsedFileKind.Unknown;
                b.Notes.Add("no chapter or volume number found");
                // volNumIdx is null on this path because any volume would have taken the branch
                // above, so nothing is skipped.
                b.Series = JoinTitle(toks, toks.Count, volNumIdx);
            }
            return b.ToParsed(raw);
        }

        var cn      = toks[cidx];
        b.Chapter    = cn.Num;
        b.ChapterEnd = cn.End;
        b.Decimal    = cn.Dec;
        b.Part       = cn.Part;
        b.Version    = cn.Ver;
        // The series is every token before the chapter, minus the volume number and marker words.
        // "Title Vol 2 Ch 15" gives "Title".
        b.Series     = JoinTitle(toks, cidx, volNumIdx);
        // The hint is used only when nothing precedes the chapter, for example "Ch 5 - Title"
        // inside a series folder.
        if (string.IsNullOrEmpty(b.Series) && seriesHint != null)
            ApplyHint(b, core, seriesHint);
        b.ChapterTitle = JoinChapterTitle(toks, cidx, volAnchorIdx, volNumIdx);

        return b.ToParsed(raw);
    }

    /// <summary>
    /// The filename with extension, container noise and metadata blocks already
    /// stripped — just the series/chapter/volume part.
    /// </summary>
    public static string ExtractCore(string filename)
    {
        // This mirrors the first steps of Parse but discards the extracted metadata through a
        // throwaway Builder.
        var core = ExtRe.Replace(filename ?? string.Empty, string.Empty).Trim();
        return StripTrailingMetadata(core, new Builder());
    }

    /// <summary>
    /// Parses a filename for a file whose series is already known. The known
    /// title is consumed token-by-token from the front of the core (stopping at
    /// a chapter/volume marker or known flag), so a scanlator title shortened
    /// relative to MAL — dropped leading "The", trailing subtitle — still splits
    /// cleanly instead of swallowing the chapter number into the title. Cover
    /// and one-shot files are delegated unchanged.
    /// </summary>
    public static ParsedFilename ParseWithKnownSeries(string filename, string knownSeriesTitle)
    {
        var raw = filename ?? string.Empty;
        var b = new Builder();

        // Cover and one-shot files keep their own handling in Parse, with the known title passed
        // on as the hint.
        var coreWithoutExtension = ExtRe.Replace(raw, string.Empty).Trim();
        if (coreWithoutExtension.Contains("[cover]", StringComparison.OrdinalIgnoreCase)
            || OneShotRe.IsMatch(coreWithoutExtension))
            return Parse(raw, knownSeriesTitle);

        var core = StripTrailingMetadata(coreWithoutExtension, b);
        var toks = Tokenize(core);
        var consumed = ConsumeKnownSeriesTokens(toks, knownSeriesTitle);
        // When the known title does not lead the filename, the general parser runs with the title
        // as a hint.
        if (consumed <= 0)
            return Parse(raw, knownSeriesTitle);

        var rest = toks.Skip(consumed).ToList();
        // Leading " - " tokens are dropped so that a Num followed by end-of-list or a delimiter is
        // classified correctly in ChooseChapter.
        while (rest.Count > 0 && rest[0].Kind == TokKind.Delim)
            rest.RemoveAt(0);

        // No hint check is needed because the consumed tokens already matched the title.
        b.Series = knownSeriesTitle;   // canonical title wins over padded filename text

        int? volNumIdx    = null;
        int? volAnchorIdx = null;
        for (int i = 0; i < rest.Count; i++)
        {
            var t = rest[i];
            if (t.Kind == TokKind.VolWord && i + 1 < rest.Count && rest[i + 1].Kind == TokKind.Num)
            {
                b.Volume       = rest[i + 1].Num!;
                volNumIdx      = i + 1;
                volAnchorIdx   = i;
            }
            else if (t.Kind == TokKind.Word && VerTokenRe.Match(t.Text) is { Success: true } verMh
                     && b.Volume == null)
            {
                b.Volume     = verMh.Groups[1].Value;
                volNumIdx    = i;
                volAnchorIdx = i;
            }
        }

        // volNumIdx is passed as excludeIdx, so the volume number can never be chosen as the
        // chapter. No volAnchorIdx guard applies here.
        var cidx = ChooseChapter(rest, volNumIdx);
        if (cidx < 0)
        {
            if (b.Volume != null)
            {
                b.Kind        = ParsedFileKind.Volume;
                b.VolumeTitle = JoinAfter(rest, volNumIdx ?? -1);
            }
            else
            {
                b.Kind = ParsedFileKind.Unknown;
                b.Notes.Add("no chapter or volume number found");
            }
            return b.ToParsed(raw);
        }

        var cn = rest[cidx];
        b.Chapter      = cn.Num;
        b.ChapterEnd   = cn.End;
        b.Decimal      = cn.Dec;
        b.Part         = cn.Part;
        b.Version      = cn.Ver;
        b.ChapterTitle = JoinChapterTitle(rest, cidx, volAnchorIdx, volNumIdx);
        return b.ToParsed(raw);
    }

    /// <summary>Consumes leading tokens that spell <paramref name="knownSeriesTitle"/>; returns the count consumed (0 if the title doesn't match at the front). Delimiters between title words are transparent; any other mismatch aborts; a delimiter run after ≥1 consumed title word completes the match.</summary>
    private static int ConsumeKnownSeriesTokens(List<Tok> toks, string knownSeriesTitle)
    {
        int TryConsume(string[] titleTokens)
        {
            // ti indexes title words and consumed counts file tokens. One file token can cover
            // several title words after normalization.
            int ti = 0, consumed = 0;
            for (int i = 0; i < toks.Count && ti < titleTokens.Length; i++)
            {
                var tok = toks[i];
                // A delimiter is skipped but counted, so "Title - 12" consumes through the dash.
                if (tok.Kind == TokKind.Delim) { consumed = i + 1; continue; }   // trailing dash never enters the title
                var norm = TitleNormalization.Normalize(tok.Text);
                if (norm is null) { consumed = i + 1; continue; }                // punctuation-only word (":", "!") is transparent
                foreach (var word in norm.Split(' '))
                {
                    // Any word mismatch abandons this variant entirely, with no partial match.
                    if (ti >= titleTokens.Length || !string.Equals(word, titleTokens[ti], StringComparison.Ordinal)) return 0;
                    ti++;
                }
                consumed = i + 1;
            }
            // Returns the number of file tokens consumed only when every title word was matched.
            // For "The Hawk 12" against "the hawk", the result is 2.
            return ti == titleTokens.Length ? consumed : 0;
        }

        // A title that normalizes to null cannot be matched, so the caller falls back to Parse.
        var known = TitleNormalization.Normalize(knownSeriesTitle);
        if (known is null) return 0;
        // Both the article-stripping orientations: toks lead with the literal
        // file text (covers literal "The"), variants supply articleless
        // spellings ("The Crimson Hawk" file vs "Crimson Hawk, The" canonical
        // — Mangadex-style).
        foreach (var variant in TitleNormalization.LeadingArticleVariants(known))
        {
            // Variants are tried in the order given, and the first full match wins.
            var n = TryConsume(variant.Split(' '));
            if (n > 0) return n;
        }
        return 0;
    }

    // ─── Number decomposition ─────────────────────────────────────────────

    /// <summary>
    /// Returns (num, end, dec, part, ver) from a raw number string like "7",
    /// "7x2", "7v2", "7-8", "7-8x2", "913-23".
    /// </summary>
    private static (string Num, string? End, string? Dec, string? Part, string? Ver) SplitNum(string s)
    {
        // NumPartsRe accepts exactly what NumTokenRe captured after the prefix, so the fallback is
        // only a guard.
        var m = NumPartsRe.Match(s);
        if (!m.Success)
        {
            // Fallback: split the number string at '.' and '-'
            var (num, end, dec) = SplitChapterNumber(s);
            return (num, end, dec, null, null);
        }

        var nv = m.Groups[1].Value;
        var nr = m.Groups[4].Success ? m.Groups[4].Value : null;
        var dr = m.Groups[7].Success ? m.Groups[7].Value : null;
        // The decimal keeps its leading dot, so "7.5" gives Dec ".5", matching SplitChapterNumber.
        var de = dr != null ? "." + dr : null;

        string? p = null, v = null;
        var pairs = new[]
        {
            (g: m.Groups[2].Success ? m.Groups[2].Value : null,
             d: m.Groups[3].Success ? m.Groups[3].Value : null),
            (g: m.Groups[5].Success ? m.Groups[5].Value : null,
             d: m.Groups[6].Success ? m.Groups[6].Value : null),
        };
        // The x or v may sit on the start or the end of a range. If both carry the same letter,
        // the end value wins. "7x1-8x2" gives Part "2".
        foreach (var (g, d) in pairs)
        {
            if (g == null) continue;
            if (string.Equals(g, "x", StringComparison.OrdinalIgnoreCase)) p = d;
            else                                                            v = d;  // "v" or "V"
        }

        return (nv, nr, de, p, v);
    }

    // ─── Decimal chapters ─────────────────────────────────────────────

    /// <summary>
    /// Splits a chapter number into (num, end, dec): everything after the first
    /// "." becomes the decimal (with its leading dot), then the integer part is
    /// split at "-" into a range start and end.
    /// </summary>
    private static (string Num, string? End, string? Dec) SplitChapterNumber(string num)
    {
        string? end = null, dec = null;

        int dotIdx = num.IndexOf('.');
        if (dotIdx >= 0)
        {
            // Everything after the first dot is kept, including any later dots.
            dec = "." + num[(dotIdx + 1)..];
            num = num[..dotIdx];
        }

        int dashIdx = num.IndexOf('-');
        if (dashIdx >= 0)
        {
            end = num[(dashIdx + 1)..];
            num = num[..dashIdx];
        }

        return (num, end, dec);
    }

    // ─── Trailing-metadata tail-loop ──────────────────────────────────────

    private static string StripTrailingMetadata(string core, Builder p)
    {
        while (true)
        {
            // The regex matches one bracket group at the end of the string. The loop peels groups
            // from right to left until the core no longer ends in one.
            var m = TrailingEncRe.Match(core);
            if (!m.Success) break;

            var content = m.Groups[1].Value.Trim();
            // Classification order matters: year, then volume, then known flag, then group. A
            // bracketed "2020" is never taken as a group.
            if (YearRe.IsMatch(content))
                p.Year = content;
            else if (VerTokenRe.Match(content) is { Success: true } vm)
                p.Volume = vm.Groups[1].Value;
            else if (MergeSignals.Contains(content) || KnownFlags.Contains(content))
                p.Flags.Add(content);
            else if (p.Group == null)
                p.Group = content;

            // The bracket is removed whether or not it was classified, so no bracket text reaches
            // the tokenizer.
            core = core[..m.Index].TrimEnd();
        }

        // Restore left-to-right order (the last bracket was matched first, pushed first)
        p.Flags.Reverse();
        return core;
    }

    // ─── Tokenizer ───────────────────────────────────────────────────────

    private static List<Tok> Tokenize(string core)
    {
        var toks = new List<Tok>();
        // Single flat pass — words, markers, numbers and dash delimiters are
        // handled strictly left-to-right (nothing is treated as a
        // pre-chapter suffix).
        EmitFree(core, toks);
        return toks;
    }

    /// <summary>
    /// Emits tokens in strict left-to-right order: " - " delimiters, then for
    /// each remaining word either a glued-marker split ("vol16b" → "vol" +
    /// "16b"), a number token, or a plain word.
    /// </summary>
    private static void EmitFree(string segment, List<Tok> toks)
    {
        // The capture group makes Split keep each " - " as its own element. A hyphen without
        // spaces on both sides stays inside a word.
        var parts = DelimSplitRe.Split(segment);  // odd indices are " - " delimiters
        foreach (var part in parts)
        {
            if (part == " - ")
            {
                toks.Add(new Tok { Kind = TokKind.Delim, Text = "-" });
                continue;
            }

            // A null separator array splits on any whitespace. RemoveEmptyEntries absorbs runs of
            // spaces.
            foreach (var word in part.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            {
                var gm = GluedMarkerRe.Match(word);
                if (gm.Success)
                {
                    // The recursion re-tokenizes "ch12" as "ch 12", so the keyword becomes ChWord
                    // or VolWord and the rest can become a Num. A remainder such as "16b" that
                    // fails NumTokenRe stays a plain word.
                    EmitFree(gm.Groups[1].Value + " " + gm.Groups[2].Value, toks);
                    continue;
                }

                var tok = new Tok { Text = word };

                if (NumTokenRe.Match(word) is { Success: true } nm)
                {
                    tok.Kind = TokKind.Num;
                    // Group 1 is the optional c or # prefix. Its presence makes the token a Tier 1
                    // chapter candidate.
                    tok.CPrefixed = nm.Groups[1].Success;
                    (tok.Num, tok.End, tok.Dec, tok.Part, tok.Ver) = SplitNum(nm.Groups[2].Value);
                }
                else if (VolWordRe.IsMatch(word))       tok.Kind = TokKind.VolWord;
                else if (ChWordRe.IsMatch(word))        tok.Kind = TokKind.ChWord;

                toks.Add(tok);
            }
        }
    }

    /// <summary>
    /// Needs at least two characters starting with '0', so "07" counts as padded and "0" does not.
    /// </summary>
    private static bool IsPadded(string? numstr)
        => numstr != null && numstr.Length >= 2 && numstr[0] == '0';

    // ─── Chapter selection cascade ────────────────────────────────────────

    private static int ChooseChapter(List<Tok> toks, int? excludeIdx = null, int? volAnchorIdx = null)
    {
        var candidates = new List<int>();
        for (int i = 0; i < toks.Count; i++)
        {
            if (toks[i].Kind != TokKind.Num) continue;
            if (i == excludeIdx) continue;
            // Numbers before the volume marker count only with explicit chapter evidence, so a
            // number inside the series title is not taken as the chapter.
            if (volAnchorIdx.HasValue && i < volAnchorIdx.Value)
            {
                // Only count numbers that are explicitly prefixed with c/#/ch/chapter, or padded
                var prev = i > 0 ? toks[i - 1] : null;
                bool hasChWord = prev?.Kind == TokKind.ChWord;
                if (!toks[i].CPrefixed && !hasChWord && !IsPadded(toks[i].Num))
                    continue;
            }
            candidates.Add(i);
        }

        if (candidates.Count == 0) return -1;

        // Tier 1: CPrefixed — always wins (c/# prefixed number)
        foreach (var idx in candidates)
            if (toks[idx].CPrefixed) return idx;

        // Tier 2: Split unprefixed candidates into end-of-file (last token) and
        // mid-title (followed by a " - " delimiter).
        var endOfFile = new List<int>();
        var midTitle  = new List<int>();

        foreach (var idx in candidates)
        {
            var next = idx + 1 < toks.Count ? toks[idx + 1] : null;
            // Numbers followed by an ordinary word fall into neither list and can win only in Tier
            // 3 or Tier 4.
            if (next == null)   endOfFile.Add(idx);
            else if (next.Kind == TokKind.Delim) midTitle.Add(idx);
        }

        // Both present: the delimited number wins, unless the end-of-file
        // number is padded and the delimited one is not.
        if (midTitle.Count > 0 && endOfFile.Count > 0)
        {
            // A padded final number such as "012" beats an unpadded delimited one such as "Title 2
            // - Foo 012", since padding signals a chapter.
            if (IsPadded(toks[endOfFile[^1]].Num) && !IsPadded(toks[midTitle[0]].Num))
                return endOfFile[^1];
            return midTitle[0];
        }
        if (midTitle.Count > 0)  return midTitle[0];
        if (endOfFile.Count > 0) return endOfFile[^1];

        // Tier 3: ChWord anywhere — "ch 1" in a brackets tail, path separator, etc.
        foreach (var idx in candidates)
            if (idx > 0 && toks[idx - 1].Kind == TokKind.ChWord) return idx;

        // Tier 4: fallback — first candidate
        return candidates[0];
    }

    // ─── Title joining utility ────────────────────────────────────────────

    private static string JoinTitle(List<Tok> toks, int upto, int? skipIdx = null)
    {
        var segs = new List<Tok>();
        for (int i = 0; i < upto; i++)
        {
            if (i == skipIdx) continue;
            // Marker words are never part of a title, but delimiters in the middle survive as "-".
            if (toks[i].Kind is TokKind.VolWord or TokKind.ChWord) continue;
            segs.Add(toks[i]);
        }
        while (segs.Count > 0 && segs[0].Kind == TokKind.Delim) segs.RemoveAt(0);
        while (segs.Count > 0 && segs[^1].Kind == TokKind.Delim) segs.RemoveAt(segs.Count - 1);
        var joined = string.Join(" ", segs.Select(t => t.Kind == TokKind.Delim ? "-" : t.Text));
        return WhitespaceRe.Replace(joined, " ").Trim();
    }

    private static string? JoinChapterTitle(List<Tok> toks, int cj, int? volAnchorIdx = null, int? volNumIdx = null)
    {
        var tail = new List<Tok>();
        for (int t = cj + 1; t < toks.Count; t++)
        {
            // Volume tokens after the chapter are skipped. "Ch 5 Vol 2 Foo" gives the title "Foo".
            if (t == volAnchorIdx || t == volNumIdx) continue;   // volume tokens are never title
            tail.Add(toks[t]);
        }
        while (tail.Count > 0 && tail[0].Kind == TokKind.Delim) tail.RemoveAt(0);

        // Interior delimiters are dropped, so "12 - Part - Two" gives "Part Two". An empty tail
        // gives null.
        var joined    = string.Join(" ", tail.Where(t => t.Kind != TokKind.Delim).Select(t => t.Text));
        var trimmed   = joined.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static string? JoinAfter(List<Tok> toks, int idx)
    {
        var segs = new List<string>();
        for (int j = idx + 1; j < toks.Count; j++)
        {
            if (toks[j].Kind is TokKind.Delim or TokKind.VolWord or TokKind.ChWord)
                continue;
            segs.Add(toks[j].Text);
        }
        var joined = string.Join(" ", segs).Trim();
        return string.IsNullOrEmpty(joined) ? null : joined;
    }

    /// <summary>
    /// Applies the caller's known SeriesName (file path segment) when it appears
    /// as a case-insensitive prefix of the cleaned core. Returns true if applied.
    /// </summary>
    private static bool ApplyHint(Builder p, string core, string hint)
    {
        // Minimal marker stripping only — a trailing parenthetical qualifier
        // on the hint is dropped before the prefix comparison.
        var normalized = HintTrailingParenRe.Replace(hint, string.Empty).Trim();
        // This is a plain prefix test, so the hint "Hawk" also matches the core "Hawkeye 3".
        if (normalized.Length > 0
            && core.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
        {
            // The normalized hint replaces any series already set, while the caller keeps its
            // chapter fields.
            p.Series = normalized;
            return true;
        }
        return false;
    }
}
