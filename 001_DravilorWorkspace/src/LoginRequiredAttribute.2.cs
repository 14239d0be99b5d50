using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Dravilor.Workspace
{
    public class LoginRequiredAttribute : ActionFilterAttribute
    {
        public LoginRequiredAttribute() : base() { }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            try
            {
                base.OnActionExecuting(filterContext);

                if (!filterContext.HttpContext.IsLoggedIn())
                {
                    filterContext.Result = new RedirectResult("~/Home/Index");
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }

    public class AdminRequiredAttribute : ActionFilterAttribute
    {
        public AdminRequiredAttribute() : base() { }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            try
            {
                base.OnActionExecuting(filterContext);

                if (!filterContext.HttpContext.IsLoggedIn() || !filterContext.HttpContext.IsAdmin())
                {
                    filterContext.Result = new RedirectResult("~/Home/Index");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
