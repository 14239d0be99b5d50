(() => {
    const hub = new signalR.HubConnectionBuilder().withUrl('/hubs/communication').build();
    const show = (channel, count) => document.querySelectorAll('[data-voice-channel="' + CSS.escape(channel) + '"]')
        .forEach(badge => badge.textContent = count ? count : '');
    hub.on('VoicePresence', show);
    hub.start()
        .then(() => hub.invoke('WatchVoicePresence'))
        .then(counts => Object.entries(counts).forEach(([channel, count]) => show(channel, count)));
})();
