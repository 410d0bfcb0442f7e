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
