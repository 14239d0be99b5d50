using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravilor.Workspace.Api;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace.Controllers
{
    public class ApiController : Controller
    {
        protected IActionResult getObjectResult<T>(T data) where T : ApiObject
        {
            byte[] buffer = Encoding.UTF8.GetBytes(data.ToJsonString());
            HttpContext.Response.ContentLength = buffer.Length;
            HttpContext.Response.ContentType = "application/json";
            return File(buffer, "text/json");
        }

        protected T? getRequestObject<T>() where T : ApiObject
        {
            if (!Request.ContentLength.HasValue) return null;

            int contentLength = (int)Request.ContentLength.Value;
            byte[] buffer = new byte[contentLength];
            int position = 0;

            while (position < contentLength)
            {
                position += Request.Body.Read(buffer, position, contentLength - position);
            }

            return Encoding.UTF8.GetString(buffer).FromJsonString<T>();
        }

        private LoginTokenContent getAuthorizedUser()
        {
            string? tkn = (string?)HttpContext.Request.Headers["X-Token"];
            if (tkn == null) return null;

            LoginToken token = LoginToken.FromTokenString(tkn);
            if (!token.Verify()) return null;

            LoginTokenContent content = token.GetContent();
            if (content.ExpirationDate <= DateTime.Now) return null;

            return content;
        }

        private AppWorkspace getWorkspace(LoginTokenContent tkn, string workspaceID)
        {
            AppWorkspace ws = MasterDatabase.Instance.Workspaces.Find(workspaceID);
            if (ws == null) return null;

            string[] usrGroups = MasterDatabase.Instance.Users.Find(tkn.UserID).GetGroups();

            if (ws.GetUsers().Contains(tkn.UserID) || ws.GetGroups().Any(g => usrGroups.Contains(g)))
            {
                return ws;
            }
            else
            {
                return null;
            }
        }

        public IActionResult Login()
        {
            ApiLoginRequest req = getRequestObject<ApiLoginRequest>();
            if (req == null) return StatusCode(400);

            AppUser usr = MasterDatabase.Instance.Users.Find(req.User);
            if (usr == null) return StatusCode(403);
            if (usr.PwdHash != req.Password.ToSha512()) return StatusCode(403);

            LoginToken token = new LoginToken();
            token.SetContent(new LoginTokenContent
            {
                UserID = usr.ID,
                UserGroups = usr.Groups
            });
            token.Sign();

            ApiLoginToken ltok = new ApiLoginToken
            {
                Token = token.ToTokenString()
            };

            if (AppConfig.Instance.TwoFactorEnabled &&
                !string.IsNullOrEmpty(usr.EMail))
            {
                string nonceid = IDGenerator.GenerateStrongGUID();
                string code = HomeController.GenerateLoginCode();

                _pendingTokens.TryAdd(nonceid, new KeyValuePair<string, ApiLoginToken>(code, ltok));

                HomeController.SendTwoFactorMail(usr.EMail, code);
                HttpContext.Response.StatusCode = 206;
                return getObjectResult(new ApiLoginNonce { Nonce = nonceid });
            }

            return getObjectResult(ltok);
        }

        static readonly ConcurrentDictionary<string, KeyValuePair<string, ApiLoginToken>> _pendingTokens = new();
        public IActionResult Login2FA()
        {
            ApiLogin2FA li = getRequestObject<ApiLogin2FA>();
            if (li == null) return StatusCode(400);

            KeyValuePair<string, ApiLoginToken> tkn;
            if (!_pendingTokens.TryGetValue(li.Nonce, out tkn))
            {
                return StatusCode(403);
            }

            if (tkn.Key != li.Code)
            {
                return StatusCode(403);
            }

            return getObjectResult(tkn.Value);
        }

        public IActionResult CheckAuth()
        {
            LoginTokenContent token = getAuthorizedUser();
            if (token == null) return StatusCode(403);

            return StatusCode(200);
        }

        public IActionResult Workspaces()
        {
            LoginTokenContent usr = getAuthorizedUser();
            if (usr == null) return StatusCode(403);

            ApiWorkspaceList list = new ApiWorkspaceList();
            List<AppWorkspace> wss = new List<AppWorkspace>();
            string[] usrGroups = MasterDatabase.Instance.Users.Find(usr.UserID).GetGroups();

            foreach (AppWorkspace ws in MasterDatabase.Instance.Workspaces.All())
            {
                if (ws.GetUsers().Contains(usr.UserID) ||
                   ws.GetGroups().Any(g => usrGroups.Contains(g)))
                {
                    ApiWorkspaceInfo wi = new ApiWorkspaceInfo
                    {
                        ID = ws.ID,
                        Name = ws.Name,
                        Groups = ws.GetGroups().ToList()
                    };
                    list.Workspaces.Add(wi);
                }
            }

            return getObjectResult(list);
        }

        public IActionResult Content()
        {
            LoginTokenContent tkn = getAuthorizedUser();
            if (tkn == null) return StatusCode(403);

            ApiResource req = getRequestObject<ApiResource>();
            if (req == null) return StatusCode(400);

            AppWorkspace ws = getWorkspace(tkn, req.Workspace);
            if (ws == null) return StatusCode(400);

            switch (req.Type)
            {
                case ApiResourceType.Directory:
                    {
                        DirectoryContent cnt = ws.GetDirectoryContent(req.URI);
                        ApiDirectoryContent acnt = new ApiDirectoryContent();
                        acnt.Directory = req.URI;

                        foreach (string d in cnt.Directories)
                        {
                            acnt.Directories.Add(new ApiDirectoryFolder { Name = d });
                        }

                        foreach (var f in cnt.Files)
                        {
                            acnt.Files.Add(new ApiDirectoryFile { Name = f.Name, Size = f.Size, ModifiedUtc = f.LastWriteTime.ToUniversalTime().Ticks });
                        }

                        return getObjectResult(acnt);
                    }
                default:
                    {
                        if (string.IsNullOrEmpty(req.URI))
                        {
                            return StatusCode(400);
                        }
                        string fullpath = ws.GetFullPath(req.URI);
                        var fStream = new FileStream(fullpath, FileMode.Open,
                                                   FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                        return File(fStream, "application/octet-stream", Path.GetFileName(req.URI));
                    }
            }
        }

        public IActionResult Delete()
        {
            LoginTokenContent tkn = getAuthorizedUser();
            if (tkn == null) return StatusCode(403);

            ApiResource req = getRequestObject<ApiResource>();
            if (req == null || string.IsNullOrEmpty(req.URI)) return StatusCode(400);

            AppWorkspace ws = getWorkspace(tkn, req.Workspace);
            if (ws == null) return StatusCode(400);

            string path = ws.GetFullPath(req.URI);
            try
            {
                if (req.Type == ApiResourceType.Directory)
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
                return StatusCode(500);
            }

            return StatusCode(200);
        }

        public IActionResult Create()
        {
            LoginTokenContent tkn = getAuthorizedUser();
            if (tkn == null) return StatusCode(403);

            ApiResource req = getRequestObject<ApiResource>();
            if (req == null || string.IsNullOrEmpty(req.URI)) return StatusCode(400);

            AppWorkspace ws = getWorkspace(tkn, req.Workspace);
            if (ws == null) return StatusCode(400);

            string path = ws.GetFullPath(req.URI);
            if (req.Type == ApiResourceType.Directory)
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                System.IO.File.WriteAllBytes(path, new byte[0]);
            }

            return StatusCode(200);
        }

        public IActionResult Move()
        {
            LoginTokenContent tkn = getAuthorizedUser();
            if (tkn == null) return StatusCode(403);

            ApiCopyMoveRequest req = getRequestObject<ApiCopyMoveRequest>();
            if (req == null || string.IsNullOrEmpty(req.SourceURI) || string.IsNullOrEmpty(req.DestinationURI)) return StatusCode(400);

            AppWorkspace ws = getWorkspace(tkn, req.Workspace);
            if (ws == null) return StatusCode(400);

            string spath = ws.GetFullPath(req.SourceURI);
            string dpath = ws.GetFullPath(req.DestinationURI);
            try
            {
                if (req.Type == ApiResourceType.Directory)
                {
                    Directory.Move(spath, dpath);
                }
                else
                {
                    System.IO.File.Move(spath, dpath, true);
                }
            }
            catch
            {
                return StatusCode(500);
            }

            return StatusCode(200);
        }

        public IActionResult Copy()
        {
            LoginTokenContent tkn = getAuthorizedUser();
            if (tkn == null) return StatusCode(403);

            ApiCopyMoveRequest req = getRequestObject<ApiCopyMoveRequest>();
            if (req == null || string.IsNullOrEmpty(req.SourceURI) || string.IsNullOrEmpty(req.DestinationURI)) return StatusCode(400);

            AppWorkspace ws = getWorkspace(tkn, req.Workspace);
            if (ws == null) return StatusCode(400);

            string spath = ws.GetFullPath(req.SourceURI);
            string dpath = ws.GetFullPath(req.DestinationURI);

            try
            {
                if (req.Type == ApiResourceType.Directory)
                {
                    DirectoryUtils.CopyDirectory(spath, dpath, true);
                }
                else
                {
                    System.IO.File.Copy(spath, dpath, true);
                }
            }
            catch
            {
                return StatusCode(500);
            }

            return StatusCode(200);
        }

        public async Task<IActionResult> Upload()
        {
            LoginTokenContent tkn = getAuthorizedUser();
            if (tkn == null) return StatusCode(403);

            string? werk = (string?)HttpContext.Request.Headers["X-Workspace-ID"];
            string? resURI = (string?)HttpContext.Request.Headers["X-Resource-URI"];
            if(string.IsNullOrEmpty(werk) || string.IsNullOrEmpty(resURI)) return StatusCode(400);

            AppWorkspace ws = getWorkspace(tkn, werk);
            if (ws == null) return StatusCode(400);

            string path = ws.GetFullPath(resURI);
            await using var stream = new FileStream(path, FileMode.Create);
            await HttpContext.Request.Body.CopyToAsync(stream);

            return StatusCode(200);
        }
    }
}
