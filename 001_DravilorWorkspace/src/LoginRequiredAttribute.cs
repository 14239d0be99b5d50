/*
 * Two MVC action filters send the browser to ~/Home/Index instead of running the action: the first
 * when no user is logged in, the second also when the user is not an admin. Login state comes from
 * IsLoggedIn, which can restore a session from the token cookie, so the check may itself log the
 * user in.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace Dravilor.Workspace
{

  /// <summary>
  /// Login required attribute which redirect to Login page.
  /// </summary>
  public class LoginRequiredAttribute : Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute
  {
    public LoginRequiredAttribute() : base()
    {
    }
    /// <summary>
    /// On client request
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      try
      {
        base.OnActionExecuting(filterContext);
        if (!filterContext.HttpContext.IsLoggedIn())
        {
          // Setting Result short-circuits the action, so the redirect replaces its output.
          filterContext.Result = new Microsoft.AspNetCore.Mvc.RedirectResult("~/Home/Index");
        }
      }
      catch (Exception e)
      {
        // Any failure during the check also redirects, so an error denies the action instead of
        // letting it run.
        Console.WriteLine(e.ToString());
        filterContext.Result = new Microsoft.AspNetCore.Mvc.RedirectResult("~/Home/Index");
      }
    }
  }

  /// <summary>
  /// Admin required attribute which redirect to Login page.
  /// </summary>
  public class AdminRequiredAttribute : Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute
  {
    public AdminRequiredAttribute() : base()
    {
    }
    /// <summary>
    /// On client request
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      try
      {
        base.OnActionExecuting(filterContext);
        if (!filterContext.HttpContext.IsLoggedIn() || !filterContext.HttpContext.IsAdmin())
        {
          filterContext.Result = new Microsoft.AspNetCore.Mvc.RedirectResult("~/Home/Index");
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(e.ToString());
        filterContext.Result = new Microsoft.AspNetCore.Mvc.RedirectResult("~/Home/Index");
      }
    }
  }
}
