/*
 * Serves the administration pages and form posts. GET actions return views, and each POST action,
 * protected by an antiforgery token, edits either the shared AppConfig.Instance or the users,
 * groups and workspaces in MasterDatabase.Instance, then redirects back to the matching list page.
 * Settings change in memory first and are written out by AppConfig.Save. Workspace actions keep a
 * database record and a directory on disk in step. User passwords are stored only as the hash from
 * SessionManagement.ToSha512. Restart stops the host after its response has been sent.
 */
using Microsoft.AspNetCore.Mvc;
using Dravilor.Workspace;

namespace Dravilor.Workspace.Controllers;

/// <summary>
/// The attribute is on the class, so it applies to every action below.
/// </summary>
[AdminRequired]
public class AdminController : Controller
{
    /// <summary>
    /// Only Restart uses this, to stop the host.
    /// </summary>
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<AdminController> _logger;

    public AdminController(IHostApplicationLifetime lifetime, ILogger<AdminController> logger)
    {
        _lifetime = lifetime;
        _logger = logger;
    }

    public IActionResult Index() => View();

    public IActionResult Users() => View();

    public IActionResult Groups() => View();

    public IActionResult Workspaces() => View();

    public IActionResult Config() => View();

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Restart()
    {
        _logger.LogWarning("Application restart requested by administrator {UserId}", SessionManagement.GetUserID(HttpContext));

        // Send the response after the current request has finished so the browser receives
        // a clear status code instead of a terminated local connection.
        Response.OnCompleted(() =>
        {
            // Exit code 1 makes the process end with a nonzero status instead of the usual zero
            // once the host has stopped.
            Environment.ExitCode = 1;
            _lifetime.StopApplication();
            return Task.CompletedTask;
        });

        // 202 tells the client the stop was accepted but has not happened yet.
        return StatusCode(StatusCodes.Status202Accepted);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult SaveConfig(string appTitle, string smtpUser, string smtpPwd, string smtpHost, int smtpPort, bool smtpSsl, bool twoFactor, string privateKey, string publicKey, string? apiKey,
        int chatMessageLimit, string? turnHost)
    {
        // Both checks run before any setting is assigned, so a rejected post leaves the current
        // configuration unchanged.
        if (chatMessageLimit < 1 || chatMessageLimit > AppConfig.MaxChatMessageLimit)
        {
            return BadRequest("Chat message limit must be between 1 and 1000.");
        }

        // A missing field counts as an empty string, and surrounding spaces are removed before the
        // value is validated and stored.
        turnHost = turnHost?.Trim() ?? string.Empty;
        if (!AppConfig.IsValidTurnHost(turnHost))
        {
            return BadRequest("TURN host must be a DNS name or IPv4 address without a scheme or port.");
        }

        // Kept to detect a lowered limit: going from 500 to 200 trims the stored messages, while
        // going from 200 to 800 does not.
        int previousLimit = AppConfig.Instance.ChatMessageLimit;
        AppConfig.Instance.AppTitle = appTitle;
        AppConfig.Instance.SmtpUser = smtpUser;
        AppConfig.Instance.SmtpPwd = smtpPwd;
        AppConfig.Instance.SmtpHost = smtpHost;
        AppConfig.Instance.SmtpPort = smtpPort;
        AppConfig.Instance.SmtpSsl = smtpSsl;
        AppConfig.Instance.TwoFactorEnabled = twoFactor;
        AppConfig.Instance.RsaPrivateKey = privateKey;
        AppConfig.Instance.RsaPublicKey = publicKey;
        AppConfig.Instance.ApiKey = apiKey;
        AppConfig.Instance.ChatMessageLimit = chatMessageLimit;
        // This is cleared on every save, so no value tied to an earlier TURN host is kept.
        AppConfig.Instance.TurnPublicIp = null;
        AppConfig.Instance.TurnHost = turnHost;
        if (chatMessageLimit < previousLimit)
        {
            MasterDatabase.Instance.TrimMessages();
        }

        AppConfig.Save();
        return RedirectToAction("Config", "Admin");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult RegenerateKeys()
    {
        // The pair's Key becomes the private key and its Value the public key; the new pair
        // replaces the old one and is saved at once.
        var keys = CryptHelper.GenerateKeyPair();
        AppConfig.Instance.RsaPrivateKey = keys.Key;
        AppConfig.Instance.RsaPublicKey = keys.Value;
        AppConfig.Save();
        return RedirectToAction("Config", "Admin");
    }

    public IActionResult EditUser(string id) => View(MasterDatabase.Instance.Users.Find(id));

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult DeleteUser(string id)
    {
        // An administrator cannot delete their own account; that request still redirects as if it
        // had succeeded.
        if (SessionManagement.GetUserID(HttpContext) != id)
        {
            MasterDatabase.Instance.Users.Delete(id);
        }
        return RedirectToAction("Users", "Admin");
    }

    public IActionResult EditWorkspace(string id) => View(MasterDatabase.Instance.Workspaces.Find(id));

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult DeleteWorkspace(string id)
    {
        var workspace = MasterDatabase.Instance.Workspaces.Find(id);
        // An empty relative path gives the workspace root. The root and everything in it are
        // removed before the record is, so if the directory delete throws, the record stays.
        var path = workspace.GetFullPath(string.Empty);
        Directory.Delete(path, true);
        MasterDatabase.Instance.Workspaces.Delete(id);
        return RedirectToAction("Workspaces", "Admin");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult CreateWorkspace(string id, string[] groups)
    {
        var workspace = new AppWorkspace();
        // The stored ID is derived from the entered text by SessionManagement.ToID, while Name
        // keeps the text as typed. InsertOrUpdate replaces any workspace that already has that ID,
        // and the directory is created only after the record is stored.
        workspace.ID = SessionManagement.ToID(id);
        workspace.Name = id;
        workspace.SetGroups(groups);
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(workspace);
        workspace.CreateDirectory(string.Empty);
        return RedirectToAction("Workspaces", "Admin");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult SaveWorkspace(string id, string name, string[] groups)
    {
        var workspace = MasterDatabase.Instance.Workspaces.Find(id);
        // Update finds the row by the ID on the object, so the value written here is the one its
        // WHERE clause matches.
        workspace.ID = SessionManagement.ToID(id);
        workspace.Name = name;
        workspace.SetGroups(groups);
        MasterDatabase.Instance.Workspaces.Update(workspace);
        workspace.CreateDirectory(string.Empty);
        return RedirectToAction("Workspaces", "Admin");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult CreateUser(string id, string name, string email, string password, string[] groups)
    {
        var user = new AppUser();
        // IDs are lowercased on creation, so "Admin" and "admin" map to the same record and
        // InsertOrUpdate overwrites the earlier user.
        user.ID = id.ToLower();
        // A null name or e-mail is stored as an empty string.
        user.Name = name ?? string.Empty;
        user.EMail = email ?? string.Empty;
        user.PwdHash = SessionManagement.ToSha512(password);
        user.SetGroups(groups);
        MasterDatabase.Instance.Users.InsertOrUpdate(user);
        return RedirectToAction("Users", "Admin");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult SaveUser(string id, string name, string email, string password, string[] groups)
    {
        var user = MasterDatabase.Instance.Users.Find(id);
        // Unlike CreateUser, this keeps the id as given and does not lowercase it.
        user.ID = id;
        user.Name = name ?? string.Empty;
        user.EMail = email ?? string.Empty;
        user.SetGroups(groups);
        // A blank password field keeps the existing hash, so the form can change other fields
        // without resetting the password.
        if (!string.IsNullOrEmpty(password))
        {
            user.PwdHash = SessionManagement.ToSha512(password);
        }
        MasterDatabase.Instance.Users.Update(user);
        return RedirectToAction("Users", "Admin");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult CreateGroup(string id, string name)
    {
        var group = new AppGroup();
        group.ID = id;
        group.Name = name;
        // New groups are never admin groups. InsertOrUpdate replaces an existing group with the
        // same ID, so this also resets that group's IsAdmin flag.
        group.IsAdmin = false;
        MasterDatabase.Instance.Groups.InsertOrUpdate(group);
        return RedirectToAction("Groups", "Admin");
    }
}
