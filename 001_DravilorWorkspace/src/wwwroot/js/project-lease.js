// The editing lease of the audio and MIDI project editors: every change request carries it, a 409
// says it was lost, and leaving the page releases it.
function projectLease(editor) {
    const token = editor.attr('data-token');

    function status(text) {
        $('#projectStatus').text(text);
    }

    async function post(url, body, headers) {
        const response = await fetch(url, { method: 'POST', headers: { 'X-Project-Lock': token, ...headers }, body: body });
        if (response.status === 409) {
            const text = await response.text();
            alert(text);
            throw new Error(text);
        }
        if (!response.ok)
            throw new Error(await response.text() || response.statusText);
        return response;
    }

    function run(action) {
        return async function (e) {
            try {
                await action(e);
            } catch (error) {
                status(error.message);
            }
        };
    }

    window.addEventListener('pagehide', () => {
        const form = new FormData();
        form.append('token', token);
        navigator.sendBeacon(editor.attr('data-release-url'), form);
    });

    return { status, post, run };
}
