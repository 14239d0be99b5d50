using System;
using System.Collections.Generic;
using System.IO;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public class AppLog : DatabaseBase
    {
        private static Dictionary<string, AppLog> _instances = new Dictionary<string, AppLog>();

        public static AppLog GetInstance(string workspaceID)
        {
            lock (_instances)
            {
                if (!_instances.ContainsKey(workspaceID))
                {
                    _instances.Add(workspaceID, new AppLog(Path.Combine(AppInit.AppDataPath, workspaceID + ".log")));
                }
                return _instances[workspaceID];
            }
        }

        public DatabaseEntitySet<AppLogEntry> Logs { get; set; } = new DatabaseEntitySet<AppLogEntry>();

        public AppLog(string filepath) : base(filepath)
        {
        }

        public override void Seed()
        {
           
        }

        public static void AddLog(string workspace, string user, string action, string subject)
        {
            var entry = new AppLogEntry();
            entry.User = user;
            entry.Action = action;
            entry.Subject = subject;
            entry.Time = DateTime.Now;

            GetInstance(workspace).Logs.Insert(entry);
        }
    }

    public class AppLogEntry : EntityBase
    {
        public DateTime Time { get; set; } = DateTime.Now;

        public string Action { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;

        public string User { get; set; } = string.Empty;

        public AppLogEntry() { }
    }
}
