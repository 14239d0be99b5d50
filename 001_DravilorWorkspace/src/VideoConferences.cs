/*
 * In-memory room registry guarded by one lock, with two dictionaries kept in step: rooms map to
 * their members, and each connection maps to its single room. A room lives until its last member
 * leaves or, if nobody joins, until five minutes after creation, when Exists or a later Create
 * removes it.
 */
namespace Dravilor.Workspace
{

  /// <summary>
  /// Immutable; every change stores a new record made with the with expression.
  /// </summary>
  public record ConferenceMember(string ConnectionId, string Name, bool Muted, bool CameraOn, bool SharingScreen);

  /// <summary>Small in-memory video conference registry.</summary>
  public sealed class VideoConferences
  {
    private sealed class Conference
    {
      public Dictionary<string, ConferenceMember> Members { get; } = new(StringComparer.Ordinal);
      public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddMinutes(5);
    }

    private readonly object _sync = new();
    private readonly Dictionary<string, Conference> _rooms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _connections = new(StringComparer.Ordinal);

    /// <summary>Creates a cryptographically random 64-hex room ID.</summary>
    public string Create()
    {
      lock (_sync)
      {
        // Expired empty rooms are swept here; besides Exists, this is the only place that removes
        // rooms nobody joined.
        foreach (var entry in _rooms.Where(entry => entry.Value.Members.Count == 0 &&
            entry.Value.ExpiresAt <= DateTimeOffset.UtcNow).Select(entry => entry.Key).ToArray())
          _rooms.Remove(entry);
        // 32 random bytes give 64 lowercase hex characters, the exact form the hub accepts.
        var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _rooms.Add(id, new Conference());
        return id;
      }
    }

    /// <summary>Whether a conference exists.</summary>
    public bool Exists(string id)
    {
      lock (_sync)
      {
        if (!_rooms.TryGetValue(id, out var conference)) return false;
        if (conference.Members.Count > 0 || conference.ExpiresAt > DateTimeOffset.UtcNow) return true;
        _rooms.Remove(id);
        return false;
      }
    }

    /// <summary>Adds a connection unless it is already present.</summary>
    public IReadOnlyList<ConferenceMember> Join(string id, ConferenceMember member)
    {
      lock (_sync)
      {
        // Exists re-enters the same lock, which Monitor allows, and drops an expired empty room; a
        // connection already in any conference is refused.
        if (!Exists(id) || _connections.ContainsKey(member.ConnectionId)) return null;
        var conference = _rooms[id];
        conference.Members.Add(member.ConnectionId, member);
        _connections.Add(member.ConnectionId, id);
        return conference.Members.Values.ToArray();
      }
    }

    /// <summary>Removes a connection, returning its conference ID if any.</summary>
    public string Leave(string connectionId)
    {
      lock (_sync)
      {
        if (!_connections.Remove(connectionId, out var id)) return null;
        var conference = _rooms[id];
        conference.Members.Remove(connectionId);
        // The room is deleted as soon as it empties, even before expiry, so its ID can no longer
        // be joined.
        if (conference.Members.Count == 0)
          _rooms.Remove(id);
        return id;
      }
    }

    /// <summary>Members of a conference.</summary>
    public IReadOnlyList<ConferenceMember> Members(string id)
    {
      lock (_sync)
        return _rooms.TryGetValue(id, out var conference) ? conference.Members.Values.ToArray() : [];
    }

    /// <summary>Connection membership confirmation.</summary>
    public bool Contains(string id, string connectionId)
    {
      lock (_sync)
        return _connections.TryGetValue(connectionId, out var current) && current == id;
    }

    /// <summary>Atomic publication update; returns joined flag and stopped sharer.</summary>
    public (bool Joined, string StoppedConnection) Update(string id, string connectionId, bool muted, bool cameraOn,
      bool sharingScreen, bool takeOver = false)
    {
      lock (_sync)
      {
        if (!_rooms.TryGetValue(id, out var conference) ||
          !conference.Members.TryGetValue(connectionId, out var member))
          return (false, null);
        // With takeOver, the first other member marked as sharing is demoted and its ID is
        // returned so the caller can tell it to stop.
        var previous = takeOver ? conference.Members.Values.FirstOrDefault(other => other.SharingScreen &&
            other.ConnectionId != connectionId) : null;
        if (previous is not null)
          conference.Members[previous.ConnectionId] = previous with { SharingScreen = false };
        // A plain update can keep or end sharing but not start it: a non-sharing member sending
        // sharingScreen true without takeOver stays false.
        conference.Members[connectionId] = member with
        {
          Muted = muted,
          CameraOn = cameraOn,
          SharingScreen = sharingScreen && (member.SharingScreen || takeOver)
        };
        return (true, previous?.ConnectionId);
      }
    }
  }
}
