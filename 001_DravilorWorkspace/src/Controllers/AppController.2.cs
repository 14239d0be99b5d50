using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

namespace Dravilor.Workspace.Controllers
{
    [LoginRequired]
    public class AppController : Controller
    {
        public IActionResult Index()
        {
            string loginID = SessionManagement.GetUserID(this.HttpContext);
            List<AppWorkspace> list = new List<AppWorkspace>();
            string[] usrGroups = SessionManagement.GetUserGroups(this.HttpContext);

            foreach(var ws in MasterDatabase.Instance.Workspaces.All())
            {
                if(ws.GetUsers().Contains(loginID))
                {
                    list.Add(ws);
                }
                else if(ws.GetGroups().Any(g => usrGroups.Contains(g)))
                {
                    list.Add(ws);
                }
            }

            return View(list);
        }

        public IActionResult Account()
        {
            string loginID = SessionManagement.GetUserID(this.HttpContext);
            var user = MasterDatabase.Instance.Users.Find(loginID);
            return View(user);
        }

        public IActionResult SaveAccount(string name, string email, string password, string password2)
        {
            string loginID = SessionManagement.GetUserID(this.HttpContext);
            var user = MasterDatabase.Instance.Users.Find(loginID);
            user.Name = name;
            user.EMail = email ?? string.Empty;

            if (!string.IsNullOrEmpty(password) && password == password2)
            {
                user.PwdHash = password.ToSha512();
            }

            MasterDatabase.Instance.Users.Update(user);

            return RedirectToAction("Index", "App");
        }

        public IActionResult Sharings()
        {
            string userID = SessionManagement.GetUserID(this.HttpContext) ?? string.Empty;
            List<AppSharedFile> list = MasterDatabase.Instance.SharedFiles.Where("[UserID]='" + userID.Replace("'", "''") + "'");
            return View(list);
        }

        public IActionResult DeleteSharing(string id)
        {
            AppSharedFile share = MasterDatabase.Instance.SharedFiles.Find(id);
            if (share.UserID != SessionManagement.GetUserID(this.HttpContext))
            {
                return RedirectToAction("Sharings", "App");
            }

            MasterDatabase.Instance.SharedFiles.Delete(id);

            return RedirectToAction("Sharings", "App");
        }
    }
}
