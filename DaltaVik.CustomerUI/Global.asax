<%@ Application Codebehind="Global.asax.cs" Inherits="DaltaVik.CustomerUI.MvcApplication" Language="C#" %>
