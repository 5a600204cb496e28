/*
 * Answers the client's calls before and after an upload as hand-built JSON-like text. The cmd
 * parameter selects one of three replies: the cached upload result for a key, whether a target
 * file exists, or, by default, a new authorize key for a destination. Each path calls
 * UserFilesManager. Any exception becomes a failure object that carries the encoded message.
 */
using System;

using System.Web;


namespace VALRELIO.Services.FileService.UserFiles
{
    public class GetAuthorizeKey : IHttpHandler
    {

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Any cmd other than the two named values, including a missing one, falls through to
        /// issuing a key. No-store keeps keys and results out of caches.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Cache.SetNoStore();

            string cmd = context.Request["cmd"];
            if (!string.IsNullOrEmpty(cmd) && cmd == "queryUplaodResult")
            {
                ProcessQueryUplaodResult(context);
                return;
            }
            if (!string.IsNullOrEmpty(cmd) && cmd == "checkFileExists")
            {
                ProcessCheckFileExists(context);
                return;
            }

            ProcessGetAuthorizeKey(context);

        }

        /// <summary>
        /// Used for message text that is placed between double quotes in the response strings.
        /// </summary>
        private string _myEncodeJsonString(string stringValue)
        {
            return HttpContext.Current.Server.HtmlEncode(stringValue).Replace("\"", "\\\"").Replace("\\","\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private void ProcessQueryUplaodResult(HttpContext context)
        {
            try
            {
                string authorizeKey = context.Request["key"];

                // An unknown or expired key returns a canceled result with an empty error, not
                // null.
                UploadResult uploadResult = UserFilesManager.QueryUploadResultFromCahce(authorizeKey);
                context.Response.Write("{result:\"" + uploadResult.result + "\",error:\"" + _myEncodeJsonString(uploadResult.error) + "\"}");
            }
            catch (Exception ex)
            {
                context.Response.Write("{result:\"" + UserFilesManager.UFU_UPLOAD_OPRATION_RESULT_FAIL + "\",error:\"" + _myEncodeJsonString(ex.Message) + "\"}");
            }
        }

        private void ProcessCheckFileExists(HttpContext context)
        {
            try
            {
                string destDir = context.Request["destDir"];
                string destFilename = context.Request["destFilename"];

                // A path that resolves outside the user-files root returns false, not an
                // exception.
                bool fileExists=UserFilesManager.FileExists(destDir, destFilename);

                context.Response.Write("{success:true,error:\"\"," +
                    string.Format("fileExists:{0}",fileExists?"true":"false")
                + "}");

            }
            catch (Exception ex)
            {
                context.Response.Write("{success:false,error:\"" + _myEncodeJsonString(ex.Message) +
               "\"," +
                "}");

            }
        }

        private void ProcessGetAuthorizeKey(HttpContext context)
        {
            try
            {
                string destDir = context.Request["destDir"];
                string destFilename = context.Request["destFilename"];

                bool fileExists;
                // If the destination fails validation, the key is an empty string and success is
                // still true, so callers must test the key itself.
                string authorizeKey=UserFilesManager.GetAuthorizeKeyBeforeUploadUserFile(destDir, destFilename, out fileExists);

                context.Response.Write("{success:true,error:\"\"," +
                    string.Format("fileExists:{0},key:\"{1}\"", fileExists ? "true" : "false", authorizeKey)
                + "}");

            }
            catch (Exception ex)
            {
                context.Response.Write("{success:false,error:\"" + _myEncodeJsonString(ex.Message) +
               "\"," +
                "}");

            }
        }
    }
}
