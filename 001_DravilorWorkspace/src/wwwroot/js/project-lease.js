// What the audio and MIDI project editors share: the editing lease (every change request carries it,
// a 409 says it was lost, leaving the page releases it), uploading a sound with its duration, and Play/Stop.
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

    async function uploadAudio(input) {
        const file = input.files[0];
        input.value = '';
        status('Uploading ' + file.name + '...');
        const audio = await new OfflineAudioContext(2, 1, 44100).decodeAudioData(await file.arrayBuffer());
        const form = new FormData();
        form.append('file', file);
        // In the query string, the duration binds culture-invariantly (form fields bind in the server's culture).
        const url = new URL(editor.attr('data-upload-url'), location.href);
        url.searchParams.set('duration', audio.duration);
        const item = await (await post(url, form)).json();
        return { item, audio };
    }

    // Play closes the AudioContext playing before and keeps the one play() returns; Stop closes it.
    let playing = null;

    function stop() {
        if (playing)
            playing.close();
        playing = null;
    }

    function playback(play) {
        $('#projectStop').on('click', () => {
            stop();
            status('Stopped');
        });
        $('#projectPlay').on('click', run(async () => {
            stop();
            playing = await play();
            status('Playing');
        }));
    }

    window.addEventListener('pagehide', () => {
        const form = new FormData();
        form.append('token', token);
        navigator.sendBeacon(editor.attr('data-release-url'), form);
    });

    return { status, post, run, uploadAudio, playback };
}
