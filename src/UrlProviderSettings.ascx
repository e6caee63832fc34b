<%@ Control Language="C#" AutoEventWireup="false" Inherits="Welsatix.StructuredContent.Visualizer.UI.UrlProviderSettings" %>
