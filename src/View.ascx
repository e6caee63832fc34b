<%@ Control Language="C#" AutoEventWireup="false" Inherits="Welsatix.StructuredContent.Visualizer.View" %>
<div id="ScopeWrapper" runat="server"></div>
