/*
 * Keeps per-file editing leases in memory and runs file work under a per-file gate. Work runs only
 * for a caller whose user id and token still match the lease.
 */
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    /// <summary>One editing lease per project file, held in memory for the whole process.</summary>
    public sealed class ProjectLocks
    {
        public sealed record Lease(string UserId, string UserName, string Token);

        /// <summary>
        /// Both dictionaries are guarded by locking _leases.
        /// </summary>
        private readonly Dictionary<string, Lease> _leases = new(StringComparer.Ordinal);
        private readonly Dictionary<string, object> _gates = new(StringComparer.Ordinal);

        /// <summary>
        /// Uses the full path so relative and absolute spellings share one key. The comparison is
        /// ordinal, so paths that differ only in case are separate keys.
        /// </summary>
        private static string Key(string path) => Path.GetFullPath(path);

        /// <summary>A new lease when the file is free, userId holds it already, or expectedToken names the current lease (take-over); else null and the holder.</summary>
        public Lease? Acquire(string path, string userId, string userName, string? expectedToken, out Lease? holder)
        {
            lock (_leases)
            {
                var key = Key(path);
                // Example: while A holds token T, B gets null unless B passes T, which takes over
                // the lease. If A acquires again, it gets a fresh token, and its old token stops
                // matching.
                if (_leases.TryGetValue(key, out holder) && holder.Token != expectedToken && holder.UserId != userId)
                    return null;
                holder = null;
                var lease = new Lease(userId, userName, IDGenerator.GenerateStrongGUID());
                _leases[key] = lease;
                return lease;
            }
        }

        public void Release(string path, string userId, string? token)
        {
            lock (_leases)
            {
                // Only the holder with the matching token removes the lease; any other call does
                // nothing.
                if (HoldsUnlocked(Key(path), userId, token))
                    _leases.Remove(Key(path));
            }
        }

        public bool Holds(string path, string userId, string? token)
        {
            lock (_leases)
                return HoldsUnlocked(Key(path), userId, token);
        }

        /// <summary>Runs the action only while the lease holds, one action at a time per file.</summary>
        public bool Run(string path, string userId, string? token, Action action)
        {
            var key = Key(path);
            object gate;
            lock (_leases)
            {
                // The gate is created under the _leases lock, so concurrent callers for one path
                // share a single gate object.
                if (!_gates.TryGetValue(key, out gate!))
                    _gates[key] = gate = new object();
            }
            lock (gate)
            {
                if (!Holds(path, userId, token))
                    return false;
                action();
                return true;
            }
        }

        public bool IsLocked(string path)
        {
            lock (_leases)
                return _leases.ContainsKey(Key(path));
        }

        public bool IsLockedWithin(string directory)
        {
            // The trailing separator keeps a lease under /a/bc from counting as within /a/b.
            var prefix = Path.TrimEndingDirectorySeparator(Key(directory)) + Path.DirectorySeparatorChar;
            lock (_leases)
                return _leases.Keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal));
        }

        private bool HoldsUnlocked(string key, string userId, string? token) =>
            !string.IsNullOrEmpty(token) && _leases.TryGetValue(key, out var lease) && lease.Token == token && lease.UserId == userId;
    }
}
