<%@ Application Codebehind="src/Global.asax.cs" Inherits="SEEAppInterface.Web.WebApiApplication" Language="C#" %>
