/*
 * Handles browser login with an optional emailed second factor, along with logout, privacy and
 * error pages. ConfirmLogin checks the password and either signs in at once, or stores a secret, a
 * code and the user ID in the session and mails the code. CompleteLogin compares all three with
 * the submitted values. GenerateLoginCode and SendTwoFactorMail are static so that ApiController
 * can reuse them in its own two-factor flow.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Dravilor.Workspace.Models;

namespace Dravilor.Workspace.Controllers;

public class HomeController : Controller
{
    private readonly ILogger<HomeController> _logger;

    /// <summary>
    /// Digits 1 to 9 only, so codes never contain a zero.
    /// </summary>
    private const string CODE_CHARS = "123456789";

    /// <summary>
    /// Draws six characters with a cryptographic random generator. With 9 choices per position,
    /// there are 9^6 = 531,441 possible codes.
    /// </summary>
    public static string GenerateLoginCode()
    {
        var genCode = "";
        for(var i=0;i<6;i++)
        {
            genCode += CODE_CHARS[RandomNumberGenerator.GetInt32(0, CODE_CHARS.Length)];
        }
        return genCode;
    }

    public static void SendTwoFactorMail(string email, string code)
    {
        // The code appears both as the mail header and in the body text.
        var subject = "Login - " + AppConfig.Instance.AppTitle;
        var header = code;
        var text = $"Your login code is: {code}";
        var body = AppMail.CreateBody(header, text);
        AppMail.SendMail(email, null, subject, body, true);
    }

    public HomeController(ILogger<HomeController> logger)
    {
        _logger = logger;
    }

    [HttpGet]
    public IActionResult Index()
    {
        if (SessionManagement.IsLoggedIn(HttpContext))
        {
            return RedirectToAction("Overview", "App");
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

    public IActionResult ConfirmLogin(string id, string password)
    {
        // IDs are lowercased before lookup, and the session stores this lowercased form, which
        // CompleteLogin compares against.
        id = id.ToLower();
        var user = MasterDatabase.Instance.Users.Find(id);
        var pwdHash = SessionManagement.ToSha512(password);
        if (user == null || user.PwdHash != pwdHash)
        {
            return RedirectToAction("Login", "Home");
        }

        // No two-factor authentication configured -> Directly log in
        if(!AppConfig.Instance.TwoFactorEnabled || string.IsNullOrEmpty(user.EMail) || string.IsNullOrEmpty(AppConfig.Instance.SmtpUser))
        {
            // The second factor is skipped when it is disabled, when the user has no email, or
            // when no SMTP user is configured.
            SessionManagement.Login(HttpContext, user);
            return RedirectToAction("Overview", "App");
        }

        // create a login code
        var loginCode = GenerateLoginCode();

        // create a secret
        var secret = System.Guid.NewGuid().ToString();
        // The secret ties the completion form to this session, and the form posts it back together
        // with the id.
        HttpContext.Session.SetString("loginsecret", secret);
        HttpContext.Session.SetString("logincode", loginCode);
        HttpContext.Session.SetString("loginid", id);

        // send the login code
        SendTwoFactorMail(user.EMail, loginCode);
        
        // Go to complete login page
        ViewData["id"] = id;
        ViewData["secret"] = secret;
        return View();
    }

    public IActionResult CompleteLogin(string id, string secret, string code)
    {
        if(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(code))
            return RedirectToAction("Login", "Home");
        // Search user
        var user = MasterDatabase.Instance.Users.Find(id);
        if (user == null)
        {
            return RedirectToAction("Login", "Home");
        }
        // Get prev. stored 2FA code
        var codedSecret = HttpContext.Session.GetString("loginsecret");
        var loginCode = HttpContext.Session.GetString("logincode");
        // The code is removed from the session before any comparison, so a wrong guess forces a
        // fresh login.
        var loginID = HttpContext.Session.GetString("loginid");
        // A code is good for one try
        HttpContext.Session.Remove("logincode");
        if(string.IsNullOrEmpty(codedSecret) || string.IsNullOrEmpty(loginCode) || string.IsNullOrEmpty(loginID))
            return RedirectToAction("Login", "Home");
        //Check 2FA code
        if(id != loginID || secret != codedSecret || code != loginCode)
        {
            return RedirectToAction("Login", "Home");
        }

        // Signs in only after id, secret and code all match the values stored by ConfirmLogin.
        SessionManagement.Login(HttpContext, user);
        return RedirectToAction("Overview", "App");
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
        // Uses the current activity ID when there is one, and otherwise the request's trace
        // identifier.
        return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
    }
}
