/*
 * Keeps the server-side state of the upload flow in the process-wide MemoryCache. That state is a
 * one-time authorize key tied to a relative destination path, and later an upload result stored
 * under a key built from the same authorize key. Each method that maps a caller's path first
 * checks that it stays inside one user-files folder under the application root. The calls run in
 * order: issue a key, validate and consume it at upload, store the result, then query the result.
 * Entries expire after twelve hours.
 */
using System;
using System.Web;
using System.Runtime.Caching;
using System.IO;

namespace VALRELIO.Services.FileService.UserFiles
{
    public class UserFilesManager
    {
        public static string VALRELIO_SERVICES_FILESERVICE_USERFILES_DIR = "UserFiles";
        public static string VALRELIO_SERVICES_FILESERVICE_USERFILES_CACHE_KEY_PREFIX = "Cache.Fs.UserFiles.AuthorizeKey.";

        /// <summary>
        /// Resolved lazily on first use because it needs HttpContext.Current; once set, it is
        /// reused for the life of the process.
        /// </summary>
        private static string _userFilesDir = string.Empty;
        public static string UserFilesDir
        {
            get
            {
                if (string.IsNullOrEmpty(_userFilesDir))
                {
                    string currentWebRootDir = HttpContext.Current.Request.ApplicationPath;
                    if(!currentWebRootDir.EndsWith("/")){
                        currentWebRootDir+="/";
                    }
                    // Example: an application at /app maps /app/UserFiles to its physical folder.
                    // The trailing backslash added below makes later prefix tests match whole
                    // folder names only.
                    string userFilesVirtualDir = currentWebRootDir + VALRELIO_SERVICES_FILESERVICE_USERFILES_DIR;
                    _userFilesDir = HttpContext.Current.Server.MapPath(userFilesVirtualDir);
                    if (!_userFilesDir.EndsWith("\\"))
                    {
                        _userFilesDir += "\\";
                    }
                }

                return _userFilesDir;
            }
        }


        public static string UFU_UPLOAD_OPRATION_RESULT_SUCCESS = "success";
        public static string UFU_UPLOAD_OPRATION_RESULT_FAIL = "fail";
        public static string UFU_UPLOAD_OPRATION_RESULT_CANCELED = "canceled";


       
        private static bool _destDirIsValidate(string destDir)
        {
            // GetFullPath resolves ".." segments before the comparison. A destDir of ..\x resolves
            // outside the root and fails. An empty destDir resolves to the root itself and passes,
            // because the trailing backslash is added before the test.
            string baseDir = Path.GetFullPath(UserFilesDir);
            string fullDir = Path.GetFullPath(Path.Combine(baseDir, destDir));
            if (!fullDir.EndsWith("\\"))
            {
                fullDir += "\\";
            }
            return fullDir.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static bool _destFileIsValidate(string destDir, string destFilename)
        {
            if (!_destDirIsValidate(destDir))
            {
                return false;
            }
            string baseDir = Path.GetFullPath(UserFilesDir);
            string fullFileName = Path.GetFullPath(Path.Combine(baseDir, destDir, destFilename));
            // The length test rejects a name that resolves to the root folder itself, such as an
            // empty destFilename.
            return fullFileName.Length > baseDir.Length && fullFileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetAuthorizeKeyBeforeUploadUserFile(string destDir,string destFilename,out bool fileAlreadyExists)
        {
            //首先验证格式是否合法，如果合法然后再生成授权码
            if (!_destFileIsValidate(destDir, destFilename))
            {
                fileAlreadyExists = false;
                return "";
            }

            string fullFileName = Path.Combine(UserFilesDir,destDir, destFilename);
            if (File.Exists(fullFileName))
            {
                fileAlreadyExists = true;
            }
            else
            {
                fileAlreadyExists = false;
            }

            // The GUID is the token sent back to the client. The cache stores only the relative
            // path destDir plus destFilename, which ValidateAuthorizeKey later compares as a plain
            // string.
            string key = Guid.NewGuid().ToString();
            string cacheKey = VALRELIO_SERVICES_FILESERVICE_USERFILES_CACHE_KEY_PREFIX + key;

            string cachendFileFullName = Path.Combine(destDir, destFilename);
           
            

           
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddHours(12));  //授权码缓存12小时，如果12小时还没有完成文件上传，缓存自动释放

            MemoryCache.Default.Add(new CacheItem(cacheKey, cachendFileFullName), policy);

            return key;
            
        }

        public static bool FileExists(string destDir, string destFilename)
        {
            if (!_destFileIsValidate(destDir, destFilename))
            {
                return false;
            }

            string fullFileName = Path.Combine(UserFilesDir, destDir, destFilename);
            if (File.Exists(fullFileName))
            {
                return true;
            }
            else
            {
                return false;
            }


        }

        public static bool ValidateAuthorizeKey(string authorizeKey,string destDir,string destFilename)
        {
            if(string.IsNullOrEmpty(authorizeKey)){
                return false;
            }

            string cacheKey = VALRELIO_SERVICES_FILESERVICE_USERFILES_CACHE_KEY_PREFIX + authorizeKey;
            // The comparison is exact and case-sensitive. The upload must send the same destDir
            // and destFilename spelling that was used when the key was issued.
            string cachendFileFullName = Path.Combine(destDir, destFilename);

            if (!_destFileIsValidate(destDir, destFilename))
            {
                return false;
            }

            if (MemoryCache.Default.Contains(cacheKey))
            {
                string desFileFullName = (string)MemoryCache.Default.Get(cacheKey);
                bool result = (desFileFullName == cachendFileFullName);
                // After a match, a second upload with the same key fails. A mismatch leaves the
                // key usable until it expires.
                if (result) //只能验证成功一次
                {
                    MemoryCache.Default.Remove(cacheKey);
                }
                return result;
            }
            else
            {
                return false;
            }
        }


        public static void AddUploadResultToMemoryCache(string authorizeKey, bool uploadSuccess, string errorMsg)
        {
            UploadResult uploadResult = new UploadResult();
            uploadResult.result = uploadSuccess ? UFU_UPLOAD_OPRATION_RESULT_SUCCESS : UFU_UPLOAD_OPRATION_RESULT_FAIL;
            uploadResult.error = errorMsg;

            // The prefix already ends with a dot, so result keys contain two dots in a row.
            // QueryUploadResultFromCahce builds the identical string, so both must change
            // together.
            string cacheKey = VALRELIO_SERVICES_FILESERVICE_USERFILES_CACHE_KEY_PREFIX+".UploadResult."+ authorizeKey;

      
 
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddHours(12));  //结果缓存12小时


            // MemoryCache.Add does not replace an entry, so if a result is already stored for this
            // key, the first one is kept.
            MemoryCache.Default.Add(new CacheItem(cacheKey, uploadResult), policy);

        }

        public static UploadResult QueryUploadResultFromCahce(string authorizeKey)
        {
            string cacheKey = VALRELIO_SERVICES_FILESERVICE_USERFILES_CACHE_KEY_PREFIX + ".UploadResult." + authorizeKey;

            if (MemoryCache.Default.Contains(cacheKey))
            {
                return (UploadResult)MemoryCache.Default.Get(cacheKey);
            }
            else
            {
                // A missing result is reported as canceled. This covers a key that never uploaded
                // and a result that has expired.
                UploadResult uploadResult = new UploadResult();
                uploadResult.result = UFU_UPLOAD_OPRATION_RESULT_CANCELED;
                uploadResult.error = "";
                return uploadResult;
            }

        }
       
    }



    /// <summary>
    /// Holds the result word (success, fail or canceled) and the error text returned to the client
    /// that queries by key.
    /// </summary>
    public class UploadResult
    {
        public string result
        {
            get;
            set;
        }
        public string error
        {
            get;
            set;
        }
    }
}
