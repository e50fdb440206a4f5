<%@ Page Language="C#" MasterPageFile="~/Site.Master" Inherits="mdt.PdqInventoryPage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2>PDQ Inventory</h2>
    <asp:GridView ID="GridView1" runat="server" />
</asp:Content>
