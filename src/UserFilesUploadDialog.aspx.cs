/*
 * Copies the key, destDir, destFilename and overWrite request values into the page's hidden
 * fields, carrying them into its form. Key and dialogType are copied only when present, so
 * otherwise those fields keep whatever value the page markup gives them.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace VALRELIO.Services.FileService.UserFiles
{
    public partial class UserFilesUploadDialog : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string key = Request["key"];
            if (!string.IsNullOrEmpty(key))
            {
                this.key.Value = key;
            }


            this.destDir.Value= Request["destDir"];
            this.destFilename.Value = Request["destFilename"];
            this.overWrite.Value = Request["overWrite"];


            string dialogType = Request["dialogType"];
            if (!string.IsNullOrEmpty(dialogType))
            {
                this.DialogType_80363B9A5231433EB63943337B32A63.Value = dialogType;
            }

            
        }
    }
}
