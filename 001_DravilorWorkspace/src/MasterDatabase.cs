using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public class MasterDatabase : DatabaseBase
    {
        public static MasterDatabase Instance { get; set; }
        public DatabaseEntitySetCached<AppUser> Users { get; set; } = new DatabaseEntitySetCached<AppUser>();
        public DatabaseEntitySetCached<AppGroup> Groups { get; set; } = new DatabaseEntitySetCached<AppGroup>();
        public DatabaseEntitySetCached<AppWorkspace> Workspaces { get; set; } = new DatabaseEntitySetCached<AppWorkspace>();
        public DatabaseEntitySet<AppSharedFile> SharedFiles { get; set; } = new DatabaseEntitySet<AppSharedFile>();

        public MasterDatabase(string filepath) : base(filepath)
        {
        }

        public override void Seed()
        {
            var admin = new AppUser();
            admin.ID = "admin";
            admin.Name = "Administrator";
            admin.PwdHash = SessionManagement.ToSha512("password4workspace");
            admin.Groups = "admins,users";
            Users.InsertOrUpdate(admin);

            var group = new AppGroup();
            group.ID = "admins";
            group.Name = "Administrators";
            group.IsAdmin = true;
            Groups.InsertOrUpdate(group);

            group = new AppGroup();
            group.ID = "users";
            group.Name = "Users";
            group.IsAdmin = false;
            Groups.InsertOrUpdate(group);
        }
    }

    public class AppUser : EntityBase
    {
        public string PwdHash { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string EMail { get; set; } = string.Empty;

        public string Groups { get; set; } = "users";

        public string[] GetGroups()
        {
            return Groups.Split(',');
        }

        public void SetGroups(IEnumerable<string> value)
        {
            Groups = string.Join(',', value);
        }
    }

    public class AppGroup : EntityBase
    {
        public string Name { get; set; } = string.Empty;

        public bool IsAdmin { get; set; }
    }

    public class AppSharedFile : EntityBase
    {
        public string UserID { get; set; } = string.Empty;

        public string WorkspaceID { get; set; } = string.Empty;

        public string Directory { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public DateTime Created { get; set; } = DateTime.Now;
    }
}
