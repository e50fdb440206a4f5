/*
 * Two button handlers rebuild a SQL table from the output of a PowerShell script under
 * C:\CustomScript. Each handler opens a connection from the "MDT" connection string, deletes every
 * row of its table (PDQSoftwareList or PDQComputerList), runs its script and joins the string form
 * of every output object into one text. It then splits that text on commas and inserts one row per
 * kept token. The delete runs before the script, so the table stays empty if the script returns
 * nothing. Page_Load does nothing on any request.
 */
using System;
using System.Text;
using System.Configuration;
using System.Data.SqlClient;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Web.UI.WebControls;

namespace mdt
{
    public class Contact : System.Web.UI.Page
    {
        protected Button btn_UpdatePDQSoftwareList;
        protected Button btn_UpdatePDQComputerList;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsPostBack)
            {

            }

        }

        /// <summary>
        /// Keeps only tokens that start with "_" (stored with Type 'Standard') or "+" (stored with
        /// Type 'Activation') and drops every other token. For example, the output
        /// "_Office,+Win,Chrome" gives two rows: "_Office" as Standard and "+Win" as Activation.
        /// </summary>
        protected void btn_UpdatePDQSoftwareList_Click(object sender, EventArgs e)
        {
            string connectionstring;
            connectionstring = ConfigurationManager.ConnectionStrings["MDT"].ConnectionString;
            SqlConnection cnn = new SqlConnection(connectionstring);
            cnn.Open();
            SqlCommand command;
            SqlDataAdapter da = new SqlDataAdapter();
            string sql = "";

            // 1). Delete PDQSoftware List Table
            sql = "DELETE [dbo].[PDQSoftwareList]";
            command = new SqlCommand(sql, cnn);
            da.DeleteCommand = new SqlCommand(sql, cnn);
            // The table is emptied here, before the script runs, and no transaction spans the two
            // steps. If the script throws or returns no usable tokens, PDQSoftwareList is left
            // empty.
            da.DeleteCommand.ExecuteNonQuery();


            // 2). Update the list using Powershell Scripting
            PowerShell ps = PowerShell.Create();
            ps.Commands.AddScript("C:\\CustomScript\\Get-PDQSoftware.ps1");
            Collection<PSObject> returnCollection = ps.Invoke();

            // With zero output objects no insert runs and the table stays empty.
            if (returnCollection.Count > 0)
            {
                StringBuilder returnCollection_Text = new StringBuilder();

                foreach (PSObject outputItem in returnCollection)
                {
                    // Pieces are appended with no separator, so two objects only become separate
                    // tokens if the script itself emits commas. For example, "_A," then "+B" gives
                    // "_A,+B".
                    returnCollection_Text.Append(outputItem.BaseObject.ToString());
                }

                // 3). Add data from PowerShell Scripting
                string strconvert = returnCollection_Text.ToString();
                // Split does not trim, so a token such as " _X" with a leading space fails both
                // prefix checks and is dropped. Empty tokens are dropped the same way.
                var words = strconvert.Split(',');
                foreach (var word in words)
                {
                    // No token can start with both "_" and "+", so each token is inserted at most
                    // once.
                    if (word.StartsWith("_"))
                    {
                        SqlCommand command_database;
                        SqlDataAdapter da_dbw = new SqlDataAdapter();
                        sql = "INSERT INTO [dbo].[PDQSoftwareList] ( [PackageName],[Type] ,[Enable] ) VALUES ( @PackageName, 'Standard','Y')";
                        command_database = new SqlCommand(sql, cnn);
                        da_dbw.InsertCommand = new SqlCommand(sql, cnn);
                        // The token is stored as it is, including its leading "_" or "+"
                        // character.
                        da_dbw.InsertCommand.Parameters.AddWithValue("@PackageName", word);
                        da_dbw.InsertCommand.ExecuteNonQuery();
                        command_database.Dispose();
                    }
                    if (word.StartsWith("+"))
                    {
                        SqlCommand command_database;
                        SqlDataAdapter da_dbw = new SqlDataAdapter();
                        sql = "INSERT INTO [dbo].[PDQSoftwareList] ( [PackageName],[Type] ,[Enable] ) VALUES ( @PackageName, 'Activation','Y')";
                        command_database = new SqlCommand(sql, cnn);
                        da_dbw.InsertCommand = new SqlCommand(sql, cnn);
                        da_dbw.InsertCommand.Parameters.AddWithValue("@PackageName", word);
                        da_dbw.InsertCommand.ExecuteNonQuery();
                        command_database.Dispose();
                    }
                }
            }

            returnCollection.Clear();
            ps.Dispose();
            command.Dispose();
            cnn.Close();
        }

        /// <summary>
        /// Unlike the software list there is no prefix filter: every non-empty comma token becomes
        /// one ComputerName row. For example, "PC1,PC2," gives two rows, and the trailing empty
        /// token is skipped.
        /// </summary>
        protected void btn_UpdatePDQComputerList_Click(object sender, EventArgs e)
        {
            string connectionstring;
            connectionstring = ConfigurationManager.ConnectionStrings["MDT"].ConnectionString;
            SqlConnection cnn = new SqlConnection(connectionstring);
            cnn.Open();

            // 1). Delete PDQComputer List Table
            SqlCommand command = new SqlCommand("DELETE [dbo].[PDQComputerList]", cnn);
            command.ExecuteNonQuery();
            command.Dispose();

            // 2). Get the computer list using Powershell Scripting
            PowerShell ps = PowerShell.Create();
            ps.Commands.AddScript("C:\\CustomScript\\Get-PDQComputer.ps1");
            StringBuilder returnCollection_Text = new StringBuilder();
            foreach (PSObject outputItem in ps.Invoke())
            {
                returnCollection_Text.Append(outputItem.BaseObject.ToString());
            }

            // 3). Add one row a computer name
            foreach (var word in returnCollection_Text.ToString().Split(','))
            {
                // Only exactly empty tokens are skipped; tokens made only of whitespace are
                // inserted as they are.
                if (word != "")
                {
                    command = new SqlCommand("INSERT INTO [dbo].[PDQComputerList] ( [ComputerName] ) VALUES ( @ComputerName )", cnn);
                    command.Parameters.AddWithValue("@ComputerName", word);
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
            }

            ps.Dispose();
            cnn.Close();
        }
    }
}
