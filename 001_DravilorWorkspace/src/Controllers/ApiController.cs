/*
 * Serves a JSON API for remote clients. A login, with an optional emailed second factor, yields a
 * signed token, and that token, sent in the X-Token header, authorizes listing workspaces and
 * reading, creating, deleting, moving, copying and uploading files in them. Request bodies are
 * read whole and parsed by getRequestObject, and replies go out through getObjectResult. Each file
 * endpoint resolves the caller with getAuthorizedUser, then the workspace with getWorkspace, and
 * only then maps the client URI to a disk path with the workspace's GetFullPath. Pending
 * two-factor logins live in a static dictionary that every request shares and that is emptied on
 * restart.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Dravilor.Workspace.Api;
using Dravilor.Workspace.DBCore;
using Dravilor.Workspace.Models;

namespace Dravilor.Workspace.Controllers;

public class ApiController : Controller
{
    /// <summary>
    /// Maps a login nonce to the pair (emailed code, finished token). Login adds entries and
    /// Login2FA removes one on its first attempt whatever the outcome, so each nonce allows one
    /// guess. Because the field is static and concurrent, all controller instances and threads
    /// share it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, KeyValuePair<string, ApiLoginToken>> _pendingTokens = new();

    #region Helper methods

    /// <summary>
    /// Returns the object as HTTP response using JSON.
    /// </summary>
    protected IActionResult getObjectResult<T>(T data) where T : ApiObject
    {
        // The JSON is encoded once so ContentLength can be set to the exact byte count before the
        // body is sent.
        var buff = Encoding.UTF8.GetBytes(data.ToJsonString());
        HttpContext.Response.ContentLength = buff.Length;
        HttpContext.Response.ContentType = "application/json";
        return File(buff, "text/json");
    }

    /// <summary>
    /// Reads exactly ContentLength bytes of the body, blocking on each ReadAsync, and deserializes
    /// the UTF-8 text as T. It returns default, null for these reference types, when the length
    /// header is absent or the stream ends early, and callers turn that into 400.
    /// </summary>
    protected T getRequestObject<T>() where T : ApiObject
    {
        if (!Request.ContentLength.HasValue)
            return default!;
        var size = (int)Request.ContentLength.Value;
        var buff = new byte[size];
        var offset = 0;
        // Loops because a single read may return fewer bytes than asked for, and offset counts the
        // bytes that have arrived.
        while (offset < size)
        {
            var read = Request.Body.ReadAsync(buff, offset, size - offset).GetAwaiter().GetResult();
            // Zero bytes read means the body ended before the promised length arrived.
            if (read == 0)
                return default!;
            offset += read;
        }
        return JsonSerializableObject.FromJsonString<T>(Encoding.UTF8.GetString(buff));
    }

    #endregion

    #region Auth methods

    /// <summary>
    /// Checks the X-Token signature, then its expiry against local time. Any failure yields null,
    /// which every endpoint maps to 403. Only the token is consulted here, and getWorkspace reloads
    /// the user record for group checks.
    /// </summary>
    private LoginTokenContent? getAuthorizedUser()
    {
        string tknString = HttpContext.Request.Headers["X-Token"];
        // A missing header converts to a null string.
        if (tknString == null) return null;

        var tkn = LoginToken.FromTokenString(tknString);
        if (!tkn.Verify()) return null;

        var content = tkn.GetContent();
        if (content.ExpirationDate <= DateTime.Now) return null;

        return content;
    }

    /// <summary>
    /// Returns the workspace only if it exists, the token's user still exists, and that user is
    /// listed on the workspace directly or shares at least one group with it. Groups come from the
    /// stored user and not from the token, so membership changes made after login take effect at
    /// once.
    /// </summary>
    private AppWorkspace? getWorkspace(LoginTokenContent tkn, string workspaceID)
    {
        var workspace = MasterDatabase.Instance.Workspaces.Find(workspaceID);
        if (workspace == null)
            return null;

        // Check if accessible
        var usr = MasterDatabase.Instance.Users.Find(tkn.UserID);
        if (usr == null)
            return null;
        var grps = usr.GetGroups();
        if (!workspace.GetUsers().Contains(tkn.UserID) && !workspace.GetGroups().Any(g=>grps.Contains(g)))
            return null;

        return workspace;
    }

    #endregion

    #region API methods



    // Authentication
    [HttpPost]
    public IActionResult Login()
    {
        // Try login
        var request = getRequestObject<ApiLoginRequest>();
        if (request == null)
            return StatusCode(400);  // Bad Request
        // Unknown users and wrong passwords both answer 403, so a client cannot tell the two
        // apart.
        var user = MasterDatabase.Instance.Users.Find(request.User);
        if (user == null)
            return StatusCode(403); // Forbidden
        // Passwords are compared as SHA-512 hashes produced by SessionManagement, the same as the
        // web login.
        var pwdHash = SessionManagement.ToSha512(request.Password);
        if (user.PwdHash != pwdHash)
            return StatusCode(403); // Forbidden
        
        // login successful: Generate token
        var tkn = new LoginToken();
        // The token is built and signed before the 2FA check. In the two-factor case it is held in
        // _pendingTokens and released only by Login2FA. Expiry is 99 days from now in local time,
        // which getAuthorizedUser compares against DateTime.Now.
        tkn.SetContent(new()
        {
            UserID = user.ID,
            UserGroups = user.Groups,
            ExpirationDate = DateTime.Now.AddDays(99)
        });
        tkn.Sign();
        var apiTkn = new ApiLoginToken() { Token = tkn.ToTokenString() };

        // Check if 2FA is enabled. If so, send mail with 2FA code and wait for 2FA
        if (AppConfig.Instance.TwoFactorEnabled && !string.IsNullOrEmpty(user.EMail))
        {
            // The nonce names this pending login to Login2FA, and the code goes out only by mail,
            // so the client must present both.
            var nonce = IDGenerator.GenerateStrongGUID();
            var code = HomeController.GenerateLoginCode();
            _pendingTokens.TryAdd(nonce, new(code, apiTkn));

            HomeController.SendTwoFactorMail(user.EMail, code);

            // Status 206 with a nonce body tells the client that a code is needed. Without 2FA, a
            // plain 200 carries the token itself.
            HttpContext.Response.StatusCode = 206; // Partial content -> 2FA code required
            return getObjectResult(new ApiLoginNonce()
            {
                Nonce = nonce
            });
        }

        // Return token
        return getObjectResult(apiTkn);
    }

    // Partial login
    // When on the account is 2FA protected, the user has to send the 2FA code to the server
    [HttpPost]
    public IActionResult Login2FA()
    {
        var data = getRequestObject<ApiLogin2FA>();
        if (data == null)
            return StatusCode(400);  // Bad Request

        // Find pending token; each nonce takes one code only
        if (!_pendingTokens.TryRemove(data.Nonce, out var pending))
            return StatusCode(403);  // Forbidden

        // Test code
        if (pending.Key != data.Code)
            return StatusCode(403);  // Forbidden

        // Return token
        return getObjectResult(pending.Value);
    }



    // Check auth -> Send an empty request with the token to test if access is allowed.
    [HttpGet]
    public IActionResult CheckAuth()
    {
        // Succeeds on a signed, unexpired token alone, because no user lookup is made here.
        var tkn = getAuthorizedUser();
        if (tkn == null)
            return StatusCode(403);
        return StatusCode(200);
    }

    // Content functions

    // Find all workspaces accessible by the user
    [HttpGet]
    public IActionResult Workspaces()
    {
        var tkn = getAuthorizedUser();
        if (tkn == null)   
            return StatusCode(403);

        var res = new ApiWorkspaceList();

        // The user is reloaded so that current group membership decides which workspaces are
        // listed.
        var user = MasterDatabase.Instance.Users.Find(tkn.UserID);
        if (user == null)
            return StatusCode(403);
        var grps = user.GetGroups();

        foreach (var workspace in MasterDatabase.Instance.Workspaces.All())
        {
            // Same rule as getWorkspace: a direct listing is checked first, and a shared group is
            // tested only when the user is not listed.
            if(!workspace.GetUsers().Contains(tkn.UserID))
            {
                if (!workspace.GetGroups().Any(g => grps.Contains(g)))
                    continue;
            }

            var wsInfo = new ApiWorkspaceInfo();
            wsInfo.ID = workspace.ID;
            wsInfo.Name = workspace.Name;
            wsInfo.Groups = workspace.GetGroups().ToList();
            res.Workspaces.Add(wsInfo);
        }

        return getObjectResult(res);
    }

    // Get file or directory content
    [HttpPost]
    public IActionResult Content()
    {
        var user = getAuthorizedUser();
        if (user == null)   
            return StatusCode(403);

        var request = getRequestObject<ApiResource>();
        if (request == null)   
            return StatusCode(400);

        var workspace = getWorkspace(user, request.Workspace);
        // An unknown or inaccessible workspace answers 400, not 403.
        if (workspace == null)   
            return StatusCode(400);

        // Any type other than Directory is handled as a file download.
        if (request.Type == ApiResourceType.Directory)  // Content of a folder
        {
            var dir = workspace.GetDirectoryContent(request.URI);
            var resDir = new ApiDirectoryContent();
            resDir.Directory = request.URI;
            foreach (var item in dir.Directories)
            {
                resDir.Directories.Add(new ApiDirectoryFolder() { Name = item });
            }

            foreach (var item in dir.Files)
            {
                // Modification time is sent as UTC ticks, in 100-nanosecond units.
                resDir.Files.Add(new ApiDirectoryFile()
                {
                    Name = item.Name,
                    Size = item.Size,
                    ModifiedUtc = item.LastWriteTime.ToUniversalTime().Ticks
                });
            }

            return getObjectResult(resDir);
        }
        else // Download of a file
        {
            if (string.IsNullOrEmpty(request.URI))
                return StatusCode(400); // This should not be
            var fullFilePath = workspace.GetFullPath(request.URI);
            var mimeType = "application/octet-stream";

            // This gets disposed by the File() method
            // https://github.com/dotnet/aspnetcore/blob/main/src/Mvc/Mvc.Core/src/ControllerBase.cs
            FileStream fs = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
            // The stream is opened for async reads with FileShare.Read, so other readers may open
            // the file at the same time. The download name is the last segment of the URI.
            return File(fs, mimeType, Path.GetFileName(request.URI));
        }
    }

    [HttpPost]
    public IActionResult Delete()
    {
        var user = getAuthorizedUser();
        if (user == null)   
            return StatusCode(403);

        var request = getRequestObject<ApiResource>();
        if (request == null || string.IsNullOrEmpty(request.URI))   
            return StatusCode(400);

        var workspace = getWorkspace(user, request.Workspace);
        if (workspace == null)   
            return StatusCode(400);

        var fullFilePath = workspace.GetFullPath(request.URI);

        try
        {
            if (request.Type == ApiResourceType.Directory)
            {
                // The true flag deletes the folder together with everything inside it.
                Directory.Delete(fullFilePath, true);
            }
            else
            {
                System.IO.File.Delete(fullFilePath);
            }
        }
        catch
        {
            // Any I/O failure, including a path that does not exist, is reported as 500.
            return StatusCode(500);
        }

        return StatusCode(200);
    }

    [HttpPost]
    public IActionResult Create()
    {
        var user = getAuthorizedUser();
        if (user == null)
            return StatusCode(403);

        var request = getRequestObject<ApiResource>();
        if (request == null || string.IsNullOrEmpty(request.URI))
            return StatusCode(400);

        var workspace = getWorkspace(user, request.Workspace);
        if (workspace == null)
            return StatusCode(400);

        var fullFilePath = workspace.GetFullPath(request.URI);
        if (request.Type == ApiResourceType.Directory)
        {
            // CreateDirectory also creates missing parent folders and succeeds when the folder
            // already exists.
            Directory.CreateDirectory(fullFilePath);
            return StatusCode(200);
        }
        else
        {
            // Writes an empty file, which truncates any existing file at that path to zero bytes.
            System.IO.File.WriteAllBytes(fullFilePath, new byte[0]);
            return StatusCode(200);
        }
    }

    [HttpPost]
    public IActionResult Move()
    {
        var user = getAuthorizedUser();
        if (user == null)
            return StatusCode(403);

        var request = getRequestObject<ApiCopyMoveRequest>();
        if (request == null || string.IsNullOrEmpty(request.SourceURI) || string.IsNullOrEmpty(request.DestinationURI))
            return StatusCode(400);

        var workspace = getWorkspace(user, request.Workspace);
        if (workspace == null)
            return StatusCode(400);

        var fullFilePathSrc = workspace.GetFullPath(request.SourceURI);
        var fullFilePathDst = workspace.GetFullPath(request.DestinationURI);

        try
        {
            // Directory moves fail with 500 when the destination exists, while file moves
            // overwrite it because of the true flag.
            if (request.Type == ApiResourceType.Directory)
            {
                Directory.Move(fullFilePathSrc, fullFilePathDst);
            }
            else
            {
                System.IO.File.Move(fullFilePathSrc, fullFilePathDst, true);
            }
        }
        catch
        {
            return StatusCode(500);
        }

        return StatusCode(200);
    }

    [HttpPost]
    public IActionResult Copy()
    {
        var user = getAuthorizedUser();
        if (user == null)
            return StatusCode(403);

        var request = getRequestObject<ApiCopyMoveRequest>();
        if (request == null || string.IsNullOrEmpty(request.SourceURI) || string.IsNullOrEmpty(request.DestinationURI))
            return StatusCode(400);

        var workspace = getWorkspace(user, request.Workspace);
        if (workspace == null)
            return StatusCode(400);

        var fullFilePathSrc = workspace.GetFullPath(request.SourceURI);
        var fullFilePathDst = workspace.GetFullPath(request.DestinationURI);

        try
        {
            if (request.Type == ApiResourceType.Directory)
            {
                DirectoryUtils.CopyDirectory(fullFilePathSrc, fullFilePathDst, true);
            }
            else
            {
                // File copies overwrite an existing destination.
                System.IO.File.Copy(fullFilePathSrc, fullFilePathDst, true);
            }
        }
        catch
        {
            return StatusCode(500);
        }

        return StatusCode(200);
    }

    // Upload data. Resource URI has to be encoded in the "X-Resource-URI" of the request header
    [HttpPost]
    public async Task<IActionResult> Upload()
    {
        var user = getAuthorizedUser();
        if (user == null)
            return StatusCode(403);

        // The raw body is the file content, so the workspace and target path travel in headers and
        // not in a JSON object.
        var workspaceID = (string)HttpContext.Request.Headers["X-Workspace-ID"];
        var resourceURI = (string)HttpContext.Request.Headers["X-Resource-URI"];
        if (string.IsNullOrEmpty(workspaceID) || string.IsNullOrEmpty(resourceURI))
            return StatusCode(400);

        var workspace = getWorkspace(user, workspaceID);
        if (workspace == null)
            return StatusCode(400);

        var fullFilePath = workspace.GetFullPath(resourceURI);

        // FileMode.Create replaces any existing file. The body is streamed straight to disk and
        // never held whole in memory.
        await using var stream = new FileStream(fullFilePath, FileMode.Create);
        await HttpContext.Request.Body.CopyToAsync(stream);

        return StatusCode(200);
    }

    #endregion
}
