<%@ Application Codebehind="Global.asax.cs" Inherits="FeederAnalysis.MvcApplication" Language="C#" %>
