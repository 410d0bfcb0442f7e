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
