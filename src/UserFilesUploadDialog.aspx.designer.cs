namespace VALRELIO.Services.FileService.UserFiles
{
    public partial class UserFilesUploadDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.HiddenField destDir;

        protected global::System.Web.UI.WebControls.HiddenField key;

        protected global::System.Web.UI.WebControls.HiddenField destFilename;

        protected global::System.Web.UI.WebControls.HiddenField overWrite;

        protected global::System.Web.UI.WebControls.HiddenField DialogType_80363B9A5231433EB63943337B32A63;
    }
}
