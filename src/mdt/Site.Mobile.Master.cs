/*
 * Mobile master page that declares head, featured and main content placeholders and the form1 form
 * control; its Page_Load does nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace mdt
{
    public class Site_Mobile : System.Web.UI.MasterPage
    {
        protected ContentPlaceHolder HeadContent;
        protected HtmlForm form1;
        protected ContentPlaceHolder FeaturedContent;
        protected ContentPlaceHolder MainContent;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
