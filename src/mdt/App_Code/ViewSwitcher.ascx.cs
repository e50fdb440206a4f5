using System;
using System.Web;
using System.Web.Routing;

namespace mdt
{
    /// <summary>
    /// Shows a link that switches between the mobile and desktop rendering of the current page,
    /// using the friendly-URL switch-view route.
    /// </summary>
    public class ViewSwitcher : System.Web.UI.UserControl
    {
        protected string CurrentView { get; private set; }
        protected string AlternateView { get; private set; }
        protected string SwitchUrl { get; private set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            bool isCurrentlyMobile = Microsoft.AspNet.FriendlyUrls.Resolvers.WebFormsFriendlyUrlResolver.IsMobileView(new HttpContextWrapper(Context));
            CurrentView = isCurrentlyMobile ? "Mobile" : "Desktop";
            AlternateView = isCurrentlyMobile ? "Desktop" : "Mobile";

            // This is using code to construct the URL rather than simply using a hard-coded href in
            // the markup because this user control shows up on both Web Forms pages as well as pages
            // that don't support friendly URLs (.aspx)
            string routeName = Microsoft.AspNet.FriendlyUrls.Resolvers.WebFormsFriendlyUrlResolver.SwitchViewRouteName;
            // The Routes indexer returns null for a name that isn't registered, rather than
            // throwing, and the check below relies on that.
            RouteBase switchViewRoute = RouteTable.Routes[routeName];
            if (switchViewRoute == null)
            {
                // Friendly URLs probably isn't turned on, which means that this user control won't work
                Visible = false;
                return;
            }
            // viewType is always the opposite of the current view, so the link flips it.
            string switchUrl = GetRouteUrl(routeName, new { viewType = AlternateView, official = true });
            // The raw URL is encoded so that its own query string stays inside the single
            // ReturnUrl value.
            switchUrl = switchUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(Request.RawUrl);
            SwitchUrl = switchUrl;
        }
    }
}
