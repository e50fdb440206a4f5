using System;
using System.Data.SqlClient;

namespace mdt
{
    public class PdqInventoryPage : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
