<%@ WebHandler Language="C#" CodeBehind="GetAuthorizeKey.ashx.cs" Class="VALRELIO.Services.FileService.UserFiles.GetAuthorizeKey" %>
