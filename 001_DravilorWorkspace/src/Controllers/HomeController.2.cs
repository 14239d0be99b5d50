using Microsoft.AspNetCore.Mvc;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Dravilor.Workspace.Models;

namespace Dravilor.Workspace.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;

        public HomeController(ILogger<HomeController> logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public IActionResult Index()
        {
            if (SessionManagement.IsLoggedIn(this.HttpContext))
            {
                return RedirectToAction("Index", "App");
            }
            else
            {
                return RedirectToAction("Login", "Home");
            }
        }

        [HttpGet]
        public IActionResult Login()
        {
            return View();
        }

        private const string CODE_CHARS = "123456789";
        public static string GenerateLoginCode()
        {
            string pwd = "";
            for (int i = 0; i < 6; i++)
            {
                pwd += CODE_CHARS[RandomNumberGenerator.GetInt32(0, CODE_CHARS.Length)];
            }

            return pwd;
        }

        public static void SendTwoFactorMail(string email, string code)
        {
            string title = "Login - " + AppConfig.Instance.AppTitle;
            string btn = code;
            string det = string.Format("Your login code is: {0}", code);
            string body = AppMail.CreateBody(btn, det);
            AppMail.SendMail(email, null, title, body, true);
        }

        public IActionResult ConfirmLogin(string id, string password)
        {
            id = id.ToLower();
            AppUser user = MasterDatabase.Instance.Users.Find(id);

            if (user == null || user.PwdHash != password.ToSha512())
            {
                return RedirectToAction("Login", "Home");
            }

            if (!AppConfig.Instance.TwoFactorEnabled ||
                string.IsNullOrEmpty(user.EMail) ||
                string.IsNullOrEmpty(AppConfig.Instance.SmtpUser))
            {
                SessionManagement.Login(HttpContext, user);
                return RedirectToAction("Index", "App");
            }

            string code = GenerateLoginCode();
            string secret = Guid.NewGuid().ToString();
            HttpContext.Session.SetString("loginsecret", secret);
            HttpContext.Session.SetString("logincode", code);
            HttpContext.Session.SetString("loginid", id);

            SendTwoFactorMail(user.EMail, code);
            ViewData["id"] = id;
            ViewData["secret"] = secret;
            return View();
        }

        public IActionResult CompleteLogin(string id, string secret, string code)
        {
            if(string.IsNullOrEmpty(id) ||
               string.IsNullOrEmpty(secret) ||
               string.IsNullOrEmpty(code))
            {
                return RedirectToAction("Login", "Home");
            }

            AppUser user = MasterDatabase.Instance.Users.Find(id);
            if (user == null)
            {
                return RedirectToAction("Login", "Home");
            }

            string logSecret = HttpContext.Session.GetString("loginsecret");
            string logCode = HttpContext.Session.GetString("logincode");
            string logID = HttpContext.Session.GetString("loginid");

            if (string.IsNullOrEmpty(logSecret) ||
               string.IsNullOrEmpty(logCode) ||
               string.IsNullOrEmpty(logID))
            {
                return RedirectToAction("Login", "Home");
            }

            if(id != logID || secret != logSecret || code != logCode)
            {
                return RedirectToAction("Login", "Home");
            }

            SessionManagement.Login(HttpContext, user);
            return RedirectToAction("Index", "App");
        }

        public IActionResult Logout()
        {
            SessionManagement.Logout(HttpContext);
            return RedirectToAction("Login", "Home");
        }

        public IActionResult Privacy()
        {
            return View();
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }
    }
}
