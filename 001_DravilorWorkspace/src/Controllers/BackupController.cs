/*
 * Provides a token-based interface for backing up the app data folder. Login requires the
 * configured API key, a correct password and membership in the admins group, and then issues a
 * random token. FileList and Download accept only a token issued this way, and Logout discards it.
 * Tokens live in a static dictionary, guarded by locks, that all requests share and that is
 * emptied on restart.
 */
using Microsoft.AspNetCore.Mvc;

namespace Dravilor.Workspace.Controllers;

public class BackupController : Controller
{
    private static readonly Dictionary<string, string> _tokens = new();

    public IActionResult Login(string usr, string pwd, string key)
    {
        if (key != AppConfig.Instance.ApiKey)
            return StatusCode(403);
        var user = MasterDatabase.Instance.Users.Find(usr);
        if (user == null)
            return StatusCode(403);
        if (user.PwdHash != SessionManagement.ToSha512(pwd))
            return StatusCode(403);
        if (!user.GetGroups().Contains("admins"))
            return StatusCode(403);
        var token = DBCore.IDGenerator.GenerateStrongGUID();
        lock (_tokens)
        {
            // Stores the token together with the user name, although only the presence of the
            // token is checked later.
            _tokens.Add(token, usr);
        }
        
        return Json(new { token });
    }

    public IActionResult FileList(string token)
    {
        lock (_tokens)
        {
            if (!_tokens.ContainsKey(token))
                return StatusCode(403);
        }
        var dataPath = AppInit.AppDataPath;
        var files = new List<object>();
        var dirs = new List<string>();
        foreach(var directory in Directory.GetDirectories(dataPath, "*", SearchOption.AllDirectories)) {
            // Makes each path relative by cutting off the data path and the separator that follows
            // it.
            dirs.Add(directory.Substring(dataPath.Length+1));
        }
        foreach(var file in Directory.GetFiles(dataPath, "*", SearchOption.AllDirectories)) {
            var ext = Path.GetExtension(file).ToLower().TrimStart('.');
            // Thumbnail files with extension xwsthumb are left out of the listing.
            if(ext == "xwsthumb")
                continue;
            var info = new FileInfo(file);
            files.Add(new { name = file.Substring(dataPath.Length+1), size = info.Length, modified = info.LastWriteTimeUtc.Ticks });
        }
        
        return Json(new { directories = dirs, files });
    }

    public IActionResult Download(string token, string file)
    {
        lock (_tokens)
        {
            if (!_tokens.ContainsKey(token))
                return StatusCode(403);
        }

        var fileName = Path.GetFileName(file);
        // An empty data path falls back to the current directory.
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(AppInit.AppDataPath) ? "." : AppInit.AppDataPath);
        var filePath = Path.GetFullPath(Path.Combine(basePath, file));
        // The prefix ends in a separator so that a sibling folder whose name starts the same way
        // is refused. For example, base /data does not admit /data2/x, since it must start with
        // /data/.
        var basePrefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(basePrefix, StringComparison.Ordinal))
            return StatusCode(403);
        var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
        return File(fs, "application/octet-stream", fileName);
    }

    public IActionResult Logout(string token)
    {
        lock (_tokens)
        {
            if (_tokens.ContainsKey(token))
                _tokens.Remove(token);
        }
        return StatusCode(200);
    }
}
