(() => {
  const $ = id => document.getElementById(id);
  const root = $('conference');
  const peers = new Map();
  let connection, iceServers = [], members = [], mic = null, camera = null, screen = null;
  let muted = true, cameraOn = false, sharing = false, speaker = '';
  let signals = Promise.resolve();

  const show = (id, text) => { $(id).textContent = text || ''; $(id).hidden = !text; };
  const fail = e => show('conferenceError', String(e?.message ?? e).replace(/^.*HubException: /, ''));
  const run = f => async (...args) => { try { await f(...args); } catch (e) { fail(e); } };
  const tracks = () => [mic, camera, screen];
  const replace = (i, track) => { for (const p of peers.values()) p.pc.getTransceivers()[i]?.sender.replaceTrack(track); };
  const signal = (target, kind, data) => connection.invoke('Signal', target, kind, JSON.stringify(data));
  const publish = () => connection.invoke('Update', muted, cameraOn, sharing);

  function button(id, pressed, label, icon, cls) {
    const b = $(id);
    b.setAttribute('aria-pressed', pressed);
    b.setAttribute('aria-label', label);
    b.title = label;
    b.querySelector('i').className = 'bi ' + icon;
    if (cls) b.className = 'btn ' + cls;
  }

  function peer(id) {
    let p = peers.get(id);
    if (p) return p;
    const pc = new RTCPeerConnection({ iceServers });
    const tile = document.createElement('div');
    const video = document.createElement('video');
    const audio = document.createElement('audio');
    const label = document.createElement('span');
    tile.className = 'conference-tile';
    video.autoplay = video.playsInline = audio.autoplay = true;
    tile.append(video, audio, label);
    $('videoGrid').append(tile);
    p = { pc, tile, video, audio, label, streams: [] };
    if (speaker) audio.setSinkId(speaker).catch(fail);
    pc.onicecandidate = e => e.candidate && signal(id, 'candidate', e.candidate);
    pc.ontrack = e => {
      const i = pc.getTransceivers().indexOf(e.transceiver);
      p.streams[i] = new MediaStream([e.track]);
      if (i < 2) [audio, video][i].srcObject = p.streams[i];
      else render(members);
    };
    peers.set(id, p);
    return p;
  }

  async function call(id) {
    const pc = peer(id).pc;
    for (const track of tracks()) pc.addTransceiver(track ?? 'video');
    await pc.setLocalDescription();
    await signal(id, 'offer', pc.localDescription);
  }

  async function onSignal(from, kind, data) {
    const pc = peer(from).pc;
    const value = JSON.parse(data);
    if (kind === 'candidate') return pc.addIceCandidate(value);
    await pc.setRemoteDescription(value);
    if (kind !== 'offer') return;
    const current = tracks();
    await Promise.all(pc.getTransceivers().map((t, i) => { t.direction = 'sendrecv'; return t.sender.replaceTrack(current[i]); }));
    await pc.setLocalDescription();
    await signal(from, 'answer', pc.localDescription);
  }

  function render(list) {
    members = list;
    const me = connection.connectionId;
    $('participantCount').textContent = list.length;
    $('participantList').replaceChildren(...list.map(m => {
      const li = document.createElement('li');
      li.textContent = m.name + (m.connectionId === me ? ' (you)' : '');
      if (m.muted) li.insertAdjacentHTML('beforeend', ' <i class="bi bi-mic-mute" title="Muted"></i>');
      if (m.cameraOn) li.insertAdjacentHTML('beforeend', ' <i class="bi bi-camera-video" title="Camera on"></i>');
      if (m.sharingScreen) li.insertAdjacentHTML('beforeend', ' <i class="bi bi-display" title="Sharing screen"></i>');
      return li;
    }));
    for (const [id, p] of peers)
      if (!list.some(m => m.connectionId === id)) { p.pc.close(); p.tile.remove(); peers.delete(id); }
    for (const m of list.filter(m => m.connectionId !== me)) {
      const p = peer(m.connectionId);
      p.label.textContent = m.name;
      p.video.hidden = !m.cameraOn;
    }
    const sharer = list.find(m => m.sharingScreen);
    const mine = sharer?.connectionId === me;
    $('featuredScreen').hidden = !sharer;
    $('featuredTitle').textContent = sharer ? 'Screen sharing: ' + (mine ? 'you' : sharer.name) : 'Screen sharing';
    $('localScreen').hidden = !mine;
    $('remoteScreen').hidden = !sharer || mine;
    const stream = sharer && !mine ? peers.get(sharer.connectionId).streams[2] ?? null : null;
    if ($('remoteScreen').srcObject !== stream) $('remoteScreen').srcObject = stream;
  }

  async function listDevices() {
    const devices = await navigator.mediaDevices.enumerateDevices();
    for (const [id, kind] of [['conferenceMicrophone', 'audioinput'], ['conferenceSpeaker', 'audiooutput'], ['conferenceCamera', 'videoinput']]) {
      const select = $(id), value = select.value;
      select.replaceChildren(...devices.filter(d => d.kind === kind)
        .map((d, i) => new Option(d.label || kind + ' ' + (i + 1), d.deviceId)));
      if (value) select.value = value;
    }
  }

  const getTrack = async (kind, deviceId) =>
    (await navigator.mediaDevices.getUserMedia({ [kind]: deviceId ? { deviceId: { exact: deviceId } } : true })).getTracks()[0];

  async function stopScreen() {
    screen?.stop();
    screen = null;
    sharing = false;
    replace(2, null);
    $('localScreen').srcObject = null;
    button('toggleScreen', false, 'Share screen', 'bi-display');
    await publish();
  }

  function stopAll() {
    for (const track of tracks()) track?.stop();
    mic = camera = screen = null;
    for (const p of peers.values()) p.pc.close();
    return connection?.stop();
  }

  $('copyLink').onclick = run(async () => {
    $('inviteLink').select();
    if (navigator.clipboard) await navigator.clipboard.writeText($('inviteLink').value);
    else document.execCommand('copy');
    show('conferenceStatus', 'Invitation link copied.');
  });

  $('joinConference').onclick = run(async () => {
    const join = $('joinConference');
    join.disabled = true;
    show('conferenceError');
    show('conferenceStatus', 'Joining…');
    try {
      mic = await getTrack('audio');
      mic.enabled = false;
      const response = await fetch(root.dataset.iceUrl);
      const status = response.ok ? '' : await response.text();
      if (response.ok) iceServers = await response.json();
      connection = new signalR.HubConnectionBuilder().withUrl('/hubs/videoconference').build();
      connection.on('Members', render);
      connection.on('Signal', (from, kind, data) => { signals = signals.then(() => onSignal(from, kind, data)).catch(fail); });
      connection.on('StopSharing', run(stopScreen));
      await connection.start();
      const list = await connection.invoke('Join', root.dataset.id, $('guestName')?.value ?? '');
      show('conferenceStatus', status);
      $('joinPanel').hidden = true;
      $('conferenceSession').hidden = false;
      render(list);
      await listDevices();
      await Promise.all(list.filter(m => m.connectionId !== connection.connectionId).map(m => call(m.connectionId)));
    } catch (e) {
      join.disabled = false;
      show('conferenceStatus');
      await stopAll();
      throw e;
    }
  });

  $('toggleMute').onclick = run(async () => {
    muted = !muted;
    mic.enabled = !muted;
    button('toggleMute', muted, muted ? 'Unmute' : 'Mute', muted ? 'bi-mic-mute-fill' : 'bi-mic-fill', muted ? 'btn-danger' : 'btn-outline-light');
    await publish();
  });

  $('toggleCamera').onclick = run(async () => {
    if (cameraOn) camera.stop();
    camera = cameraOn ? null : await getTrack('video', $('conferenceCamera').value);
    cameraOn = !!camera;
    replace(1, camera);
    $('localVideo').srcObject = camera && new MediaStream([camera]);
    button('toggleCamera', cameraOn, cameraOn ? 'Turn camera off' : 'Turn camera on', cameraOn ? 'bi-camera-video-fill' : 'bi-camera-video-off');
    await publish();
  });

  $('toggleScreen').onclick = run(async () => {
    if (sharing) return stopScreen();
    screen = (await navigator.mediaDevices.getDisplayMedia({ video: true })).getVideoTracks()[0];
    screen.onended = run(stopScreen);
    sharing = true;
    replace(2, screen);
    $('localScreen').srcObject = new MediaStream([screen]);
    button('toggleScreen', true, 'Stop sharing', 'bi-display-fill');
    await connection.invoke('ShareScreen', muted, cameraOn);
  });

  $('leaveConference').onclick = run(async () => {
    await connection.invoke('Leave');
    await stopAll();
    peers.clear();
    $('conferenceSession').hidden = true;
    for (const el of $('joinPanel').children) el.hidden = el.id !== 'returnToDashboard';
    $('joinPanel').hidden = false;
    show('conferenceStatus', 'You left the conference.');
  });

  $('conferenceMicrophone').onchange = run(async e => {
    const track = await getTrack('audio', e.target.value);
    track.enabled = !muted;
    mic.stop();
    mic = track;
    replace(0, mic);
  });

  $('conferenceCamera').onchange = run(async e => {
    if (!cameraOn) return;
    camera.stop();
    camera = await getTrack('video', e.target.value);
    replace(1, camera);
    $('localVideo').srcObject = new MediaStream([camera]);
  });

  $('conferenceSpeaker').onchange = run(async e => {
    speaker = e.target.value;
    for (const p of peers.values()) await p.audio.setSinkId(speaker);
  });

  if (!('setSinkId' in HTMLMediaElement.prototype)) $('conferenceSpeaker').closest('label').hidden = true;
  navigator.mediaDevices?.addEventListener('devicechange', run(listDevices));
})();
