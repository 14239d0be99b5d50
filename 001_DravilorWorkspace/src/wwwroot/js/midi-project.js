$(function () {
    const editor = $('#projectEditor');
    const project = JSON.parse($('#projectData').text());
    const { status, post, run, uploadAudio, playback } = projectLease(editor);
    const buffers = {};

    async function loadAll() {
        for (const row of project.rows)
            if (!buffers[row.fileName]) {
                const url = new URL(editor.attr('data-sample-url'), location.href);
                url.searchParams.set('sample', row.fileName);
                const data = await (await fetch(url)).arrayBuffer();
                buffers[row.fileName] = await new OfflineAudioContext(2, 1, 44100).decodeAudioData(data);
            }
    }

    function schedule(target, start) {
        const tick = 60 / project.bpm / 32;
        for (const row of project.rows)
            for (const step of row.steps) {
                const node = target.createBufferSource();
                const gain = target.createGain();
                node.buffer = buffers[row.fileName];
                gain.gain.value = row.volume * (row.stepWeights[step] ?? 1);
                node.connect(gain).connect(target.destination);
                node.start(start + step * tick);
            }
    }

    function paint(cell, row, step) {
        const on = row.steps.includes(step);
        const weight = row.stepWeights[step] ?? 1;
        cell.css('background', on ? 'rgba(13, 110, 253, ' + (0.25 + 0.75 * weight) + ')' : '').attr('title', on ? 'weight ' + weight : '');
    }

    function render() {
        $('#projectBpm').val(project.bpm);
        $('#projectBeats').val(project.beatsPerBar);
        $('#projectBars').val(project.bars);
        const rows = $('#projectRows').empty();
        const cells = project.bars * project.beatsPerBar * 4;
        project.rows.forEach(row => {
            const line = $('<tr></tr>').appendTo(rows);
            const head = $('<td class="d-flex gap-1 pe-2"></td>').appendTo(line);
            $('<input class="form-control form-control-sm" style="width: 8rem">').val(row.name).on('change', e => row.name = e.target.value).appendTo(head);
            $('<input type="range" min="0" max="1" step="0.01" class="form-range" style="width: 5rem" title="Volume">').val(row.volume).on('input', e => row.volume = Number(e.target.value)).appendTo(head);
            $('<button type="button" class="btn btn-outline-danger btn-sm"><i class="bi bi-trash"></i></button>').appendTo(head).on('click', () => {
                project.rows.splice(project.rows.indexOf(row), 1);
                render();
            });
            for (let i = 0; i < cells; i++) {
                const step = i * 8;
                const cell = $('<td class="step"></td>').toggleClass('beat', i % 4 === 0).appendTo(line);
                paint(cell, row, step);
                cell.on('click', () => {
                    if (row.steps.includes(step)) {
                        row.steps.splice(row.steps.indexOf(step), 1);
                        delete row.stepWeights[step];
                    } else {
                        row.steps.push(step);
                        const weight = Number($('#stepWeight').val());
                        if (weight !== 1)
                            row.stepWeights[step] = weight;
                    }
                    paint(cell, row, step);
                });
            }
        });
    }

    function resize() {
        project.beatsPerBar = parseInt($('#projectBeats').val());
        project.bars = parseInt($('#projectBars').val());
        const ticks = project.bars * project.beatsPerBar * 32;
        for (const row of project.rows) {
            row.steps = row.steps.filter(step => step < ticks);
            for (const step in row.stepWeights)
                if (step >= ticks)
                    delete row.stepWeights[step];
        }
        render();
    }

    async function renderWav() {
        await loadAll();
        const frames = Math.ceil(project.bars * project.beatsPerBar * 60 / project.bpm * 44100);
        const offline = new OfflineAudioContext(2, frames, 44100);
        schedule(offline, 0);
        const audio = await offline.startRendering();
        const view = new DataView(new ArrayBuffer(44 + frames * 4));
        const text = (offset, value) => [...value].forEach((c, i) => view.setUint8(offset + i, c.charCodeAt(0)));
        text(0, 'RIFF');
        view.setUint32(4, 36 + frames * 4, true);
        text(8, 'WAVE');
        text(12, 'fmt ');
        view.setUint32(16, 16, true);
        view.setUint16(20, 1, true);
        view.setUint16(22, 2, true);
        view.setUint32(24, 44100, true);
        view.setUint32(28, 176400, true);
        view.setUint16(32, 4, true);
        view.setUint16(34, 16, true);
        text(36, 'data');
        view.setUint32(40, frames * 4, true);
        for (let channel = 0; channel < 2; channel++) {
            const data = audio.getChannelData(channel);
            for (let i = 0; i < frames; i++)
                view.setInt16(44 + i * 4 + channel * 2, Math.max(-1, Math.min(1, data[i])) * 32767, true);
        }
        return new Blob([view], { type: 'audio/wav' });
    }

    $('#projectBpm').on('change', e => project.bpm = Number(e.target.value));
    $('#projectBeats, #projectBars').on('change', resize);

    $('#sampleFile').on('change', run(async e => {
        const { item: row, audio } = await uploadAudio(e.target);
        buffers[row.fileName] = audio;
        project.rows.push(row);
        render();
        status('Added ' + row.name);
    }));

    $('#projectSave').on('click', run(async () => {
        status('Rendering...');
        const form = new FormData();
        form.append('projectJson', JSON.stringify(project));
        form.append('output', await renderWav(), 'output.wav');
        await post(editor.attr('data-save-url'), form);
        status('Saved');
    }));

    playback(async () => {
        await loadAll();
        const context = new AudioContext();
        schedule(context, context.currentTime + 0.1);
        return context;
    });

    render();
});
