/*
 * Stores activity entries per workspace, each in its own database file named after the workspace
 * ID in App_Data. GetInstance caches one AppLog per ID under a lock, so concurrent callers share
 * one instance and each file is opened once; cached instances are never removed. AddLog stamps an
 * entry with local time and inserts it into that workspace's Logs set.
 */
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public class AppLog : DatabaseBase
    {
        private static Dictionary<string, AppLog> _instances = new Dictionary<string, AppLog>();

        public DatabaseEntitySet<AppLogEntry> Logs { get; set; } = new DatabaseEntitySet<AppLogEntry>();

        public static AppLog GetInstance(string workspaceID)
        {
            lock (_instances)
            {
                if (!_instances.ContainsKey(workspaceID))
                {
                    _instances.Add(workspaceID, new AppLog(Path.Combine(AppInit.AppDataPath, $"{workspaceID}.log")));
                }
                return _instances[workspaceID];
            }
        }

        public AppLog(string filepath) : base(filepath)
        {
        }

        /// <summary>
        /// Nothing is seeded, so a new log starts empty.
        /// </summary>
        public override void Seed()
        {
        }

        public static void AddLog(string workspace, string user, string action, string subject)
        {
            AppLogEntry entry = new AppLogEntry();
            entry.User = user;
            entry.Action = action;
            entry.Subject = subject;
            entry.Time = DateTime.Now;
            GetInstance(workspace).Logs.Insert(entry);
        }
    }

    public class AppLogEntry : EntityBase
    {
        public AppLogEntry() : base()
        {
        }

        public DateTime Time { get; set; } = DateTime.Now;
        public string Action { get; set; } = String.Empty;
        public string Subject { get; set; } = String.Empty;
        public string User { get; set; } = string.Empty;
    }
}
