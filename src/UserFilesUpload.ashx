<%@ WebHandler Language="C#" CodeBehind="UserFilesUpload.ashx.cs" Class="VALRELIO.Services.FileService.UserFiles.UserFilesUpload" %>
