using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
	/// <summary>Server-side presence for the communication bubble.</summary>
	public sealed class CommunicationPresence
	{
		private readonly object _sync = new object();
		/// <summary>
		/// Keyed by connection ID, so a connection is in at most one channel, and joining again
		/// replaces its earlier channel.
		/// </summary>
		private readonly Dictionary<string, (string Channel, VoiceMember Member)> _members = new(StringComparer.Ordinal);

		/// <summary>Members of one channel.</summary>
		public IReadOnlyList<VoiceMember> Members(string channel)
		{
			lock (_sync)
				return _members.Values.Where(item => item.Channel == channel).Select(item => item.Member).ToArray();
		}

		/// <summary>Member counts by channel.</summary>
		public IReadOnlyDictionary<string, int> ChannelCounts()
		{
			lock (_sync)
				return _members.Values.GroupBy(item => item.Channel, StringComparer.Ordinal)
					.ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
		}

		/// <summary>Whether a connection belongs to a channel.</summary>
		public bool Contains(string channel, string connectionId)
		{
			lock (_sync)
				return _members.TryGetValue(connectionId, out var current) && current.Channel == channel;
		}

		/// <summary>Adds a member.</summary>
		public void Join(string channel, VoiceMember member)
		{
			lock (_sync)
				_members[member.ConnectionId] = (channel, member);
		}

		/// <summary>Removes a connection and returns its channel.</summary>
		public string Leave(string connectionId)
		{
			lock (_sync)
				return _members.Remove(connectionId, out var current) ? current.Channel : null;
		}

		/// <summary>Updates remotely observable speaking state.</summary>
		public bool SetSpeaking(string channel, string connectionId, bool speaking)
		{
			lock (_sync)
			{
				// Returns false for a connection that left or sits in another channel, so callers
				// can skip broadcasting stale state.
				if (!_members.TryGetValue(connectionId, out var current) ||
					current.Channel != channel)
					return false;
				// `with` stores a new member value instead of changing the one already handed out
				// by Members.
				_members[connectionId] = (channel, current.Member with { Speaking = speaking });
				return true;
			}
		}
	}
}
