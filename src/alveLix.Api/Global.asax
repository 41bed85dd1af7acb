<%@ Application Codebehind="Global.asax.cs" Inherits="alveLix.Api.WebApiApplication" Language="C#" %>
