<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UserFilesUploadDialog.aspx.cs" Inherits="VALRELIO.Services.FileService.UserFiles.UserFilesUploadDialog" %>

<!DOCTYPE html>
<html>
<head>
    <title>Upload</title>
</head>
<body>
    <form id="form1" runat="server" action="UserFilesUpload.ashx" method="post" enctype="multipart/form-data">
        <asp:HiddenField ID="destDir" runat="server" />
        <asp:HiddenField ID="key" runat="server" />
        <asp:HiddenField ID="destFilename" runat="server" />
        <asp:HiddenField ID="overWrite" runat="server" />
        <asp:HiddenField ID="DialogType_80363B9A5231433EB63943337B32A63" runat="server" />
        <input type="file" name="file" />
        <input type="submit" value="Upload" />
    </form>
</body>
</html>
