/*
 * Serves the signed-in web pages: workspace list, overview, account settings, avatar images and
 * the user's shared files. All of them sit behind LoginRequired and are keyed by the user ID in
 * the session. Workspaces and Overview share AccessibleWorkspaces, which picks the workspaces that
 * name the user or any group in the session. Uploaded avatars are resized and written to a
 * per-user path that Avatar later serves.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.IO;
using Dravilor.Workspace.Models;

namespace Dravilor.Workspace.Controllers;

[LoginRequired]
public class AppController : Controller
{
    public IActionResult Index()
    {
        return RedirectToAction("Overview");
    }

    public IActionResult Workspaces()
    {
        string userID = SessionManagement.GetUserID(HttpContext);
        string[] groups = SessionManagement.GetUserGroups(HttpContext);
        return View(AccessibleWorkspaces(userID, groups));
    }

    public IActionResult Overview()
    {
        string userID = SessionManagement.GetUserID(HttpContext);
        string[] groups = SessionManagement.GetUserGroups(HttpContext);
        var workspaces = AccessibleWorkspaces(userID, groups);
        // Shows only the groups listed in the session, sorted by name.
        var allGroups = MasterDatabase.Instance.Groups.All()
            .Where(g => groups.Contains(g.ID))
            .OrderBy(g => g.Name)
            .ToList();
        return View(new AppOverviewViewModel(workspaces, allGroups));
    }

    /// <summary>
    /// Direct user membership is checked first, and group overlap only when the user is not listed.
    /// Each workspace is therefore added at most once.
    /// </summary>
    private static List<AppWorkspace> AccessibleWorkspaces(string userID, string[] groups)
    {
        var res = new List<AppWorkspace>();
        foreach (var workspace in MasterDatabase.Instance.Workspaces.All())
        {
            if(workspace.GetUsers().Contains(userID))
                res.Add(workspace);
            else if (workspace.GetGroups().Any(g => groups.Contains(g)))
                res.Add(workspace);
        }
        return res;
    }

    public IActionResult Account()
    {
        var usr = MasterDatabase.Instance.Users.Find(SessionManagement.GetUserID(HttpContext));
        return View(usr);
    }

    [HttpGet]
    public IActionResult Avatar(string id)
    {
        // Unknown IDs get 404 before any path is built from them.
        if (MasterDatabase.Instance.Users.Find(id) == null)
            return NotFound();

        // Serves the stored file as PNG, and answers 404 when the user exists but has never
        // uploaded an avatar.
        var path = Avatars.PathFor(id);
        return System.IO.File.Exists(path) ? PhysicalFile(path, "image/png") : NotFound();
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> UploadAvatar(IFormFile image)
    {
        // Rejects empty files and anything over 8 * 1024 * 1024 = 8,388,608 bytes before decoding.
        if (image == null || image.Length == 0 || image.Length > 8 * 1024 * 1024)
            return BadRequest("Choose an image smaller than 8 MB.");

        await using var input = image.OpenReadStream();
        // A null result is reported to the user as an invalid image or one whose dimensions exceed
        // 4096 pixels.
        var bytes = await Images.Resize(input, 256, true);
        if (bytes == null)
            return BadRequest("Invalid image or dimensions exceed 4096 pixels.");

        var path = Avatars.PathFor(SessionManagement.GetUserID(HttpContext));
        // The avatar folder may not exist yet, and CreateDirectory makes it if needed.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await System.IO.File.WriteAllBytesAsync(path, bytes);
        return RedirectToAction("Account");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult SaveAccount(string name, string email, string password, string password2)
    {
        var usr = MasterDatabase.Instance.Users.Find(SessionManagement.GetUserID(HttpContext));
        usr.Name = name;
        usr.EMail = email ?? string.Empty;
        // The password changes only when both fields match and are non-empty. Otherwise the old
        // hash stays, while the name and email are still saved.
        if (!string.IsNullOrEmpty(password) && password == password2)
            usr.PwdHash = SessionManagement.ToSha512(password);
        MasterDatabase.Instance.Users.Update(usr);
        return RedirectToAction("Overview", "App");
    }

    public IActionResult Sharings()
    {
        // Single quotes in the ID are doubled so the value stays inside the quoted filter string.
        var sharings = MasterDatabase.Instance.SharedFiles.Where("[UserID]='"+(SessionManagement.GetUserID(HttpContext) ?? "").Replace("'", "''")+"'");
        return View(sharings);
    }
    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult DeleteSharing(string id)
    {
        var file = MasterDatabase.Instance.SharedFiles.Find(id);
        // Unknown IDs and sharings owned by other users redirect without deleting anything.
        if(file == null || file.UserID != SessionManagement.GetUserID(HttpContext))
            return RedirectToAction("Sharings", "App");
        MasterDatabase.Instance.SharedFiles.Delete(id);
        return RedirectToAction("Sharings", "App");
    }
}
