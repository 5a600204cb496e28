/*
 * Receives the posted upload form. It consumes the authorize key issued earlier and refuses to
 * replace an existing file unless overWrite is true. It then writes the first posted file under
 * the user-files folder and records success or failure in the cache under the key. The client then
 * gets either a redirect to successUrl or failUrl with a ufuResult parameter, or an HTML-encoded
 * message in the response.
 */
using System;

using System.Web;
using System.IO;

namespace VALRELIO.Services.FileService.UserFiles
{
    public class UserFilesUpload : IHttpHandler
    {
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {

            ProcessUpload(context);

        }

        private void ProcessUpload(HttpContext context)
        {
            context.Response.Cache.SetNoStore();

            // These values come from the form body only, while the key handler reads the combined
            // request collections.
            string destDir = context.Request.Form["destDir"];
            string destFilename=context.Request.Form["destFilename"];
            string key = context.Request.Form["key"];
            string successUrl = context.Request.Form["successUrl"];
            string overWrite = context.Request.Form["overWrite"];
            string diskFilename="";

            // Validation removes the key from the cache. A later existence refusal or failed save
            // still uses up the key, and the client needs a new one.
            if (UserFilesManager.ValidateAuthorizeKey(key, destDir, destFilename))
            {
                // Any value other than "true" (case ignored), including a missing field, means no
                // overwrite.
                if (string.IsNullOrEmpty(overWrite) || overWrite.ToLower() != "true")
                {
                    string dir = Path.Combine(UserFilesManager.UserFilesDir, destDir);
                    string fileFullName = Path.Combine(dir, destFilename);
                    if (File.Exists(fileFullName))
                    {
                        string errMsg = "上传失败，文件已存在：" + dir + "\\" + destFilename;
                        ProcessUploadFail(context, key, errMsg);
                        return;
                    }
                }
                

                Exception ex=null;
                if (SavePostedFile(context, destDir, destFilename, ref diskFilename, ref ex))
                {

                    UserFilesManager.AddUploadResultToMemoryCache(key, true, "");

                    if (!string.IsNullOrEmpty(successUrl))
                    {
                        // Example: with application path /app, ~/done.aspx becomes /app/done.aspx.
                        if (successUrl.StartsWith("~/"))
                        {
                            string currentWebRootDir = HttpContext.Current.Request.ApplicationPath;
                            if (!currentWebRootDir.EndsWith("/"))
                            {
                                currentWebRootDir += "/";
                            }
                            successUrl = currentWebRootDir + successUrl.Substring(2, successUrl.Length - 2);
                        }

                        // Example: /done.aspx?id=5 becomes /done.aspx?id=5&ufuResult=success, and
                        // /done.aspx becomes /done.aspx?ufuResult=success.
                        if (successUrl.IndexOf("?") > 0)
                        {
                            successUrl += "&";
                        }
                        else
                        {
                            successUrl += "?";
                        }
                        successUrl += "ufuResult=success";

                        // Response.Redirect with one argument ends the response, so nothing after
                        // it runs for this request.
                        context.Response.Redirect(successUrl);
                        
                    }
                    else
                    {
                        context.Response.Write("上传成功，已存储为："+HttpUtility.HtmlEncode(diskFilename));
                    }
                }
                else
                {
                    string errMsg="";
                    if (ex != null)
                    {
                        errMsg = "上传失败：\r\n" + ex.StackTrace;
                    }
                    else
                    {
                        errMsg = "上传失败，文件未保存成功，请检查网站对预设的存储位置是否具有写入权限";
                    }
                    ProcessUploadFail(context, key,errMsg);
                }

                

            }
            else
            {
                // A rejected key is still used to store the failure, so a result query with that
                // same key reports fail.
                ProcessUploadFail(context, key,"上传授权码不合法："+key);
            }

        }

        /// <summary>
        /// Stores the failure before responding, so a client that queries with the key sees fail
        /// even when it was redirected. The error text is URL-encoded into the redirect query.
        /// </summary>
        private void ProcessUploadFail(HttpContext context,string authorizeKey,string errorMsg)
        {
            UserFilesManager.AddUploadResultToMemoryCache(authorizeKey, false, errorMsg);

            string failUrl = context.Request.Form["failUrl"];


            if (!string.IsNullOrEmpty(failUrl))
            {


                if (failUrl.IndexOf("?") > 0)
                {
                    failUrl += "&";
                }
                else
                {
                    failUrl += "?";
                }
                failUrl += "ufuResult=fail&ufuError="+HttpUtility.UrlEncode(errorMsg);

                context.Response.Redirect(failUrl);
            }
            else
            {
                context.Response.Write(HttpUtility.HtmlEncode(errorMsg));
            }

        }

        private bool SavePostedFile(HttpContext context,string destDir,string destFilename,ref string diskFilename,ref Exception ex)
        {
            FileStream fs = null;
            try
            {
                // Only the first file in the request is saved. If no file is posted, the index
                // throws and the caller receives the exception.
                HttpPostedFile uploadedFile = context.Request.Files[0];

                string dir = Path.Combine(UserFilesManager.UserFilesDir, destDir);
                string filename = Path.Combine(dir, destFilename);

                diskFilename = filename;

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }


                // Truncate empties an existing file. CreateNew fails if the file appears in the
                // meantime. FileShare.None blocks other access while writing.
                if (File.Exists(filename))
                {
                    fs = new FileStream(filename, FileMode.Truncate, FileAccess.Write, FileShare.None);
                }
                else
                {
                    fs = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }

                int uploadFileSize = uploadedFile.ContentLength;

                byte[] fileContent = new byte[uploadFileSize];
                // The whole upload is buffered in memory at its reported length and read with a
                // single call.
                uploadedFile.InputStream.Read(fileContent, 0, uploadFileSize);

                fs.Write(fileContent, 0, uploadFileSize);
                fs.Flush();
                fs.Close();

                return true;
            }
            catch (Exception ex1)            {
                ex = ex1;
                return false;
            }
            finally
            {
                // Covers the exception path; on success the stream is already closed and closing
                // it again has no effect.
                if (fs != null)
                {
                    fs.Close();
                }
            }

        }
    }
}
