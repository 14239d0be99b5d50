$(function () {
    const editor = $('#projectEditor');
    const project = JSON.parse($('#projectData').text());
    const { status, post, run, uploadAudio, playback } = projectLease(editor);
    const buffers = {};

    function sourceUrl(fileName) {
        const url = new URL(editor.attr('data-source-url'), location.href);
        url.searchParams.set('source', fileName);
        return url;
    }

    async function load(fileName) {
        if (!buffers[fileName]) {
            const data = await (await fetch(sourceUrl(fileName))).arrayBuffer();
            buffers[fileName] = await new OfflineAudioContext(2, 1, 44100).decodeAudioData(data);
        }
        return buffers[fileName];
    }

    function numberField(target, key, attributes) {
        return $('<input type="number" step="any" min="0" class="form-control form-control-sm" style="width: 6rem">')
            .attr(attributes || {}).val(target[key]).on('change', e => target[key] = Number(e.target.value));
    }

    function renderSources() {
        const list = $('#projectSources').empty();
        project.sources.forEach(source => {
            const item = $('<li class="list-group-item d-flex gap-2 align-items-center"></li>').appendTo(list);
            $('<span class="flex-grow-1"></span>').text(source.name + ' (' + source.duration.toFixed(2) + ' s)').appendTo(item);
            $('<button type="button" class="btn btn-outline-danger btn-sm"><i class="bi bi-trash"></i></button>').appendTo(item).on('click', () => {
                project.sources.splice(project.sources.indexOf(source), 1);
                project.tracks.forEach(track => track.clips = track.clips.filter(clip => clip.sourceId !== source.id));
                render();
            });
        });
    }

    function renderTracks() {
        const box = $('#projectTracks').empty();
        project.tracks.forEach(track => {
            const body = $('<div class="card mb-2"><div class="card-body"></div></div>').appendTo(box).find('.card-body');
            const head = $('<div class="d-flex gap-2 align-items-center mb-2"></div>').appendTo(body);
            $('<input class="form-control form-control-sm w-auto">').val(track.name).prop('readonly', track.isMetronome).on('change', e => track.name = e.target.value).appendTo(head);
            $('<span>Volume</span>').appendTo(head);
            $('<input type="range" min="0" max="1" step="0.01" class="form-range w-auto">').val(track.volume).on('input', e => track.volume = Number(e.target.value)).appendTo(head);
            if (track.isMetronome)
                return;
            $('<button type="button" class="btn btn-outline-danger btn-sm"><i class="bi bi-trash"></i> remove track</button>').appendTo(head).on('click', () => {
                project.tracks.splice(project.tracks.indexOf(track), 1);
                render();
            });
            const table = $('<table class="table table-sm w-auto"><tr><th>Source</th><th>Start</th><th>Offset</th><th>Duration</th><th>Gain</th><th></th></tr></table>').appendTo(body);
            track.clips.forEach(clip => {
                const source = project.sources.find(s => s.id === clip.sourceId);
                const row = $('<tr></tr>').appendTo(table);
                $('<td></td>').text(source.name).appendTo(row);
                $('<td></td>').append(numberField(clip, 'start')).appendTo(row);
                $('<td></td>').append(numberField(clip, 'sourceOffset', { max: source.duration })).appendTo(row);
                $('<td></td>').append(numberField(clip, 'duration', { max: source.duration })).appendTo(row);
                $('<td></td>').append(numberField(clip, 'gain', { max: 4 })).appendTo(row);
                $('<td><button type="button" class="btn btn-outline-danger btn-sm"><i class="bi bi-x"></i></button></td>').appendTo(row).on('click', () => {
                    track.clips.splice(track.clips.indexOf(clip), 1);
                    render();
                });
            });
            const add = $('<div class="d-flex gap-2"></div>').appendTo(body);
            const select = $('<select class="form-select form-select-sm w-auto"></select>').appendTo(add);
            project.sources.forEach(source => $('<option></option>').val(source.id).text(source.name).appendTo(select));
            $('<button type="button" class="btn btn-outline-light btn-sm"><i class="bi bi-plus"></i> add clip</button>').appendTo(add).on('click', () => {
                const source = project.sources.find(s => s.id === select.val());
                if (!source)
                    return;
                track.clips.push({ sourceId: source.id, start: 0, sourceOffset: 0, duration: source.duration, gain: 1 });
                render();
            });
        });
    }

    function render() {
        $('#projectBpm').val(project.bpm);
        $('#projectBeats').val(project.beatsPerBar);
        renderSources();
        renderTracks();
    }

    $('#projectBpm').on('change', e => project.bpm = Number(e.target.value));
    $('#projectBeats').on('change', e => project.beatsPerBar = parseInt(e.target.value));

    $('#addTrack').on('click', () => {
        project.tracks.push({ name: 'Track ' + project.tracks.length, isMetronome: false, volume: 1, clips: [] });
        render();
    });

    $('#sourceFile').on('change', run(async e => {
        const { item: source, audio } = await uploadAudio(e.target);
        buffers[source.fileName] = audio;
        project.sources.push(source);
        render();
        status('Added ' + source.name);
    }));

    $('#addMidi').on('click', run(async () => {
        const form = new FormData();
        form.append('midiPath', $('#midiProjects').val());
        const source = await (await post(editor.attr('data-add-midi-url'), form)).json();
        project.sources.push(source);
        render();
        status('Added ' + source.name);
    }));

    $('#projectSave').on('click', run(async () => {
        await post(editor.attr('data-save-url'), JSON.stringify(project), { 'Content-Type': 'application/json' });
        status('Saved');
    }));

    playback(async () => {
        const beat = 60 / project.bpm;
        let end = beat * project.beatsPerBar;
        for (const track of project.tracks)
            for (const clip of track.clips) {
                await load(project.sources.find(s => s.id === clip.sourceId).fileName);
                end = Math.max(end, clip.start + clip.duration);
            }
        const context = new AudioContext();
        const start = context.currentTime + 0.1;
        for (const track of project.tracks) {
            const volume = context.createGain();
            volume.gain.value = track.volume;
            volume.connect(context.destination);
            if (track.isMetronome)
                for (let i = 0; i * beat < end; i++) {
                    const time = start + i * beat;
                    const click = context.createOscillator();
                    const envelope = context.createGain();
                    const accent = i % project.beatsPerBar === 0;
                    click.frequency.value = accent ? 1600 : 1000;
                    envelope.gain.setValueAtTime(accent ? 1 : 0.5, time);
                    envelope.gain.exponentialRampToValueAtTime(0.001, time + 0.05);
                    click.connect(envelope).connect(volume);
                    click.start(time);
                    click.stop(time + 0.05);
                }
            for (const clip of track.clips) {
                const node = context.createBufferSource();
                const gain = context.createGain();
                node.buffer = buffers[project.sources.find(s => s.id === clip.sourceId).fileName];
                gain.gain.value = clip.gain;
                node.connect(gain).connect(volume);
                node.start(start + clip.start, clip.sourceOffset, clip.duration);
            }
        }
        return context;
    });

    fetch(editor.attr('data-midi-list-url')).then(r => r.json()).then(projects => projects.forEach(midi =>
        $('<option></option>').val(midi.path).text(midi.path + (midi.rendered ? '' : ' (not saved)')).prop('disabled', !midi.rendered).appendTo('#midiProjects')));

    render();
});
