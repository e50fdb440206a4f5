/*
 * On every request, postbacks included, reads all names from PDQComputerList, sorted by name under
 * the header "Computer Name", and binds them to GridView1. SqlDataAdapter.Fill opens the closed
 * connection itself and closes it again, so no explicit Open is needed.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI.WebControls;

namespace mdt
{
    public class PdqInventoryPage : System.Web.UI.Page
    {
        protected GridView GridView1;

        protected void Page_Load(object sender, EventArgs e)
        {
            string connectionstring;
            connectionstring = ConfigurationManager.ConnectionStrings["MDT"].ConnectionString;
            SqlConnection cnn = new SqlConnection(connectionstring);

            // 1). Show the computer list from PDQComputerList
            SqlDataAdapter da = new SqlDataAdapter("SELECT ComputerName AS [Computer Name] FROM PDQComputerList ORDER BY ComputerName", cnn);
            DataTable dt1 = new DataTable();
            da.Fill(dt1);
            GridView1.DataSource = dt1;
            GridView1.DataBind();
            da.Dispose();
        }
    }
}
