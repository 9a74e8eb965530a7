<%@ WebService Language="C#" CodeBehind="TasksService.asmx.cs" Class="Melnotro.DxpAppServer.TasksService.TasksService" %>
