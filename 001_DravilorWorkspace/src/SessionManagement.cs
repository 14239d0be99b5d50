namespace Dravilor.Workspace
{
	/// <summary>
	/// Session management utilities.
	/// </summary>
	public static class SessionManagement
	{
		/// <summary>
		/// Token name in cookie.
		/// </summary>
		public const string TOKEN_NAME = "WorkspaceLoginToken";
		/// <summary>
		/// Return if current user is logged in.
		/// </summary>
		/// <param name="context">HTTP Context</param>
		/// <returns>True if logged in</returns>
		public static bool IsLoggedIn(this HttpContext context)
		{
			// A session counts as signed in only when it has userID. Otherwise a valid cookie
			// token restores the session.
			var isLogged = context.Session.Keys.Contains("userID");
			if (!isLogged)
			{
				// try to login by login token from cookie
				try
				{
					// Any failure reading, verifying or looking up the token is swallowed, leaving
					// the user signed out.
					var loginTokenStr = context.Request.Cookies[TOKEN_NAME];
				if (!string.IsNullOrEmpty(loginTokenStr))
					{
						var loginToken = LoginToken.FromTokenString(loginTokenStr);
						if (loginToken.Verify())
						{
							var tokenData = loginToken.GetContent();
							// Compared with today's local date, so a token stays valid through its
							// whole expiration day.
							if (tokenData.ExpirationDate >= DateTime.Now.Date)
							{
								// The user must still exist, so a deleted user's token never signs
								// in.
								var user = MasterDatabase.Instance.Users.Find(tokenData.UserID);
								if (user != null)
								{
									// Login the user
									Login(context, user);
									isLogged = true;
								}
							}
						}
					}
				}
				catch
				{
					// do nothing
				}
			}
			return isLogged;
		}
		/// <summary>
		/// Is logged admin check
		/// </summary>
		public static bool IsAdmin(this HttpContext context)
		{
			// GetInt32 gives null when the key is missing, and null > 0 is false, so an empty
			// session is not admin.
			return context.Session.GetInt32("userAdmin") > 0;
		}
		/// <summary>
		/// Login a user
		/// </summary>
		public static void Login(this HttpContext context, AppUser user)
		{
			context.Session.SetString("userName", user.Name);
			context.Session.SetString("userID", user.ID);
			context.Session.SetString("userMail", user.EMail);
			// The admin flag is fixed at login from the groups. Group changes apply only after the
			// next login.
			context.Session.SetInt32("userAdmin", user.GetGroups().Contains("admins") ? 1 : 0);
			context.Session.SetString("userObject", user.ToJsonString());
			context.Session.SetString("userGroups", user.Groups);
			// Every login writes a freshly signed cookie, including logins restored from the
			// cookie, so the 99-day cookie expiry moves forward.
			var loginToken = new LoginToken();
			var loginTokenData = new LoginTokenContent();
			loginTokenData.UserID = user.ID;
			loginTokenData.UserGroups = user.Groups;
			loginTokenData.ExpirationDate = DateTime.Now.AddDays(99);
			loginToken.SetContent(loginTokenData);
			loginToken.Sign();
			var tokenStr = loginToken.ToTokenString();
			context.Response.Cookies.Append(TOKEN_NAME, tokenStr, new CookieOptions
			{
				//The date/time after which the cookie expires converted to the client's time zone.
				Expires = DateTimeOffset.UtcNow.AddDays(99),
				SameSite = SameSiteMode.Lax,
				HttpOnly = true,
				Secure = true
			});
		}
		/// <summary>
		/// Get user ID
		/// </summary>
		public static string GetUserID(this HttpContext context)
		{
			return context.Session.GetString("userID");
		}
		/// <summary>
		/// Get user name
		/// </summary>
		public static string GetUserName(this HttpContext context)
		{
			return context.Session.GetString("userName");
		}
		/// <summary>
		/// Get user groups
		/// </summary>
		public static string[] GetUserGroups(this HttpContext context)
		{
			// Reads groups as Login stored them, split on commas.
			return context.Session.GetString("userGroups").Split(',');
		}
		/// <summary>
		/// Logout
		/// </summary>
		public static void Logout(this HttpContext context)
		{
			context.Session.Remove("userID");
			context.Session.Remove("userMail");
			context.Session.Remove("userName");
			context.Session.Remove("userAdmin");
			context.Session.Remove("userObject");
			context.Response.Cookies.Delete(TOKEN_NAME);
		}
		/// <summary>
		/// Get user object
		/// </summary>
		public static AppUser GetUser(this HttpContext context)
		{
			return DBCore.EntityBase.FromJsonString<AppUser>(context.Session.GetString("userObject"));
		}
		/// <summary>
		/// Get workspace
		/// </summary>
		public static string GetWorkspace(this HttpContext context)
		{
			return context.Session.GetString("WorkspaceID");
		}
		/// <summary>
		/// Workspace selection check
		/// </summary>
		public static bool HasWorkspace(this HttpContext context)
		{
			return context.Session.Keys.Contains("WorkspaceID");
		}
		/// <summary>
		/// Get SHA512 hash.
		/// </summary>
		public static string ToSha512(this string value)
		{
			// Null or empty input gives an empty string, not the hash of the empty string.
			if (string.IsNullOrEmpty(value))
				return "";
			var builder = new System.Text.StringBuilder();
			using (var hash = System.Security.Cryptography.SHA512.Create())
			{
				var enc = System.Text.Encoding.UTF8;
				var result = hash.ComputeHash(enc.GetBytes(value));

				foreach (var b in result)
					builder.Append(b.ToString("x2"));
			}
			// Gives 128 uppercase hex characters. Stored hashes must be compared in the same case.
			return builder.ToString().ToUpper();
		}
		/// <summary>
		/// Input is lowercased first and only these characters are kept: "My-Team 1" becomes
		/// "myteam1".
		/// </summary>
		const string VALID_ID_CHARS = "abcdefghijklmnopqrstuvwxyz_0123456789";
		/// <summary>
		/// To valid ID. Remove invalid characters.
		/// </summary>
		public static string ToID(this string value)
		{
			// Gives an empty string when no allowed character is present.
			var result = "";
			var lowerValue = value.ToLower();
			for (var i = 0; i < lowerValue.Length; i++)
			{
				var c = lowerValue[i];
				if (VALID_ID_CHARS.Contains(c))
				{
					result += c;
				}
			}
			return result;
		}
	}
}
