<%@ Page Language="C#" MasterPageFile="~/Site.Master" Inherits="mdt.Contact" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2>PDQ Deploy</h2>
    <p><asp:Button ID="btn_UpdatePDQSoftwareList" runat="server" Text="Update PDQ Software List" OnClick="btn_UpdatePDQSoftwareList_Click" /></p>
    <p><asp:Button ID="btn_UpdatePDQComputerList" runat="server" Text="Update PDQ Computer List" OnClick="btn_UpdatePDQComputerList_Click" /></p>
</asp:Content>
