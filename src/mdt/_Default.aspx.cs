/*
 * Registers devices in the MDTApprovalList table and lists the devices that a PowerShell device
 * script reports together with their approval rows. The first load fills the model and type lists,
 * reads Standard and Activation package names into two text boxes, and builds the grid through
 * ListButton_Click. AddButton_Click validates the fields in order, rejects duplicates, inserts a
 * row, runs an event-log script, then polls the device script until the new MAC address appears.
 * After that it rebuilds the grid and clears the form. OnRowDeleting removes the rows for a MAC
 * address, runs a second event-log script and rebuilds the grid. All feedback reaches the browser
 * as Swal.fire startup scripts.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Threading;
using System.Web;
using System.Web.UI.WebControls;

namespace mdt
{
    public class _Default : System.Web.UI.Page
    {
        protected GridView GridView1;
        protected Button ListButton;
        protected TextBox txt_Barcode;
        protected TextBox txt_ServiceTag;
        protected TextBox txt_MacAddress;
        protected DropDownList lst_Model;
        protected DropDownList lst_Type;
        protected CheckBox chk_Software;
        protected CheckBox chk_Activation;
        protected Button AddButton;
        protected Button ResetButton;
        protected TextBox txt_SoftwareList;
        protected TextBox txt_ActivationList;
        protected TextBox TextBox1;

        /// <summary>
        /// Only the first request fills the controls; postbacks leave them to the event handlers,
        /// which refresh the grid and form themselves.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsPostBack)
            {
                
            }
            else
            {
                txt_SoftwareList.Text = string.Empty;
                txt_ActivationList.Text = string.Empty;

                // Clearing before adding keeps the lists from holding each entry twice.
                lst_Model.Items.Clear();
                lst_Type.Items.Clear();

                // Index 0, "- Select -", is the placeholder: AddButton_Click rejects it, and
                // ResetButton_Click returns both lists to it with SelectedIndex = 0. Items are
                // added as plain strings, so each item's value equals its text.
                string[] model = { "- Select -", "OptiPlex 7070", "OptiPlex 9020", "Latitude 5280", "Latitude 5410", "Latitude 5480", "Latitude 5580", "Latitude 7280", "Latitude E7250", "VMware", "Virtual Box" };
                string[] type = { "- Select -", "Desktop", "Laptop", "VM" };

                foreach (string mod in model)
                {
                    lst_Model.Items.Add(mod);
                }

                foreach (string ty in type)
                {
                    lst_Type.Items.Add(ty);
                }

                LoadSoftwareList();
                // The click handler is called directly so the grid is filled on first load without
                // a button press.
                ListButton_Click(sender, e);

            }
        }

        /// <summary>
        /// Runs two queries on one connection and closes the first reader before opening the
        /// second, so only one reader is open on the connection at a time.
        /// </summary>
        private void LoadSoftwareList()
        {
            // Only the software box is reset here. txt_ActivationList relies on Page_Load having
            // emptied it, so a second call appends the activation names again.
            txt_SoftwareList.Text = "";
            // Load list value from PDQSoftwareList th txt_SoftwareList.Text

            string connectionstring;
            connectionstring = ConfigurationManager.ConnectionStrings["MDT"].ConnectionString;
            SqlConnection cnn = new SqlConnection(connectionstring);
            cnn.Open();
            SqlCommand command;
            SqlDataReader reader;
            string sql;

            // 1). Get list from PDQ
            sql = "SELECT PackageName, Type, Enable FROM PDQSoftwareList WHERE Type = 'Standard' ORDER BY PackageName";

            command = new SqlCommand(sql, cnn);
            reader = command.ExecuteReader();

            while (reader.Read())
            {
                // Each trimmed name is followed by ",\r\n", including the last one. For example,
                // rows "A" and "B" give "A,\r\nB,\r\n".
                txt_SoftwareList.Text = txt_SoftwareList.Text + reader.GetValue(0).ToString().Trim() + ",\r\n";
            }
            reader.Close();
            command.Dispose();

            // Activation List
            sql = "SELECT PackageName, Type, Enable FROM PDQSoftwareList WHERE Type = 'Activation' ORDER BY PackageName";
            SqlCommand command_Activation = new SqlCommand(sql, cnn);
            SqlDataReader reader_Activation = command_Activation.ExecuteReader();

            while (reader_Activation.Read())
            {
                txt_ActivationList.Text = txt_ActivationList.Text + reader_Activation.GetValue(0).ToString().Trim() + ",\r\n";
            }
            reader_Activation.Close();
            command_Activation.Dispose();
            cnn.Close();
        }

        /// <summary>
        /// Each object from the device script is looked up by its DeviceName value against
        /// MACADDRESS1. Devices with no approval row are left out of the grid, and a MAC address
        /// with several rows shows several grid rows.
        /// </summary>
        protected void ListButton_Click(object sender, EventArgs e)
        {
            string connectionstring;
            connectionstring = ConfigurationManager.ConnectionStrings["MDT"].ConnectionString;
            SqlConnection cnn = new SqlConnection(connectionstring);
            cnn.Open();
            SqlCommand command;
            SqlDataReader reader;
            string sql;

            // 1). Get list from WDS for new devices from PowerShell
            PowerShell ps_GetDevice = PowerShell.Create();
            ps_GetDevice.Commands.AddScript("C:\\CustomScript\\GetWDSPrestagedDevice.ps1");
            Collection<PSObject> returnCollection_Get = ps_GetDevice.Invoke();

            // 2). Create datatable with custom column for showing the new device
            int count = 1;
            DataTable dt1 = new DataTable();

            // OnRowDeleting reads rendered cells by fixed position (2 for the computer name, 4 for
            // the MAC address). Reordering or inserting columns here shifts what it reads.
            dt1.Columns.Add("No");
            dt1.Columns.Add("Computer Name");
            dt1.Columns.Add("Services Tag");
            dt1.Columns.Add("Mac Address");
            dt1.Columns.Add("Model");
            dt1.Columns.Add("Type");
            dt1.Columns.Add("Std Build S/W");
            dt1.Columns.Add("Activation");

            if (returnCollection_Get.Count > 0)
            {
                foreach (PSObject outputItem in returnCollection_Get)
                {
                    sql = "SELECT COMPUTERNAME, SERIALNUMBER, MACADDRESS1, MODEL, TYPE, BUNDLESOFTWARE, ACTIVATION, Enable FROM MDTApprovalList WHERE MACADDRESS1 = @MacAddress ORDER BY COMPUTERNAME";

                    command = new SqlCommand(sql, cnn);
                    // Properties["DeviceName"] yields null when the property is missing, and a
                    // null property or value makes ToString throw, which ends the request.
                    command.Parameters.AddWithValue("@MacAddress", outputItem.Properties["DeviceName"].Value.ToString());
                    reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        // 3). Display the valid record from DB
                        string col1 = reader.GetValue(0).ToString().Trim();
                        string col2 = reader.GetValue(1).ToString().Trim();
                        string col3 = reader.GetValue(2).ToString().Trim();
                        string col4 = reader.GetValue(3).ToString().Trim();
                        string col5 = reader.GetValue(4).ToString().Trim();
                        string col6 = reader.GetValue(5).ToString().Trim();
                        string col7 = reader.GetValue(6).ToString().Trim();
                        string col8 = reader.GetValue(7).ToString().Trim();

                        // The eight cells are filled in column order: the running count, then the
                        // first seven query columns (name, serial, MAC, model, type, bundle
                        // software, activation).
                        DataRow dr1 = dt1.Rows.Add(new Object[] { "", "", "", "", "", "", "", "" });
                        dr1[0] = count.ToString();
                        dr1[1] = col1;
                        dr1[2] = col2;
                        dr1[3] = col3;
                        dr1[4] = col4;
                        dr1[5] = col5;
                        dr1[6] = col6;
                        dr1[7] = col7;

                        dt1.AcceptChanges();
                        count++;
                    }

                    reader.Close();
                    command.Dispose();

                }
            }
            // The table is bound even when the script returns nothing, which gives an empty grid
            // that still has its columns.
            GridView1.DataSource = dt1;
            GridView1.DataBind();
            ps_GetDevice.Dispose();
            returnCollection_Get.Clear();
            cnn.Close();
        }

        /// <summary>
        /// The computer name is built before validation. Desktop gives "D" + barcode + "-" + tag,
        /// and Laptop uses "L" the same way. For example, barcode 12345 and tag ABC1234 as a
        /// Desktop give "D12345-ABC1234". VM gives "VM-" plus the MAC address without hyphens, so
        /// 00-1A-2B-3C-4D-5E becomes "VM-001A2B3C4D5E".
        /// </summary>
        protected void AddButton_Click(object sender, EventArgs e)
        {
            // Get Value
            string s_barcode = txt_Barcode.Text;
            // The service tag and MAC address are upper-cased before validation, storage and the
            // duplicate check. Lower-case input is therefore accepted but always stored in upper
            // case.
            string s_ServiceTag =  txt_ServiceTag.Text.ToUpper();
            string s_MacAddress = txt_MacAddress.Text.ToUpper();
            string s_Model = lst_Model.SelectedValue;
            string s_Type = lst_Type.SelectedValue;
            string s_Software = "";
            string s_Activation = "";

            // Format Building
            string ComputerName = "";
            // Colon form of the MAC address for MACADDRESS2: 00-1A-2B-3C-4D-5E becomes
            // 00:1A:2B:3C:4D:5E.
            string s_MacAddress2 = s_MacAddress.Replace("-", ":");

            if (s_Type == "Desktop") { ComputerName = "D" + s_barcode + "-" + s_ServiceTag; }
            if (s_Type == "Laptop") { ComputerName = "L" + s_barcode + "-" + s_ServiceTag; }
            if (s_Type == "VM") { ComputerName = "VM-" + s_MacAddress.Replace("-", ""); }

            // Each checkbox maps to the single-character flag "Y" when checked and "N" when not.
            if (chk_Activation.Checked == true) { s_Activation = "Y"; }  else  { s_Activation = "N"; }
            if (chk_Software.Checked == true) { s_Software = "Y"; }  else  { s_Software = "N"; }

            // DB Connection
            string connectionstring;
            connectionstring = ConfigurationManager.ConnectionStrings["MDT"].ConnectionString;
            SqlConnection cnn = new SqlConnection(connectionstring);
            // The connection is opened before validation and closed at the end of the method on
            // every path. The success path closes it earlier, and closing an already closed
            // SqlConnection does nothing.
            cnn.Open();

            // 1). Input validation
            Regex regex_Barcode = new Regex(@"^(\d{5})?$");
            if (!(regex_Barcode.IsMatch(s_barcode)) || s_barcode == "")
            {
                Page.ClientScript.RegisterStartupScript(GetType(),
                            "BarcodeError",
                            "<script>Swal.fire({icon: 'error', title: 'Error', text: 'Please input correct Barcode'});</script>");
            }
            else
            {
                // Requires exactly seven word characters (letters, digits or underscore) after
                // upper-casing.
                Regex regex_Service = new Regex(@"^(\w{7})?$");
                if (!(regex_Service.IsMatch(s_ServiceTag)) || s_ServiceTag == "")
                {
                    Page.ClientScript.RegisterStartupScript(GetType(),
                                "ServiceTagError",
                                "<script>Swal.fire({icon: 'error', title: 'Error', text: 'Please input correct Service Tag'});</script>");
                }
                else
                {
                    // Accepts only six hyphen-separated hex pairs, such as 00-1A-2B-3C-4D-5E; the
                    // colon form is rejected.
                    Regex regex_Mac = new Regex(@"^[0-9a-fA-F]{2}(-[0-9a-fA-F]{2}){5}$");
                    if (!(regex_Mac.IsMatch(s_MacAddress)) || s_MacAddress == "")
                    {
                        Page.ClientScript.RegisterStartupScript(GetType(),
                                    "MacAddressError",
                                    "<script>Swal.fire({icon: 'error', title: 'Error', text: 'Please input correct Mac Address'});</script>");
                    }
                    else
                    {
                        // Validation stops at the first failing field, so each click shows at most
                        // one error alert.
                        if (s_Model == "- Select -" || s_Type == "- Select -")
                        {
                            Page.ClientScript.RegisterStartupScript(GetType(),
                            "ModelTypeError",
                            "<script>Swal.fire({icon: 'error', title: 'Error', text: 'Please select machine Model and Type'});</script>");
                        }
                        else
                        {
                            // 2). Check duplicated record
                            string duplicated = "0";
                            string message = "";
                            // A row is a candidate if its MAC address or serial matches, or if its
                            // name has any one character followed by the barcode. For example,
                            // barcode 12345 matches both "D12345-..." and "L12345-...". The
                            // barcode has already passed the five-digit check, so it carries no
                            // LIKE wildcards.
                            string sql = "SELECT COMPUTERNAME, SERIALNUMBER, MACADDRESS1 FROM MDTApprovalList WHERE MACADDRESS1 = @MacAddress OR SERIALNUMBER = @ServiceTag OR COMPUTERNAME LIKE '_' + @Barcode + '%' ORDER BY COMPUTERNAME";
                           
                            SqlCommand command_compare = new SqlCommand(sql, cnn);
                            command_compare.Parameters.AddWithValue("@MacAddress", s_MacAddress);
                            command_compare.Parameters.AddWithValue("@ServiceTag", s_ServiceTag);
                            command_compare.Parameters.AddWithValue("@Barcode", s_barcode);
                            SqlDataReader reader_compare = command_compare.ExecuteReader();

                            while (reader_compare.Read())
                            {
                                // Characters 2 to 6 of the stored name are compared with the
                                // barcode: "D12345-ABC1234" gives "12345". A stored name shorter
                                // than six characters makes Substring throw.
                                string barcode_compare = reader_compare.GetValue(0).ToString().Trim().Substring(1,5);
                                string service_compare = reader_compare.GetValue(1).ToString().Trim();
                                string mac_compare = reader_compare.GetValue(2).ToString().Trim();

                                // Within a row the checks run in this order and later matches
                                // overwrite the message, so a barcode match wins over a MAC match,
                                // which wins over a service tag match. Across rows, the last
                                // matching row decides the message.
                                if (service_compare == s_ServiceTag) { duplicated = "1"; message = "Found duplicated Service Tag record!"; }
                                if (mac_compare == s_MacAddress) { duplicated = "1"; message = "Found duplicated Mac Address record!"; }
                                if (barcode_compare == s_barcode) { duplicated = "1"; message = "Found duplicated Barcode record!"; }
                            }

                            reader_compare.Close();
                            command_compare.Dispose();

                            // 3). Display duplicate alert if available
                            if (duplicated == "1")
                            {
                                // The message is always one of the three fixed strings above, so
                                // it is inserted into the script text without encoding.
                                string registerScript = "<script>Swal.fire({icon: 'error', title: 'Duplicated Record', text: '" + message + "'});</script>";
                                Page.ClientScript.RegisterStartupScript(GetType(),
                                "DuplicatedError",
                                registerScript);
                            }
                            else
                            {
                                // 4). Insert into DB if all validation is passed.
                                SqlCommand command;
                                SqlDataAdapter da = new SqlDataAdapter();

                                // Every new row gets Enable 'Y'. MACADDRESS1 holds the hyphen form
                                // and MACADDRESS2 the colon form.
                                sql = "INSERT INTO [dbo].[MDTApprovalList] ( [COMPUTERNAME],[SERIALNUMBER] ,[MACADDRESS1] ,[MACADDRESS2] ,[MODEL] ,[TYPE] ,[BUNDLESOFTWARE] ,[ACTIVATION] ,[Enable]) VALUES ( @ComputerName, @ServiceTag, @MacAddress1, @MacAddress2, @Model, @Type, @Software, @Activation, 'Y')";

                                command = new SqlCommand(sql, cnn);
                                da.InsertCommand = new SqlCommand(sql, cnn);
                                da.InsertCommand.Parameters.AddWithValue("@ComputerName", ComputerName);
                                da.InsertCommand.Parameters.AddWithValue("@ServiceTag", s_ServiceTag);
                                da.InsertCommand.Parameters.AddWithValue("@MacAddress1", s_MacAddress);
                                da.InsertCommand.Parameters.AddWithValue("@MacAddress2", s_MacAddress2);
                                da.InsertCommand.Parameters.AddWithValue("@Model", s_Model);
                                da.InsertCommand.Parameters.AddWithValue("@Type", s_Type);
                                da.InsertCommand.Parameters.AddWithValue("@Software", s_Software);
                                da.InsertCommand.Parameters.AddWithValue("@Activation", s_Activation);
                                da.InsertCommand.ExecuteNonQuery();

                                command.Dispose();
                                // The connection is closed before the slow script and polling
                                // steps that follow.
                                cnn.Close();

                                // 5). Create Event Log 2000 from custom Script
                                string Script = "C:\\CustomScript\\WriteEventLog2000.ps1";
                                

                                PowerShell ps_Log = PowerShell.Create();
                                // Runs the script file with the upper-case, hyphenated MAC address
                                // as its single positional argument.
                                ps_Log.Commands.AddCommand(Script).AddArgument(s_MacAddress);
                                Collection<PSObject> returnCollection_Log = ps_Log.Invoke();

                                returnCollection_Log.Clear();
                                ps_Log.Dispose();

                                // 5). Get again Mac Address list and process
                                int done = 0;
                                int tries = 0;
                                while (done == 0 && tries++ < 15)
                                {
                                    Thread.Sleep(2000);
                                    // a). get Mac Address
                                    PowerShell ps_GetDevice = PowerShell.Create();
                                    ps_GetDevice.Commands.AddScript("C:\\CustomScript\\GetWDSPrestagedDevice.ps1");
                                    Collection<PSObject> returnCollection_Get = ps_GetDevice.Invoke();

                                    if (returnCollection_Get.Count > 0)
                                    {
                                        foreach (PSObject outputItem in returnCollection_Get)
                                        {
                                            // The comparison is exact and case-sensitive, so a
                                            // pass only counts if the script reports DeviceName in
                                            // the same upper-case, hyphenated form.
                                            if (s_MacAddress == outputItem.Properties["DeviceName"].Value.ToString())
                                            {
                                                done = 1;
                                            }
                                        }
                                    }

                                    returnCollection_Get.Clear();
                                    ps_GetDevice.Dispose();
                                }

                                // 6).Reset the text box
                                string registerScript2 = "<script>Swal.fire({icon: 'success', title: 'Added', text: '" + HttpUtility.JavaScriptStringEncode(ComputerName) + " has been added'});</script>";
                                // When polling gives up, the success alert is replaced by an error
                                // alert. The database row stays inserted either way. ComputerName
                                // is JavaScript-encoded before it is placed inside the script
                                // string.
                                if (done == 0) { registerScript2 = "<script>Swal.fire({icon: 'error', title: 'Error', text: '" + HttpUtility.JavaScriptStringEncode(ComputerName) + " has been added, but WDS has not pre-staged it'});</script>"; }
                                Page.ClientScript.RegisterStartupScript(GetType(),
                                "Added",
                                registerScript2);
                                // The grid is rebuilt first so it can show the new device, then
                                // the input fields are cleared.
                                ListButton_Click(sender, e);
                                ResetButton_Click(sender, e);                          
                            }
                        }
                    }
                }
            }
            cnn.Close();
        }

        /// <summary>
        /// Returns both lists to the "- Select -" placeholder and unchecks both boxes; the software
        /// and activation text boxes keep their contents.
        /// </summary>
        protected void ResetButton_Click(object sender, EventArgs e)
        {
            txt_Barcode.Text = string.Empty;
            txt_ServiceTag.Text = string.Empty;
            txt_MacAddress.Text = string.Empty;
            lst_Model.SelectedIndex = 0;
            lst_Type.SelectedIndex = 0;
            chk_Activation.Checked = false;
            chk_Software.Checked = false;
        }

        /// <summary>
        /// Takes the MAC address and computer name from the rendered text of the clicked grid row,
        /// using the cell positions set by the column order in ListButton_Click.
        /// </summary>
        protected void OnRowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            GridViewRow row = GridView1.Rows[e.RowIndex];

            string MacAddress1 = row.Cells[4].Text;
            string ComputerName = row.Cells[2].Text;
            TextBox1.Text = MacAddress1;

            string connectionstring;
            connectionstring = ConfigurationManager.ConnectionStrings["MDT"].ConnectionString;
            SqlConnection cnn = new SqlConnection(connectionstring);
            cnn.Open();
            SqlCommand command;
            SqlDataAdapter da = new SqlDataAdapter();
            string sql = "";

            // 1). Delete DB Record
            sql = "DELETE [dbo].[MDTApprovalList] WHERE MACADDRESS1=@MacAddress";
            command = new SqlCommand(sql, cnn);
            da.DeleteCommand = new SqlCommand(sql, cnn);
            da.DeleteCommand.Parameters.AddWithValue("@MacAddress", MacAddress1);
            da.DeleteCommand.ExecuteNonQuery();
            command.Dispose();
            cnn.Close();

            // 2). Custom EventLog Source Value 2001 (Remove device from WDS)
            string Script = "C:\\CustomScript\\WriteEventLog2001.ps1";

            PowerShell ps_Log = PowerShell.Create();
            ps_Log.Commands.AddCommand(Script).AddArgument(MacAddress1);
            Collection<PSObject> returnCollection_Log = ps_Log.Invoke();
            returnCollection_Log.Clear();
            ps_Log.Dispose();

            // 3). Alert Message
            Thread.Sleep(2000);
            string registerScript2 = "<script>Swal.fire({icon: 'success', title: 'Deleted', text: '" + HttpUtility.JavaScriptStringEncode(ComputerName) + " has been removed'});</script>";
            Page.ClientScript.RegisterStartupScript(GetType(),
            "Deleted",
            registerScript2);
            ListButton_Click(sender, e);    // Refresh
        }
    }
}
