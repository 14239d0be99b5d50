(() => {
    const channel = document.getElementById('chat').dataset.channel;
    const messages = document.getElementById('messages');
    const errorBox = document.getElementById('chat-error');
    const memberList = document.getElementById('voice-members');
    const joinButton = document.getElementById('join-voice');
    const leaveButton = document.getElementById('leave-voice');
    const hub = new signalR.HubConnectionBuilder().withUrl('/hubs/communication').build();
    const peers = {};
    let members = [], stream = null, iceServers = [], meter = null, signals = Promise.resolve();

    function showError(error) {
        errorBox.textContent = error ? String(error.message || error).replace(/^.*HubException: /, '') : '';
        errorBox.classList.toggle('d-none', !error);
    }

    function element(tag, className, text) {
        const node = document.createElement(tag);
        node.className = className;
        if (text) node.textContent = text;
        return node;
    }

    function initials(name) {
        const parts = (name || '').split(' ').filter(part => part);
        const value = parts.length > 1 ? parts[0][0] + parts[parts.length - 1][0] : (parts[0] || '?').slice(0, 2);
        return value.padEnd(2, '?').toUpperCase();
    }

    function addMessage(message) {
        const row = element('div', 'd-flex gap-2 mb-3');
        const avatar = element('img', 'avatar');
        avatar.src = '/App/Avatar/' + encodeURIComponent(message.userId);
        avatar.onerror = () => avatar.replaceWith(element('span', 'avatar', initials(message.name)));
        const content = element('div', '');
        const header = element('div', 'small text-body-secondary', message.name + ' · ' + new Date(message.created).toLocaleString());
        const body = element('div', '');
        body.innerHTML = message.html;
        content.append(header, body);
        if (message.hasImage) {
            const image = element('img', 'img-fluid rounded');
            image.style.maxHeight = '300px';
            image.src = '/Communication/Image?channel=' + encodeURIComponent(channel) + '&id=' + encodeURIComponent(message.id);
            content.append(image);
        }
        row.append(avatar, content);
        messages.append(row);
        messages.scrollTop = messages.scrollHeight;
    }

    function renderMembers() {
        memberList.replaceChildren(...members.map(member => {
            const item = element('li', 'list-group-item d-flex align-items-center gap-2');
            item.append(element('i', member.speaking ? 'bi bi-mic-fill text-success' : 'bi bi-mic text-body-secondary'));
            item.append(element('span', '', member.name + (member.connectionId === hub.connectionId ? ' (you)' : '')));
            const peer = peers[member.connectionId];
            if (peer) item.append(element('small', 'ms-auto text-body-secondary peer-state', peer.connectionState));
            item.dataset.speaking = member.speaking;
            return item;
        }));
    }

    function peerFor(id) {
        if (peers[id]) return peers[id];
        const peer = new RTCPeerConnection({ iceServers });
        stream.getTracks().forEach(track => peer.addTrack(track, stream));
        peer.onicecandidate = event => event.candidate && hub.invoke('Signal', id, 'candidate', JSON.stringify(event.candidate)).catch(showError);
        peer.ontrack = event => {
            peer.audio = new Audio();
            peer.audio.srcObject = event.streams[0];
            peer.audio.play().catch(showError);
        };
        peer.onconnectionstatechange = renderMembers;
        return peers[id] = peer;
    }

    function closePeer(id) {
        peers[id].close();
        if (peers[id].audio) peers[id].audio.srcObject = null;
        delete peers[id];
    }

    async function updateVoice(list) {
        members = list;
        if (stream) {
            const ids = members.map(member => member.connectionId);
            Object.keys(peers).filter(id => !ids.includes(id)).forEach(closePeer);
            for (const id of ids) {
                if (id <= hub.connectionId || peers[id]) continue;
                const peer = peerFor(id);
                await peer.setLocalDescription();
                await hub.invoke('Signal', id, 'offer', JSON.stringify(peer.localDescription));
            }
        }
        renderMembers();
    }

    async function handleSignal(from, kind, data) {
        if (!stream) return;
        const peer = peerFor(from);
        const value = JSON.parse(data);
        if (kind === 'offer') {
            await peer.setRemoteDescription(value);
            await peer.setLocalDescription();
            await hub.invoke('Signal', from, 'answer', JSON.stringify(peer.localDescription));
        } else if (kind === 'answer') {
            await peer.setRemoteDescription(value);
        } else {
            await peer.addIceCandidate(value);
        }
    }

    function startMeter() {
        const context = new AudioContext();
        const analyser = context.createAnalyser();
        context.createMediaStreamSource(stream).connect(analyser);
        const samples = new Uint8Array(analyser.fftSize);
        let speaking = false;
        const timer = setInterval(() => {
            analyser.getByteTimeDomainData(samples);
            const level = Math.max(...samples.map(sample => Math.abs(sample - 128)));
            if ((level > 10) !== speaking) {
                speaking = !speaking;
                hub.invoke('Speaking', speaking).catch(showError);
            }
        }, 200);
        meter = () => { clearInterval(timer); context.close(); };
    }

    async function joinVoice() {
        showError('');
        stream = await navigator.mediaDevices.getUserMedia({ audio: true });
        const response = await fetch('/Communication/Ice');
        if (response.ok) iceServers = await response.json();
        else showError(await response.text());
        startMeter();
        joinButton.classList.add('d-none');
        leaveButton.classList.remove('d-none');
        await hub.invoke('JoinVoice');
    }

    async function leaveVoice() {
        meter();
        await hub.invoke('LeaveVoice');
        stream.getTracks().forEach(track => track.stop());
        stream = null;
        Object.keys(peers).forEach(closePeer);
        joinButton.classList.remove('d-none');
        leaveButton.classList.add('d-none');
        renderMembers();
    }

    hub.on('Message', addMessage);
    hub.on('VoiceMembers', list => updateVoice(list).catch(showError));
    hub.on('Signal', (from, kind, data) => signals = signals.then(() => handleSignal(from, kind, data)).catch(showError));
    hub.onclose(() => showError('Connection lost. Reload the page.'));

    document.getElementById('send-form').addEventListener('submit', event => {
        event.preventDefault();
        const input = document.getElementById('send-body');
        hub.invoke('Send', input.value).then(() => { input.value = ''; showError(''); }, showError);
    });

    document.getElementById('image-form').addEventListener('submit', async event => {
        event.preventDefault();
        const form = event.target;
        const response = await fetch(form.action, { method: 'POST', body: new FormData(form) });
        if (response.ok) { form.reset(); showError(''); }
        else showError(await response.text() || response.statusText);
    });

    // Disabled while joining, so a double click can't open a second microphone stream.
    joinButton.addEventListener('click', () => {
        joinButton.disabled = true;
        joinVoice().catch(showError).finally(() => joinButton.disabled = false);
    });
    leaveButton.addEventListener('click', () => leaveVoice().catch(showError));

    hub.start()
        .then(() => hub.invoke('Enter', channel))
        .then(state => { state.messages.forEach(addMessage); return updateVoice(state.voice); })
        .catch(showError);
})();
