/*
 * SignalR hub that lets browsers join a room held in VideoConferences, publish mute, camera and
 * screen-share state, and relay WebRTC signalling to one peer. Each connection keeps its room in
 * Context.Items, and every state change rebroadcasts the full member list as a Members message.
 */
using Microsoft.AspNetCore.SignalR;

namespace Dravilor.Workspace
{
	/// <summary>Event-based peer-to-peer video conference hub.</summary>
	public sealed class VideoConferenceHub : Hub
	{
		private readonly VideoConferences _conferences;

		/// <summary>Initializes the hub.</summary>
		public VideoConferenceHub(VideoConferences conferences)
		{
			_conferences = conferences;
		}

		/// <summary>The room attached to this connection.</summary>
		private string Room()
		{
			// The room from Items is accepted only if the registry still lists this connection in
			// it, so calls after leaving fail.
			if (Context.Items.TryGetValue("room", out var value) && value is string room &&
				_conferences.Contains(room, Context.ConnectionId))
				return room;
			throw new HubException("Join a conference first.");
		}

		/// <summary>Joins a conference room and returns existing members.</summary>
		public async Task<IReadOnlyList<ConferenceMember>> Join(string id, string name)
		{
			// Room IDs from VideoConferences.Create are exactly 64 hex characters, so anything
			// else is rejected without touching the registry.
			if (id is not { Length: 64 } || !id.All(Uri.IsHexDigit))
				throw new HubException("Conference not found.");
			var http = Context.GetHttpContext() ?? throw new HubException("Missing HTTP context.");
			if (http.IsLoggedIn())
				name = http.GetUserName();
			if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80)
				throw new HubException("Enter a name (up to 80 characters).");
			// New members start muted with camera and sharing off; null means a missing or expired
			// room, or a connection already in a conference.
			var members = _conferences.Join(id, new ConferenceMember(Context.ConnectionId, name.Trim(),
				Muted: true, CameraOn: false, SharingScreen: false)) ??
				throw new HubException("Conference not found or already joined.");
			Context.Items["room"] = id;
			// If adding to the group fails, the registry entry and Items key are undone so the
			// connection is not left half joined.
			try { await Groups.AddToGroupAsync(Context.ConnectionId, id); }
			catch { _conferences.Leave(Context.ConnectionId); Context.Items.Remove("room"); throw; }
			// Peers get the new list by message, while the joiner gets it as the return value.
			await Clients.GroupExcept(id, Context.ConnectionId).SendAsync("Members", _conferences.Members(id));
			return members;
		}

		/// <summary>Updates publication state for this participant.</summary>
		public async Task Update(bool muted, bool cameraOn, bool sharingScreen)
		{
			var room = Room();
			var (joined, _) = _conferences.Update(room, Context.ConnectionId, muted, cameraOn, sharingScreen);
			if (!joined)
				throw new HubException("Conference no longer exists.");
			await Clients.Group(room).SendAsync("Members", _conferences.Members(room));
		}

		/// <summary>Atomically upgrades publication and makes the sole sharing participant visible.</summary>
		public async Task ShareScreen(bool muted, bool cameraOn)
		{
			var room = Room();
			var (joined, previous) = _conferences.Update(room, Context.ConnectionId, muted, cameraOn,
				sharingScreen: true, takeOver: true);
			if (!joined)
				throw new HubException("Conference no longer exists.");
			// The displaced sharer is told directly to stop before everyone gets the new list.
			if (previous is not null)
				await Clients.Client(previous).SendAsync("StopSharing");
			await Clients.Group(room).SendAsync("Members", _conferences.Members(room));
		}

		/// <summary>Relays offers, answers and ICE candidates to one peer only.</summary>
		public async Task Signal(string target, string kind, string data)
		{
			var room = Room();
			// The target must be in the caller's own room, kind must be offer, answer or
			// candidate, and data must be at most 32768 characters.
			if (!_conferences.Contains(room, target) ||
				(kind is not ("offer" or "answer" or "candidate")) || data is null || data.Length > 32 * 1024)
				throw new HubException("Invalid conference signal.");
			await Clients.Client(target).SendAsync("Signal", Context.ConnectionId, kind, data);
		}

		/// <summary>Leaves and notifies peers exactly once.</summary>
		public async Task Leave()
		{
			// The registry returns null once the connection is gone, so an explicit Leave followed
			// by the disconnect handler notifies peers only once.
			var room = _conferences.Leave(Context.ConnectionId);
			if (room is null)
				return;
			Context.Items.Remove("room");
			await Groups.RemoveFromGroupAsync(Context.ConnectionId, room);
			await Clients.Group(room).SendAsync("Members", _conferences.Members(room));
		}

		/// <summary>Handles normal and abnormal disconnections.</summary>
		public override async Task OnDisconnectedAsync(Exception exception)
		{
			await Leave();
			await base.OnDisconnectedAsync(exception);
		}
	}
}
