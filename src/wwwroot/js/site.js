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
