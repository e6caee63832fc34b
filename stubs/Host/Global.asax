<%-- Example site standing in for the host: the application (code in Code/Global.cs). --%>
<%@ Application Language="C#" Inherits="Host.Global" %>
