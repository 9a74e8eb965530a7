<%@ Application Codebehind="Global.asax.cs" Inherits="Melnotro.DxpAppServer.TasksService.Global" Language="C#" %>
