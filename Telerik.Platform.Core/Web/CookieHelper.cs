using System;
using System.Web;

namespace Telerik.Platform.Core.Web
{
    public static class CookieHelper
    {
        /// <summary>Makes the browser drop the cookie by sending it back already expired.</summary>
        public static void DeleteCookie(HttpContext context, string name, string path, string domain, bool httpOnly)
        {
            var cookie = new HttpCookie(name, "")
            {
                Expires = DateTime.UtcNow.AddYears(-1),
                Path = path ?? "/",
                Domain = domain,
                HttpOnly = httpOnly
            };
            context.Response.Cookies.Add(cookie);
        }
    }
}
