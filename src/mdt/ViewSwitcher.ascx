<%@ Control Language="C#" Inherits="mdt.ViewSwitcher" %>
<p><%: CurrentView %> view | <a href="<%: SwitchUrl %>">Switch to <%: AlternateView %></a></p>
