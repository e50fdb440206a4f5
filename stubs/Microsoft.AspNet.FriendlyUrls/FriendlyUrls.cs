// Stand-in for Microsoft.AspNet.FriendlyUrls, which NuGet does not serve here: extensionless routes for
// the site's pages, the switch-view route that ViewSwitcher links to, and X.Mobile.Master in place of
// X.Master for pages reached through those routes in the mobile view.
using System.IO;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Routing;
using System.Web.UI;
using Microsoft.AspNet.FriendlyUrls.Resolvers;

namespace Microsoft.AspNet.FriendlyUrls
{
    public static class RouteCollectionExtensions
    {
        public static void EnableFriendlyUrls(this RouteCollection routes)
        {
            routes.Add(WebFormsFriendlyUrlResolver.SwitchViewRouteName,
                new Route("__SwitchView/{viewType}/{official}", new SwitchViewRouteHandler()));
            // Only .aspx files in the site root get routes, each matching the bare page name
            // alone; the library also routes pages in subfolders and passes extra URL segments to
            // the page.
            foreach (string file in Directory.GetFiles(HostingEnvironment.MapPath("~/"), "*.aspx"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                FriendlyUrlRouteHandler handler = new FriendlyUrlRouteHandler("~/" + name + ".aspx");
                routes.Add(new Route(name, handler));
                if (name == "Default") { routes.Add(new Route("", handler)); }
            }
        }
    }

    class FriendlyUrlRouteHandler : IRouteHandler
    {
        private readonly string virtualPath;

        public FriendlyUrlRouteHandler(string virtualPath) { this.virtualPath = virtualPath; }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            Page page = (Page)BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(Page));
            page.PreInit += (sender, e) =>
            {
                // Only the master is swapped here; the library also serves a Page.Mobile.aspx
                // placed beside the page.
                if (page.MasterPageFile == null || !WebFormsFriendlyUrlResolver.IsMobileView(requestContext.HttpContext)) { return; }
                string mobile = page.MasterPageFile.Substring(0, page.MasterPageFile.Length - ".Master".Length) + ".Mobile.Master";
                if (HostingEnvironment.VirtualPathProvider.FileExists(mobile)) { page.MasterPageFile = mobile; }
            };
            return page;
        }
    }

    class SwitchViewRouteHandler : IRouteHandler, IHttpHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext requestContext) { return this; }

        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.Cookies.Add(new HttpCookie(WebFormsFriendlyUrlResolver.ViewCookieName,
                (string)context.Request.RequestContext.RouteData.Values["viewType"]) { Path = "/" });
            string returnUrl = context.Request.QueryString["ReturnUrl"];
            context.Response.Redirect(returnUrl != null && returnUrl.StartsWith("/") ? returnUrl : "~/");
        }
    }
}

namespace Microsoft.AspNet.FriendlyUrls.Resolvers
{
    public static class WebFormsFriendlyUrlResolver
    {
        public const string SwitchViewRouteName = "FriendlyUrls.SwitchView";
        internal const string ViewCookieName = "FriendlyUrls.View";

        public static bool IsMobileView(HttpContextBase httpContext)
        {
            HttpCookie view = httpContext.Request.Cookies[ViewCookieName];
            return view != null ? view.Value == "Mobile" : httpContext.Request.Browser.IsMobileDevice;
        }
    }
}
