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

// MangaBaka download: start it through the JSON handler, then follow its progress until it ends.
document.querySelectorAll("form[data-mangabaka-download]").forEach(form => {
    const status = document.getElementById("mangabaka-download-status");
    const bar = document.getElementById("mangabaka-download-progress");
    const follow = async () => {
        const state = await (await fetch("?handler=MangaBakaDownloadStatus")).json();
        bar.hidden = false;
        bar.value = state.percent;
        status.textContent = state.message;
        if (state.isActive) {
            setTimeout(follow, 1000);
        } else if (state.isCompleted && !state.isError) {
            location.reload();
        }
    };
    form.addEventListener("submit", async event => {
        event.preventDefault();
        const started = fetch("?handler=StartMangaBakaDownload", { method: "POST", body: new FormData(form) });
        setTimeout(follow, 500);
        const answer = await (await started).json();
        status.textContent = answer.message;
    });
});

// The setup wizard shows what is already saved and one row per library.
document.querySelectorAll("[data-setup-current]").forEach(async wizard => {
    const current = await (await fetch(wizard.dataset.setupCurrent)).json();
    wizard.querySelectorAll("input[name]").forEach(input => {
        const value = current[input.name[0].toLowerCase() + input.name.slice(1)];
        if (value === undefined || value === null || input.type === "hidden") return;
        if (input.type === "radio") input.checked = input.value === value;
        else if (input.type === "checkbox") input.checked = value;
        else input.value = value;
    });
    const rows = wizard.querySelector("[data-setup-libraries]");
    current.libraries.forEach((library, i) => {
        const name = field => `LibraryPathMappings[${i}].${field}`;
        const row = document.createElement("fieldset");
        row.innerHTML = `<legend></legend><input type="hidden" name="${name("LibraryId")}" value="${library.libraryId}" />
            <select name="${name("SelectedFolderPathId")}"></select>
            <input name="${name("LocalPath")}" placeholder="Folder on this server" />
            <label class="checkbox"><input type="checkbox" name="${name("IsEnabled")}" value="true" /> Scan this library</label>
            <input type="hidden" name="${name("IsEnabled")}" value="false" />`;
        row.querySelector("legend").textContent = `${library.libraryName} (${library.libraryType})`;
        library.folderPaths.forEach(folder => row.querySelector("select").add(new Option(folder.kavitaPath, folder.folderPathId, false, folder.folderPathId === library.selectedFolderPathId)));
        row.querySelector(`[name="${name("LocalPath")}"]`).value = library.localPath ?? "";
        row.querySelector(`[type=checkbox][name="${name("IsEnabled")}"]`).checked = library.isEnabled;
        rows.append(row);
    });
});

// Forms whose handler answers JSON with a message: post in the background and show the message.
// data-json="body" sends the fields as a JSON body (numbers and true/false as such) instead.
document.querySelectorAll("form[data-json]").forEach(form => {
    form.addEventListener("submit", async event => {
        event.preventDefault();
        const fields = new FormData(form, event.submitter);
        const headers = { RequestVerificationToken: fields.get("__RequestVerificationToken") ?? "" };
        let body = fields;
        if (form.dataset.json === "body") {
            const values = {};
            fields.forEach((value, key) => {
                if (key === "__RequestVerificationToken") return;
                values[key] = /^-?\d+$/.test(value) ? Number(value) : value === "true" ? true : value === "false" ? false : value;
            });
            body = JSON.stringify(values);
            headers["Content-Type"] = "application/json";
        }
        const response = await fetch(form.action, { method: "POST", headers, body });
        const answer = (response.headers.get("Content-Type") ?? "").includes("json") ? await response.json() : {};
        const status = form.querySelector("[data-json-status]");
        if (status) {
            status.textContent = answer.message || (answer.summary ? "Paused " + answer.summary + "." : "") || (response.ok && answer.success !== false ? "Saved." : `Failed (${response.status}).`);
        }
    });
});

// Achievement browser: the section buttons switch panes; the search filters cards across every pane.
document.querySelectorAll("[data-ach-browser]").forEach(browser => {
    const panes = [...browser.querySelectorAll("[data-ach-pane]")];
    const navItems = [...browser.querySelectorAll("[data-ach-nav] [data-ach-section]")];
    const input = browser.querySelector("[data-ach-search-input]");
    const status = browser.querySelector("[data-ach-search-status]");
    const empty = browser.querySelector("[data-ach-empty]");
    let current = "summary";
    const show = key => {
        current = key;
        panes.forEach(pane => pane.hidden = pane.dataset.achPane !== key);
        navItems.forEach(item => item.classList.toggle("is-active", item.dataset.achSection === key));
    };
    const search = query => {
        const term = query.trim().toLowerCase();
        let matches = 0;
        browser.querySelectorAll("[data-ach-group]").forEach(group => {
            let found = 0;
            group.querySelectorAll("[data-ach-card]").forEach(card => {
                card.hidden = term !== "" && !card.textContent.toLowerCase().includes(term);
                if (!card.hidden) found++;
            });
            group.hidden = found === 0;
            matches += found;
        });
        status.hidden = empty.hidden = term === "";
        if (term === "") {
            show(current);
            return;
        }
        panes.forEach(pane => pane.hidden = pane.dataset.achPane === "summary"
            || !pane.querySelector("[data-ach-card]:not([hidden])"));
        status.textContent = `${matches} ${matches === 1 ? "achievement matches" : "achievements match"} "${query.trim()}".`;
        empty.hidden = matches > 0;
    };
    browser.querySelectorAll("[data-ach-section]").forEach(button => button.addEventListener("click", () => {
        input.value = "";
        current = button.dataset.achSection;
        search("");
    }));
    input.addEventListener("input", () => search(input.value));
});

// A background run's progress box: poll its JSON handler while the run is active (and for a few
// polls first, so a run queued just now is picked up once it starts).
document.querySelectorAll("[data-progress-url]").forEach(box => {
    let polls = 0;
    const poll = async () => {
        const state = await (await fetch(box.dataset.progressUrl)).json();
        box.querySelector("progress").value = state.percentComplete;
        box.querySelector("[data-progress-count]").textContent = `${state.completed} / ${state.total}`;
        const message = box.querySelector("[data-progress-message]");
        message.textContent = state.message;
        message.className = state.isError ? "text-danger" : "text-muted";
        if (state.isActive || ++polls < 5) setTimeout(poll, 2000);
    };
    poll();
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
