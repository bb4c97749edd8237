<%@ Application Codebehind="Global.asax.cs" Inherits="AutoUploadAPI.WebApiApplication" Language="C#" %>
