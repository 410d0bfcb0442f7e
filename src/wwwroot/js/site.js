// The browser's time zone goes along with sign-in.
document.querySelectorAll("[data-browser-time-zone]").forEach(input => {
    input.value = Intl.DateTimeFormat().resolvedOptions().timeZone || "";
});

// Forms whose handler answers JSON: post in the background, then hide what they dismiss.
document.querySelectorAll("form[data-json-dismiss]").forEach(form => {
    form.addEventListener("submit", async event => {
        event.preventDefault();
        const response = await fetch(form.action, { method: "POST", body: new FormData(form) });
        if (response.ok) {
            document.querySelector(form.dataset.jsonDismiss)?.remove();
        }
    });
});

// Ingest: the running scan or import, polled from the page's operation-status handler.
document.querySelectorAll("[data-ingest-status]").forEach(box => {
    const poll = async () => {
        const response = await fetch(box.dataset.ingestStatus, { headers: { Accept: "application/json" } });
        const status = response.ok ? await response.json() : { running: false };
        box.hidden = !status.running;
        if (status.running) {
            const unit = status.unit ? ` · ${status.unit.label} ${status.unit.completed}/${status.unit.total}` : "";
            box.textContent = `${status.kind} #${status.runId}: ${status.phase} ${status.processed}/${status.total} ${status.currentItem ?? ""}${unit}`;
        }
        setTimeout(poll, status.running ? 2000 : 10000);
    };
    poll();
});

// Ingest: a folder's files are loaded as HTML the first time it is opened.
document.querySelectorAll("details[data-folder-items]").forEach(details => {
    details.addEventListener("toggle", async () => {
        const body = details.querySelector("[data-folder-items-body]");
        if (!details.open || !body || body.dataset.loaded) return;
        body.dataset.loaded = "true";
        const response = await fetch(details.dataset.folderItems);
        body.innerHTML = response.ok ? await response.text() : "<p class=\"text-danger\">Could not load files.</p>";
    });
});

// Ingest: series search fills the input's datalist with Kavita series ids.
document.addEventListener("input", async event => {
    const input = event.target.closest?.("[data-series-search]");
    if (!input || input.value.length < 2 || /^\d+$/.test(input.value)) return;
    const response = await fetch(`${input.dataset.seriesSearch}&term=${encodeURIComponent(input.value)}`);
    if (!response.ok) return;
    const list = document.getElementById(input.getAttribute("list"));
    list.replaceChildren(...(await response.json()).results.map(result =>
        Object.assign(document.createElement("option"), { value: result.kavitaSeriesId, label: `${result.displayName} (${result.relativePath})` })));
});

// Ingest: suggestions for one file; a Kavita series fills the apply form, a MangaBaka series can be confirmed.
document.addEventListener("click", async event => {
    const button = event.target.closest?.("[data-suggestions]");
    if (!button) return;
    const card = button.closest(".card");
    const list = document.querySelector(button.dataset.target);
    const response = await fetch(button.dataset.suggestions);
    if (!response.ok) return;
    const token = card.querySelector("input[name=__RequestVerificationToken]")?.value ?? "";
    list.replaceChildren(...(await response.json()).suggestions.map(suggestion => {
        const item = document.createElement("li");
        item.textContent = `${suggestion.name} (${suggestion.source}, ${suggestion.score}) `;
        const use = document.createElement("button");
        use.type = "button";
        use.className = "btn";
        use.textContent = suggestion.kavitaSeriesId ? "Use" : "Confirm";
        use.addEventListener("click", () => {
            if (suggestion.kavitaSeriesId) {
                card.querySelector("input[name=ManualKavitaSeriesId]").value = suggestion.kavitaSeriesId;
                return;
            }
            const form = Object.assign(document.createElement("form"), { method: "post", action: "?handler=ApplyMangaBakaSuggestion" });
            for (const [name, value] of [["IngestItemId", list.dataset.itemId], ["SuggestionMangaBakaId", suggestion.mangaBakaSeriesId], ["__RequestVerificationToken", token]]) {
                form.append(Object.assign(document.createElement("input"), { type: "hidden", name, value }));
            }
            document.body.append(form);
            form.submit();
        });
        item.append(use);
        return item;
    }));
});
