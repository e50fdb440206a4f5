<%@ Application Language="C#" Inherits="mdt.Global" %>
