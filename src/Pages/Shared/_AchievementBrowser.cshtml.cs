/*
 * Renders the achievements browser as HTML from an AchievementBrowserViewModel. The page has a
 * sidebar with a search box and navigation buttons, then a Summary pane followed by one pane per
 * section. The Summary pane shows recent unlocks, near misses and a progress overview. Each
 * section pane lays out its groups of cards through the _AchievementCard partial. Model.Sections
 * is walked three times, for the nav buttons, the overview rows and the panes, and each pass
 * writes the same Section.Key into data-ach-section or data-ach-pane, so a button, an overview row
 * and a pane can be matched by that key. Only the Summary pane is left visible; every other pane
 * starts hidden.
 */
#pragma warning disable 1591

using KavitaDiscordWeb.Services.Achievements;

namespace KavitaDiscordWeb.Pages.Shared
{
    /// <summary>
    /// A Razor page typed on AchievementBrowserViewModel, so Model is that view model. The
    /// Identifier metadata ties the class to the view path
    /// /Pages/Shared/_AchievementBrowser.cshtml, which is how the partial is looked up by name.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_AchievementBrowser.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared__AchievementBrowser : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<AchievementBrowserViewModel>
    {
        /// <summary>
        /// Holds the fixed name="_AchievementCard" attribute that every card partial uses. It is
        /// shared across all renders and never changes.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_AchievementCard", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Runs the tag helpers attached to each partial element. One runner serves every card in a
        /// render.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Points at the context of the partial element being processed. It is set by the scope
        /// manager's Begin and set back by End for each card.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::System.String __tagHelperStringValueBuffer;
        /// <summary>
        /// Backing field for the scope manager. It stays null until the first card needs it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Creates the scope manager on first access and reuses it afterwards. Its start and end
        /// delegates are this page's own writing-scope methods, so it cannot be built in a static
        /// or field initializer.
        /// </summary>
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
        /// <summary>
        /// Holds the partial tag helper for the current card. A fresh instance is created and
        /// assigned for every item, so Name and Model never carry over between cards.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole document in order, top to bottom. Model, Model.Sections, RecentUnlocks
        /// and NearMisses must be non-null, because each is dereferenced without a check. Each
        /// section must also carry a Section and a Groups list.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Opens the browser, with the search box and the fixed Summary nav button. That button
            // carries is-active, while the section buttons written below do not, so Summary is the
            // active entry on first render.
            WriteLiteral("<div class=\"ach-browser\" data-ach-browser>\n    <aside class=\"ach-sidebar\">\n        <div class=\"ach-search\">\n            <input type=\"search\" id=\"ach-search\" class=\"ach-search-input\" autocomplete=\"off\"\n                   placeholder=\"Search achievements\" aria-label=\"Search achievements\"\n                   data-ach-search-input>\n        </div>\n\n        <nav class=\"ach-nav\" aria-label=\"Achievement categories\" data-ach-nav>\n            <button type=\"button\" class=\"ach-nav-item is-active\" data-ach-section=\"summary\">\n                <span class=\"ach-nav-icon\" aria-hidden=\"true\">🗒\uFE0F</span>\n                <span class=\"ach-nav-label\">Summary</span>\n            </button>\n\n");
            foreach (var section in Model.Sections)
            {
                WriteLiteral("                <button type=\"button\"");
                // Builds the class attribute from two parts: the fixed "ach-nav-item" and an
                // optional " is-feat" suffix. A feat section gets class="ach-nav-item is-feat".
                BeginWriteAttribute("class", " class=\"", 1094, "\"", 1155, 2);
                WriteAttributeValue("", 1102, "ach-nav-item", 1102, 12, true);
                WriteAttributeValue("", 1114, section.Section.IsFeats ? " is-feat" : "", 1114, 41, false);
                EndWriteAttribute();
                WriteLiteral("\n                        data-ach-section=\"");
                // Write HTML-encodes the key, emoji and title. Text from the model therefore
                // cannot inject markup into the button.
                Write(section.Section.Key);
                WriteLiteral("\">\n                    <span class=\"ach-nav-icon\" aria-hidden=\"true\">");
                Write(section.Section.Emoji);
                WriteLiteral("</span>\n                    <span class=\"ach-nav-label\">");
                Write(section.Section.Title);
                WriteLiteral("</span>\n                    <span class=\"ach-nav-count\">\n                        ");
                // Feat sections show only their card count, for example "4". Tiered sections show
                // earned over total with no spaces, for example 3 of 10 tiers renders as "3/10".
                Write(section.Section.IsFeats
                            ? $"{section.CardCount}"
                            : $"{section.EarnedTiers}/{section.TotalTiers}");
                WriteLiteral("\n                    </span>\n");
                // Only tiered sections get a mini progress bar. Feat buttons end right after the
                // count.
                if (!section.Section.IsFeats)
                {
                    WriteLiteral("                        <span class=\"ach-nav-bar\" aria-hidden=\"true\">\n                            <i");
                    BeginWriteAttribute("style", " style=\"", 1802, "\"", 1839, 3);
                    WriteAttributeValue("", 1810, "width:", 1810, 6, true);
                    // The " " prefix on the value part puts a space after the colon. A
                    // PercentComplete of 30 yields style="width: 30%".
                    WriteAttributeValue(" ", 1816, section.PercentComplete, 1817, 21, false);
                    WriteAttributeValue("", 1838, "%", 1838, 1, true);
                    EndWriteAttribute();
                    WriteLiteral("></i>\n                        </span>\n");
                }

                WriteLiteral("                </button>\n");
            }
            // Closes the sidebar and starts the Summary pane, the one pane written without hidden.
            // The search status line is written hidden and empty.
            WriteLiteral("        </nav>\n    </aside>\n\n    <div class=\"ach-panes\">\n        <p class=\"ach-search-status\" data-ach-search-status hidden></p>\n\n        <section class=\"ach-pane\" data-ach-pane=\"summary\">\n            <header class=\"ach-pane-head\">\n                <h2 class=\"ach-pane-title\"><span aria-hidden=\"true\">🗒\uFE0F</span> Summary</h2>\n                <p class=\"ach-pane-blurb\">");
            Write(Model.SummaryBlurb);
            WriteLiteral("</p>\n            </header>\n\n");
            // The whole Recently unlocked block, heading included, is left out when there are no
            // recent unlocks.
            if (Model.RecentUnlocks.Count > 0)
            {
                WriteLiteral("                <div class=\"ach-block\">\n                    <h3 class=\"ach-block-title\">Recently unlocked</h3>\n                    <ul class=\"ach-recent\">\n");
                foreach (var recent in Model.RecentUnlocks)
                {
                    WriteLiteral("                            <li>\n                                <span class=\"ach-recent-icon\" aria-hidden=\"true\">");
                    Write(recent.Emoji);
                    WriteLiteral("</span>\n                                <span class=\"ach-recent-copy\">\n                                    <span class=\"ach-recent-label\">");
                    Write(recent.Label);
                    WriteLiteral("</span>\n                                    <span class=\"ach-recent-goal\">");
                    Write(recent.Goal);
                    WriteLiteral("</span>\n                                </span>\n                                <time");
                    BeginWriteAttribute("class", " class=\"", 3114, "\"", 3209, 2);
                    WriteAttributeValue("", 3122, "ach-recent-date", 3122, 15, true);
                    // Adds is-approx to the time element when EarnedDateDisplay reports the
                    // precision as approximate. Otherwise the class is just ach-recent-date.
                    WriteAttributeValue("", 3137, EarnedDateDisplay.IsApproximate(recent.Precision) ? " is-approx" : "", 3137, 72, false);
                    EndWriteAttribute();
                    BeginWriteAttribute("datetime", "\n                                      datetime=\"", 3210, "\"", 3292, 1);
                    // The "o" round-trip format gives a machine-readable datetime attribute. The
                    // visible text below comes from EarnedDateDisplay.Date instead.
                    WriteAttributeValue("", 3259, recent.EarnedAtUtc.ToString("o"), 3259, 33, false);
                    EndWriteAttribute();
                    BeginWriteAttribute("title", "\n                                      title=\"", 3293, "\"", 3383, 1);
                    // The tooltip text depends only on the precision, not on the date itself.
                    WriteAttributeValue("", 3339, EarnedDateDisplay.Tooltip(recent.Precision), 3339, 44, false);
                    EndWriteAttribute();
                    WriteLiteral(">\n                                    ");
                    Write(EarnedDateDisplay.Date(recent.EarnedAtUtc, recent.Precision, false));
                    WriteLiteral("\n                                </time>\n                            </li>\n");
                }
                WriteLiteral("                    </ul>\n                </div>\n");
            }

            WriteLiteral("\n");
            // Like the recent block, Nearly there is omitted entirely when NearMisses is empty.
            if (Model.NearMisses.Count > 0)
            {
                WriteLiteral("                <div class=\"ach-block\">\n                    <h3 class=\"ach-block-title\">Nearly there</h3>\n                    <ul class=\"ach-near\">\n");
                foreach (var near in Model.NearMisses)
                {
                    WriteLiteral("                            <li>\n                                <div class=\"ach-near-head\">\n                                    <span class=\"ach-near-name\">\n                                        <span aria-hidden=\"true\">");
                    Write(near.Item.Emoji);
                    WriteLiteral("</span>\n                                        ");
                    Write(near.Item.DisplayName);
                    WriteLiteral(" ");
                    // Labels the tier being worked towards, one above CurrentTier. With
                    // CurrentTier 2, it passes 3 to ToRoman.
                    Write(AchievementEngine.ToRoman(near.Item.CurrentTier + 1));
                    WriteLiteral("\n                                    </span>\n                                    <span class=\"ach-near-value\">");
                    Write(near.Item.FormattedProgress);
                    WriteLiteral("</span>\n                                </div>\n                                <div class=\"ach-bar\" role=\"progressbar\"");
                    BeginWriteAttribute("aria-valuenow", " aria-valuenow=\"", 4564, "\"", 4593, 1);
                    // near.Percent feeds both aria-valuenow and the bar width. It should fall
                    // within the declared 0–100 range for the two to agree.
                    WriteAttributeValue("", 4580, near.Percent, 4580, 13, false);
                    EndWriteAttribute();
                    WriteLiteral("\n                                     aria-valuemin=\"0\" aria-valuemax=\"100\">\n                                    <span");
                    BeginWriteAttribute("style", " style=\"", 4712, "\"", 4741, 3);
                    WriteAttributeValue("", 4720, "width:", 4720, 6, true);
                    WriteAttributeValue(" ", 4726, near.Percent, 4727, 13, false);
                    WriteAttributeValue("", 4740, "%", 4740, 1, true);
                    EndWriteAttribute();
                    WriteLiteral("></span>\n                                </div>\n                            </li>\n");
                }
                WriteLiteral("                    </ul>\n                </div>\n");
            }

            // The overall totals for every tier, as "earned / total", followed by a large bar that
            // uses Model.PercentComplete for both aria-valuenow and width.
            WriteLiteral("\n            <div class=\"ach-block\">\n                <h3 class=\"ach-block-title\">Progress overview</h3>\n\n                <div class=\"ach-overview-total\">\n                    <div class=\"ach-near-head\">\n                        <span class=\"ach-near-name\">All tiers</span>\n                        <span class=\"ach-near-value\">");
            Write(Model.EarnedTiers);
            WriteLiteral(" / ");
            Write(Model.TotalTiers);
            WriteLiteral("</span>\n                    </div>\n                    <div class=\"ach-bar ach-bar--lg\" role=\"progressbar\"");
            BeginWriteAttribute("aria-valuenow", " aria-valuenow=\"", 5381, "\"", 5419, 1);
            WriteAttributeValue("", 5397, Model.PercentComplete, 5397, 22, false);
            EndWriteAttribute();
            WriteLiteral("\n                         aria-valuemin=\"0\" aria-valuemax=\"100\">\n                        <span");
            BeginWriteAttribute("style", " style=\"", 5514, "\"", 5552, 3);
            WriteAttributeValue("", 5522, "width:", 5522, 6, true);
            WriteAttributeValue(" ", 5528, Model.PercentComplete, 5529, 22, false);
            WriteAttributeValue("", 5551, "%", 5551, 1, true);
            EndWriteAttribute();
            WriteLiteral("></span>\n                    </div>\n                </div>\n\n                <div class=\"ach-overview\">\n");
            // Second pass over the sections. Each overview row repeats the nav button's
            // data-ach-section key, so it refers to the same pane as the sidebar entry.
            foreach (var section in Model.Sections)
            {
                WriteLiteral("                        <button type=\"button\" class=\"ach-overview-row\" data-ach-section=\"");
                Write(section.Section.Key);
                WriteLiteral("\">\n                            <span class=\"ach-overview-name\">\n                                <span aria-hidden=\"true\">");
                Write(section.Section.Emoji);
                WriteLiteral("</span> ");
                Write(section.Section.Title);
                WriteLiteral("\n                            </span>\n                            <span class=\"ach-overview-count\">\n                                ");
                // Overview text differs from the nav count. Feats read "4 earned" and tiered
                // sections read "3 / 10", with spaces.
                Write(section.Section.IsFeats
                                    ? $"{section.CardCount} earned"
                                    : $"{section.EarnedTiers} / {section.TotalTiers}");
                WriteLiteral("\n                            </span>\n                            <span class=\"ach-bar\" aria-hidden=\"true\">\n                                <span");
                BeginWriteAttribute("style", " style=\"", 6452, "\"", 6520, 3);
                WriteAttributeValue("", 6460, "width:", 6460, 6, true);
                // Feat rows always draw a full bar at 100 percent. Tiered rows use the section's
                // own PercentComplete.
                WriteAttributeValue(" ", 6466, section.Section.IsFeats ? 100 : section.PercentComplete, 6467, 52, false);
                WriteAttributeValue("", 6519, "%", 6519, 1, true);
                EndWriteAttribute();
                WriteLiteral("></span>\n                            </span>\n                        </button>\n");
            }
            WriteLiteral("                </div>\n            </div>\n        </section>\n\n");
            // Third pass over the sections writes one pane per section, each marked hidden. Its
            // data-ach-pane value equals the Key used by the nav button and the overview row.
            foreach (var pane in Model.Sections)
            {
                WriteLiteral("            <section class=\"ach-pane\" data-ach-pane=\"");
                Write(pane.Section.Key);
                WriteLiteral("\" hidden>\n                <header class=\"ach-pane-head\">\n                    <h2 class=\"ach-pane-title\">\n                        <span aria-hidden=\"true\">");
                Write(pane.Section.Emoji);
                WriteLiteral("</span> ");
                Write(pane.Section.Title);
                WriteLiteral("\n                        <span class=\"ach-pane-count\">\n                            ");
                // The pane heading count reads "N earned" for feats or "E of T tiers" for tiered
                // sections, for example "3 of 10 tiers".
                Write(pane.Section.IsFeats
                                ? $"{pane.CardCount} earned"
                                : $"{pane.EarnedTiers} of {pane.TotalTiers} tiers");
                WriteLiteral("\n                        </span>\n                    </h2>\n                    <p class=\"ach-pane-blurb\">");
                Write(pane.Section.Blurb);
                WriteLiteral("</p>\n                </header>\n\n");
                foreach (var group in pane.Groups)
                {
                    WriteLiteral("                    <div class=\"ach-group\" data-ach-group>\n");
                    // A group title is written only when the name is non-empty and the pane has
                    // more than one group. A pane with a single group never shows a group heading,
                    // even if that group has a name.
                    if (!string.IsNullOrEmpty(group.Name) && pane.Groups.Count > 1)
                    {
                        WriteLiteral("                            <h3 class=\"ach-group-title\">");
                        Write(group.Name);
                        WriteLiteral("</h3>\n");
                    }

                    WriteLiteral("                        <div class=\"ach-grid\">\n");
                    // Each item becomes one card. Empty groups still produce an empty ach-group
                    // wrapper and grid.
                    foreach (var item in group.Items)
                    {
                        WriteLiteral("                                ");
                        // Begins a new execution context for a self-closing partial element. The
                        // identifier string is opaque, and the body delegate is empty because the
                        // element has no child content.
                        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "dbce8e6241bb637a4c1bc6ef077f77b625fa5fdc05eec42e0a3b4259516b81d825609", async() => {
                        }
                        );
                        __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
                        // Sets the partial name from the shared static attribute and records that
                        // attribute on the context, so the helper renders _AchievementCard.
                        __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
                        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                        // Passes the current item as the card's model and records it as the model
                        // attribute on the element.
                        __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = item;
                        __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                        // If the tag helper left the content untouched, the element's own child
                        // content is loaded before writing. For this self-closing tag that content
                        // is empty.
                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                        {
                            await __tagHelperExecutionContext.SetOutputContentAsync();
                        }
                        // Writes the rendered card into the page output.
                        Write(__tagHelperExecutionContext.Output);
                        // End closes the scope opened by Begin and sets the context back to the
                        // enclosing one. Every Begin in the loop needs this matching End, or later
                        // cards would nest inside the wrong scope.
                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                        WriteLiteral("\n");
                    }
                    WriteLiteral("                        </div>\n                    </div>\n");
                }
                WriteLiteral("            </section>\n");
            }
            // The no-match message is written hidden. It closes the panes container and the outer
            // browser div opened at the top.
            WriteLiteral("\n        <p class=\"ach-empty\" data-ach-empty hidden>Nothing matches that search.</p>\n    </div>\n</div>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These properties are marked for injection by the view activator before rendering. Html
        /// is typed to AchievementBrowserViewModel to match Model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<AchievementBrowserViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
