// Drives the running site over HTTP as a browser does: GET a page, then post it back with its hidden fields.
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

public class SiteTests
{
    /// <summary>
    /// Folder of the PowerShell stub's text files; tests write wds.txt and the PDQ lists there to
    /// set what WDS and PDQ hold.
    /// </summary>
    static readonly string Data = Environment.GetEnvironmentVariable("MDT_STUB_DIR");
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own client and cookies. The empty
    /// path reaches Default through the stub's empty route.
    /// </summary>
    readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };

    /// <summary>
    /// Posts back as a browser would: every hidden field, HTML-decoded, then the given fields over
    /// them; the pattern needs the attributes in the order type, name, id, value.
    /// </summary>
    async Task<string> PostBack(string url, string page, Dictionary<string, string> fields)
    {
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (Match hidden in Regex.Matches(page, "type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
        {
            form[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
        }
        foreach (KeyValuePair<string, string> field in fields)
        {
            // Page controls sit in the master's content area, so txt_Barcode is posted as
            // ctl00$MainContent$txt_Barcode; names such as __EVENTTARGET stay as given.
            form[field.Key.StartsWith("__") ? field.Key : "ctl00$MainContent$" + field.Key] = field.Value;
        }
        HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }

    async Task<string> Add(string barcode, string serviceTag, string mac, string model = "OptiPlex 7070", string type = "Desktop")
    {
        return await PostBack("", await client.GetStringAsync(""), new Dictionary<string, string> {
            ["txt_Barcode"] = barcode, ["txt_ServiceTag"] = serviceTag, ["txt_MacAddress"] = mac,
            ["lst_Model"] = model, ["lst_Type"] = type, ["AddButton"] = "Add" });
    }

    /// <summary>
    /// The match spans the element's attributes and the text after it: an input without value= is
    /// empty, and Groups[1] is a textarea's content.
    /// </summary>
    static Match Field(string page, string id)
    {
        return Regex.Match(page, "name=\"ctl00\\$MainContent\\$" + id + "\"[^>]*>\\s*([^<]*)");
    }

    [Fact]
    public async Task ApprovalListShowsChoicesAndTheApprovedDevicesThatWdsHasPrestaged()
    {
        await Add("10001", "LIST001", "10-00-00-00-00-01");
        await Add("10002", "LIST002", "10-00-00-00-00-02");
        // Dropping the second MAC from wds.txt makes that device look unstaged, so only the first
        // device should be listed.
        File.WriteAllLines(Path.Combine(Data, "wds.txt"), File.ReadAllLines(Path.Combine(Data, "wds.txt")).Where(mac => mac != "10-00-00-00-00-02"));

        string page = await client.GetStringAsync("");

        Assert.Contains("<option value=\"Latitude 5410\">", page);
        Assert.Contains("<option value=\"Laptop\">", page);
        Assert.Contains("<td>D10001-LIST001</td>", page);
        Assert.DoesNotContain("D10002-LIST002", page);

        // The List click must rebuild the list from WDS, dropping devices still held in the
        // database.
        File.WriteAllText(Path.Combine(Data, "wds.txt"), "");
        page = await PostBack("", page, new Dictionary<string, string> { ["ListButton"] = "List" });
        Assert.DoesNotContain("D10001-LIST001", page);
    }

    [Fact]
    public async Task AddDevicePrestagesItListsItAndEmptiesTheForm()
    {
        string page = await Add("12345", "abcdef1", "20-00-00-00-00-01");

        // The service tag was typed in lower case; the name and its column are expected
        // upper-cased.
        Assert.Contains("text: 'D12345-ABCDEF1 has been added'", page);
        Assert.Contains("<td>D12345-ABCDEF1</td><td>ABCDEF1</td><td>20-00-00-00-00-01</td>", page);
        Assert.Contains("20-00-00-00-00-01", File.ReadAllLines(Path.Combine(Data, "wds.txt")));
        Assert.DoesNotContain("value=", Field(page, "txt_Barcode").Value);
        Assert.DoesNotContain("value=", Field(page, "txt_MacAddress").Value);

        // A WDS that never pre-stages the device: the page stops waiting and says so
        string[] prestaged = File.ReadAllLines(Path.Combine(Data, "wds.txt"));
        File.Delete(Path.Combine(Data, "wds.txt"));
        // Through a link to /dev/null writes vanish and reads find nothing, so the new MAC never
        // shows as pre-staged; the file is restored before asserting so a failure leaves no link
        // behind.
        File.CreateSymbolicLink(Path.Combine(Data, "wds.txt"), "/dev/null");
        page = await Add("12346", "ABCDEF2", "20-00-00-00-00-02");
        File.Delete(Path.Combine(Data, "wds.txt"));
        File.WriteAllLines(Path.Combine(Data, "wds.txt"), prestaged);
        Assert.Contains("text: 'D12346-ABCDEF2 has been added, but WDS has not pre-staged it'", page);
    }

    [Fact]
    public async Task AddDeviceRefusesWrongInputAndDuplicates()
    {
        await Add("30001", "DUP0001", "30-00-00-00-00-01");

        // A four-digit barcode, Type left at - Select -, and the first device's MAC must each be
        // refused.
        Assert.Contains("Please input correct Barcode", await Add("3002", "REF0001", "30-00-00-00-00-02"));
        Assert.Contains("Please select machine Model and Type", await Add("30003", "REF0003", "30-00-00-00-00-03", type: "- Select -"));
        Assert.Contains("Found duplicated Mac Address record!", await Add("30004", "REF0004", "30-00-00-00-00-01"));
        string page = await client.GetStringAsync("");
        // Refused devices must be in neither the list nor wds.txt; with the accepted MAC taken
        // out, no other MAC of this test may remain.
        Assert.DoesNotContain("REF000", page);
        Assert.DoesNotContain("30-00-00-00-00-0", File.ReadAllText(Path.Combine(Data, "wds.txt")).Replace("30-00-00-00-00-01", ""));
    }

    [Fact]
    public async Task ResetEmptiesTheForm()
    {
        string page = await PostBack("", await client.GetStringAsync(""), new Dictionary<string, string> {
            ["txt_Barcode"] = "40001", ["txt_ServiceTag"] = "RESET01", ["lst_Type"] = "Laptop", ["chk_Software"] = "on", ["ResetButton"] = "Reset" });

        Assert.DoesNotContain("value=", Field(page, "txt_Barcode").Value);
        Assert.DoesNotContain("value=", Field(page, "txt_ServiceTag").Value);
        Assert.Contains("<option selected=\"selected\" value=\"- Select -\">", page);
        Assert.DoesNotContain("checked", page);
    }

    [Fact]
    public async Task RemoveDeviceDeletesItsRowAndItsWdsEntry()
    {
        string page = await Add("50001", "REMOVE1", "50-00-00-00-00-01");
        string[] rows = page.Split("<tr");
        // After splitting, index 0 is the text before the table and 1 the header row, so index 4
        // becomes grid row 2; this takes the grid to be the page's first table.
        int row = Array.FindIndex(rows, r => r.Contains("50-00-00-00-00-01")) - 2;

        page = await PostBack("", page, new Dictionary<string, string> {
            ["__EVENTTARGET"] = "ctl00$MainContent$GridView1", ["__EVENTARGUMENT"] = "Delete$" + row });

        Assert.Contains("text: 'D50001-REMOVE1 has been removed'", page);
        Assert.DoesNotContain("<td>D50001-REMOVE1</td>", page);
        Assert.DoesNotContain("50-00-00-00-00-01", File.ReadAllLines(Path.Combine(Data, "wds.txt")));
    }

    [Fact]
    public async Task UpdatePdqSoftwareListSortsPackagesIntoStandardAndActivation()
    {
        // Expected: _ packages in the software list and + packages in the activation list, sorted,
        // each followed by a comma and line break; Chrome in neither.
        File.WriteAllLines(Path.Combine(Data, "pdq-software.txt"), new[] { "_Office 365", "+Windows 10 Key", "Chrome", "_7-Zip" });

        await PostBack("Contact", await client.GetStringAsync("Contact"), new Dictionary<string, string> { ["btn_UpdatePDQSoftwareList"] = "Update PDQ Software List" });
        string page = await client.GetStringAsync("");

        Assert.Equal("_7-Zip,\r\n_Office 365,\r\n", Field(page, "txt_SoftwareList").Groups[1].Value);
        Assert.Equal("+Windows 10 Key,\r\n", Field(page, "txt_ActivationList").Groups[1].Value);
    }

    [Fact]
    public async Task UpdatePdqComputerListShowsExactlyPdqsComputersOnThePdqPage()
    {
        Dictionary<string, string> button = new Dictionary<string, string> { ["btn_UpdatePDQComputerList"] = "Update PDQ Computer List" };
        File.WriteAllLines(Path.Combine(Data, "pdq-computers.txt"), new[] { "D60001-PDQ0001", "L60002-PDQ0002" });
        await PostBack("Contact", await client.GetStringAsync("Contact"), button);
        // Without a new click, the pdq page must still show the list stored at the last update.
        File.WriteAllLines(Path.Combine(Data, "pdq-computers.txt"), new[] { "L60002-PDQ0002", "VM-600000000003" });

        // The two rows must be the table's last, in this order.
        Assert.Matches("<td>D60001-PDQ0001</td>\\s*</tr><tr>\\s*<td>L60002-PDQ0002</td>\\s*</tr>\\s*</table>", await client.GetStringAsync("pdq"));

        await PostBack("Contact", await client.GetStringAsync("Contact"), button);
        string page = await client.GetStringAsync("pdq");

        Assert.DoesNotContain("D60001-PDQ0001", page);
        Assert.Matches("<td>L60002-PDQ0002</td>\\s*</tr><tr>\\s*<td>VM-600000000003</td>\\s*</tr>\\s*</table>", page);
    }

    [Fact]
    public async Task ViewSwitcherSwitchesToTheMobileMasterAndBack()
    {
        string page = await client.GetStringAsync("Contact");
        Assert.DoesNotContain("viewport", page);

        // The href is HTML-encoded; HttpClient follows the redirect and keeps the view cookie, so
        // the page comes back with the mobile master.
        page = await client.GetStringAsync(WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"]+)\">Switch to Mobile").Groups[1].Value));
        Assert.Contains("<meta name=\"viewport\"", page);
        Assert.Contains("Mobile view", page);

        page = await client.GetStringAsync(WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"]+)\">Switch to Desktop").Groups[1].Value));
        Assert.DoesNotContain("viewport", page);
        Assert.Contains("Desktop view", page);
    }
}
