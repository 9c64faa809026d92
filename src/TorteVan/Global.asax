<%@ Application Codebehind="Global.asax.cs" Inherits="TorteVan.MvcApplication" Language="C#" %>
