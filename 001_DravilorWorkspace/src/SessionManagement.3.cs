using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public static class SessionManagement
    {
        public const string TOKEN_NAME = "WorkspaceLoginToken";

        public static bool IsLoggedIn(this HttpContext context)
        {
            var result = context.Session.Keys.Contains("userID");
            if(!result)
            {
                try
                {
                    var loginToken = context.Request.Cookies[TOKEN_NAME];
                    if (!string.IsNullOrEmpty(loginToken))
                    {
                        var t = LoginToken.FromTokenString(loginToken);
                        if (t.Verify())
                        {
                            var tc = t.GetContent();
                            if (tc.ExpirationDate >= DateTime.Now.Date)
                            {
                                var user = MasterDatabase.Instance.Users.Find(tc.UserID);
                                if (user != null)
                                {
                                    context.Login(user);
                                    result = true;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return result;
        }

        public static bool IsAdmin(this HttpContext context)
        {
            return context.Session.GetInt32("userAdmin") > 0;
        }

        public static void Login(this HttpContext context, AppUser user)
        {
            context.Session.SetString("userName", user.Name);
            context.Session.SetString("userID", user.ID);
            context.Session.SetString("userMail", user.EMail);
            context.Session.SetInt32("userAdmin", user.GetGroups().Contains("admins") ? 1 : 0);
            context.Session.SetString("userObject", user.ToJsonString());
            context.Session.SetString("userGroups", user.Groups);

            // create authtoken
            var token = new LoginToken();
            var tokenContent = new LoginTokenContent();
            tokenContent.UserID = user.ID;
            tokenContent.UserGroups = user.Groups;
            token.SetContent(tokenContent);

            token.Sign();

            var finalToken = token.ToTokenString();

            context.Response.Cookies.Append(TOKEN_NAME, finalToken, new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddDays(99),
                SameSite = SameSiteMode.Lax,
                HttpOnly = true,
                Secure = true
            });
        }

        public static string GetUserID(this HttpContext context)
        {
            return context.Session.GetString("userID");
        }

        public static string GetUserName(this HttpContext context)
        {
            return context.Session.GetString("userName");
        }

        public static string[] GetUserGroups(this HttpContext context)
        {
            return context.Session.GetString("userGroups").Split(',');
        }

        public static void Logout(this HttpContext context)
        {
            context.Session.Remove("userID");
            context.Session.Remove("userMail");
            context.Session.Remove("userName");
            context.Session.Remove("userAdmin");
            context.Session.Remove("userObject");

            context.Response.Cookies.Delete(TOKEN_NAME);
        }

        public static AppUser GetUser(this HttpContext context)
        {
            return EntityBase.FromJsonString<AppUser>(context.Session.GetString("userObject"));
        }

        public static string GetWorkspace(this HttpContext context)
        {
            return context.Session.GetString("WorkspaceID");
        }

        public static bool HasWorkspace(this HttpContext context)
        {
            return context.Session.Keys.Contains("WorkspaceID");
        }

        private const string VALID_ID_CHARS = "abcdefghijklmnopqrstuvwxyz_0123456789";

        public static string ToSha512(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            var result = new StringBuilder();

            using (var hash = System.Security.Cryptography.SHA512.Create())
            {
                Encoding enc = Encoding.UTF8;
                var result2 = hash.ComputeHash(enc.GetBytes(value));

                foreach (var b in result2)
                    result.Append(b.ToString("x2"));
            }

            return result.ToString().ToUpper();
        }

        public static string ToID(this string value)
        {
            var result = "";

            var cvalue = value.ToLower();

            for(var i = 0; i < cvalue.Length; i++)
            {
                var ch = cvalue[i];
                if(VALID_ID_CHARS.Contains(ch))
                {
                    result += ch.ToString();
                }
            }

            return result;
        }
    }
}
