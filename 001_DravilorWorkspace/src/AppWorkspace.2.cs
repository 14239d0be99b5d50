using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public class AppWorkspace : EntityBase
    {
        public string Name { get; set; } = string.Empty;

        public string Users { get; set; } = string.Empty;

        public string Groups { get; set; } = string.Empty;

        public string[] GetGroups()
        {
            return Groups.Split(',');
        }

        public void SetGroups(IEnumerable<string> value)
        {
            Groups = string.Join(',', value);
        }

        public string[] GetUsers()
        {
            return Users.Split(',');
        }

        public void SetUsers(IEnumerable<string> value)
        {
            Users = string.Join(',', value);
        }

        public string GetFullPath(string relPath)
        {
            if (string.IsNullOrEmpty(relPath)) return Path.Combine(AppInit.AppDataPath, ID);
            else return Path.Combine(AppInit.AppDataPath, ID, relPath);
        }

        public void CreateDirectory(string relPath)
        {
            Directory.CreateDirectory(GetFullPath(relPath));
        }

        public DirectoryContent GetDirectoryContent(string relPath)
        {
            var fulldir = GetFullPath(relPath);
            var result = new DirectoryContent();
            result.Dir = relPath;
            if (result.Dir == null) result.Dir = "";

            var directories = Directory.GetDirectories(fulldir, "*", SearchOption.TopDirectoryOnly);
            foreach (var directory in directories) 
            {
                result.Directories.Add(Path.GetFileName(directory));
            }

            var files = Directory.GetFiles(fulldir, "*", SearchOption.TopDirectoryOnly);
            foreach (var file in files) 
            {
                var ext = Path.GetExtension(file).ToLower().TrimStart('.');
                if(ext == "xwsthumb") continue;

                var finfo = new DirectoryFile();

                var fi = new FileInfo(file);

                finfo.Name = fi.Name;
                finfo.Size = fi.Length;
                finfo.LastWriteTime = fi.LastWriteTime;

                result.Files.Add(finfo);
            }

            result.Directories.Sort((a, b) => { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); });
            result.Files.Sort((a, b) => { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });

            return result;
        }

        public List<DirectoryFile> SearchDirectoryFiles(string relPath, string[] extensions)
        {
            var result = new List<DirectoryFile>();
            var fulldir = GetFullPath(relPath);
            var files = Directory.GetFiles(fulldir, "*.*", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLower().Trim('.');
                if(extensions.Contains(ext))
                {
                    var finfo = new DirectoryFile();
                    var fi = new FileInfo(file);
                    finfo.Name = fi.Name;
                    finfo.Size = fi.Length;
                    finfo.LastWriteTime = fi.LastWriteTime;
                    result.Add(finfo);
                }
            }
            result.Sort((a, b) => { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            return result;
        }
    }

    [Serializable]
    public class DirectoryContent
    {
        public string Dir { get; set; } = string.Empty;
        public List<string> Directories { get; set; } = new List<string>();
        public List<DirectoryFile> Files { get; set; } = new List<DirectoryFile>();
    }

    [Serializable]
    public class DirectoryFile
    {
        public string Name { get; set; } = string.Empty;
        public long Size { get; set; } = 0;
        public DateTime LastWriteTime { get; set; } = DateTime.MinValue;
    }
}
