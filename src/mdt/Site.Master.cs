/*
 * Desktop master page that declares the MainContent placeholder; its Page_Load does nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace mdt
{
    public class SiteMaster : MasterPage
    {
        protected ContentPlaceHolder MainContent;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
