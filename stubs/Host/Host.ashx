<%-- Example site standing in for the host: what the host's installer, scheduler and admin pages do, Host.ashx?command=... (code in Code/HostHandler.cs). --%>
<%@ WebHandler Language="C#" Class="Host.HostHandler" %>
