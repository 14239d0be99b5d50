using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace.Controllers
{
    public class BackupController : Controller
    {
        private static Dictionary<string,string> _tokens = new Dictionary<string,string>();

        public IActionResult Login(string usr, string pwd, string key)
        {
            if(key != AppConfig.Instance.ApiKey)
            {
                return StatusCode(403);
            }

            AppUser user = MasterDatabase.Instance.Users.Find(usr);
            if (user == null)
                return StatusCode(403);

            if (user.PwdHash != pwd.ToSha512())
                return StatusCode(403);

            if (!user.GetGroups().Contains("admins"))
                return StatusCode(403);

            string token = IDGenerator.GenerateStrongGUID();
            lock (_tokens)
            {
                _tokens.Add(token, usr);
            }

            var act = new
            {
                token,
            };
            return Json(act);
        }

        public IActionResult FileList(string token)
        {
            lock(_tokens)
            {
                if(!_tokens.ContainsKey(token))
                    return StatusCode(403);
            }

            string rootdir = AppInit.AppDataPath;
            List<object> files = new List<object>();
            List<string> dirs = new List<string>();

            foreach (var d in Directory.GetDirectories(rootdir, "*", SearchOption.AllDirectories))
            {
                dirs.Add(d.Substring(rootdir.Length + 1));
            }

            foreach (var f in Directory.GetFiles(rootdir, "*", SearchOption.AllDirectories))
            {
                string ext = System.IO.Path.GetExtension(f).ToLower().TrimStart('.');
                if (ext == "xwsthumb") continue;

                FileInfo fi = new FileInfo(f);

                var file = new
                {
                    name = f.Substring(rootdir.Length + 1),
                    size = fi.Length,
                    date = fi.LastWriteTimeUtc.Ticks
                };

                files.Add(file);
            }

            var result = new
            {
                directories = dirs,
                files
            };

            return Json(result);
        }

        public IActionResult Download(string token, string file)
        {
            lock (_tokens)
            {
                if (!_tokens.ContainsKey(token))
                    return StatusCode(403);
            }

            string filename = System.IO.Path.GetFileName(file);
            string rootdir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(AppInit.AppDataPath) ? "." : AppInit.AppDataPath);
            string fullpath = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootdir, file));
            string relative = System.IO.Path.GetRelativePath(rootdir, fullpath);
            if (relative == ".." ||
                relative.StartsWith(".." + System.IO.Path.DirectorySeparatorChar) ||
                System.IO.Path.IsPathRooted(relative))
            {
                return StatusCode(400);
            }
            var fStream = new FileStream(fullpath, FileMode.Open,
                                         FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            return File(fStream, "application/octet-stream", filename);
        }

        public IActionResult Logout(string token)
        {
            lock (_tokens)
            {
                if (_tokens.ContainsKey(token))
                {
                    _tokens.Remove(token);
                }
            }

            return StatusCode(200);
        }
    }
}
