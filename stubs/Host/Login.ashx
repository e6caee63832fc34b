<%-- Example site standing in for the host: the sign-in stand-in, Login.ashx?user=NAME (code in Code/LoginHandler.cs). --%>
<%@ WebHandler Language="C#" Class="Host.LoginHandler" %>
