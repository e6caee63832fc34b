// Example site standing in for the host: sign-in (forms authentication cookie and anti-forgery cookie); answers the anti-forgery token.
using System.Web;
using System.Web.Security;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;

namespace Host
{
    public class LoginHandler : IHttpHandler
    {
        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            var name = context.Request.QueryString["user"];
            var user = string.IsNullOrEmpty(name) ? null : UserController.GetUserByName(PortalSettings.Current.PortalId, name);
            if (user == null)
            {
                context.Response.StatusCode = 403;
                context.Response.Write("Unknown user");
                return;
            }

            // Signs in by user name alone, with no password check, unlike DNN's login.
            FormsAuthentication.SetAuthCookie(user.Username, false);
            ServicesFramework.Instance.RequestAjaxScriptSupport();
            context.Response.Write(context.Items[ServicesFramework.AntiForgeryName]);
        }
    }
}
