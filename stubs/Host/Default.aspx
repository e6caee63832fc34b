<%-- Example site standing in for the host: the page of a tab, Default.aspx?TabId=N (code in Code/DefaultPage.cs). --%>
<%@ Page Language="C#" AutoEventWireup="false" Inherits="Host.DefaultPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title></title></head>
<body id="Body" runat="server">
<form id="Form" runat="server">
<div id="ContentPane" runat="server" class="ContentPane"></div>
</form>
</body>
</html>
