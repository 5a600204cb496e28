/*
 * Drives the user-files site end to end over HTTP. Each test gets a key from GetAuthorizeKey.ashx
 * for a destination, posts a multipart form with that key to UserFilesUpload.ashx, and then checks
 * the text reply, the redirect or the bytes written to disk under src/UserFiles. All helpers share
 * one HttpClient and one per-run folder name, so every key and stored file belongs to this run. A
 * key must be fetched before the upload that uses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace VALRELIO.Services.FileService.UserFiles.Tests
{
    // Talks HTTP to the site that ./start serves on 127.0.0.1:$PORT (fastcgi-mono-server4 behind nginx).
    public class UserFilesSiteTests
    {
        private static readonly string Site = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080") + "/";
        /// <summary>
        /// Goes four levels up from the test binary's folder and then into src/UserFiles. The
        /// on-disk assertions only hold when the site serves from this same checkout.
        /// </summary>
        private static readonly string UserFilesDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/UserFiles"));
        // a folder of this run's own, so that runs do not depend on each other
        private static readonly string Dir = "test-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Redirects are not followed, so the redirect test sees the 302 and its Location header.
        /// BaseAddress lets every call pass a relative handler name.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Site) };

        private static string Get(string query)
        {
            // .Result blocks on the call. GetStringAsync throws on a non-success status, so a
            // handler error fails the test here rather than at an assertion.
            return Client.GetStringAsync("GetAuthorizeKey.ashx?" + query).Result;
        }

        private static string KeyFor(string destFilename, string destDir = null)
        {
            // Both parts are escaped, unlike the hand-built queries in the tests, so a destDir
            // such as ../test-… reaches the handler intact.
            string answer = Get("destDir=" + Uri.EscapeDataString(destDir ?? Dir) + "&destFilename=" + Uri.EscapeDataString(destFilename));
            // Takes the text between the quotes after key: in the handler's JSON-like reply, so
            // {…,key:"abc"} yields abc.
            return Regex.Match(answer, "key:\"([^\"]*)\"").Groups[1].Value;
        }

        private static HttpResponseMessage Post(string url, byte[] content, params string[] fields)
        {
            var form = new MultipartFormDataContent();
            // fields holds name, value pairs: for i = 0, 2, 4, … fields[i] is the name and
            // fields[i+1] is its value. An odd count throws on the last name.
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Add(new StringContent(fields[i + 1]), fields[i]);
            }
            if (content != null)
            {
                // The file part always carries the filename upload.bin. The name the file is
                // stored under comes from the destFilename field.
                form.Add(new ByteArrayContent(content), "file", "upload.bin");
            }
            return Client.PostAsync(url, form).Result;
        }

        private static HttpResponseMessage Upload(string destFilename, string key, byte[] content, params string[] fields)
        {
            // The three standard pairs go first and extras such as overWrite or successUrl are
            // appended, keeping the pairing that Post expects.
            return Post("UserFilesUpload.ashx", content, new[] { "destDir", Dir, "destFilename", destFilename, "key", key }.Concat(fields).ToArray());
        }

        private static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        private static byte[] Stored(string destFilename)
        {
            return File.ReadAllBytes(Path.Combine(UserFilesDir, Dir, destFilename));
        }

        [Fact]
        public void GetAuthorizeKey_HandsOutAKeyForAPathUnderUserFiles()
        {
            string answer = Get("destDir=" + Dir + "&destFilename=key.txt");

            // 36 characters of hex digits and hyphens is the shape of a hyphenated GUID.
            // fileExists is false because this run's folder is new.
            Assert.Matches("^\\{success:true,error:\"\",fileExists:false,key:\"[0-9a-f-]{36}\"\\}$", answer);
        }

        [Fact]
        public void CheckFileExists_SaysWhetherTheFileIsThere()
        {
            string query = "cmd=checkFileExists&destDir=" + Dir + "&destFilename=exists.txt";
            Assert.Contains("fileExists:false", Get(query));

            Upload("exists.txt", KeyFor("exists.txt"), new byte[] { 1 });

            Assert.Equal("{success:true,error:\"\",fileExists:true}", Get(query));
        }

        [Fact]
        public void QueryUploadResult_AfterAnUpload_SaysSuccess()
        {
            string key = KeyFor("result.txt");
            Upload("result.txt", key, new byte[] { 1 });

            Assert.Equal("{result:\"success\",error:\"\"}", Get("cmd=queryUplaodResult&key=" + key));
        }

        [Fact]
        public void Upload_StoresTheExactBytesPosted()
        {
            // 3 MiB of bytes from a fixed seed, so the content is the same on every run.
            byte[] content = new byte[3 * 1024 * 1024];
            new Random(1).NextBytes(content);

            HttpResponseMessage response = Upload("bytes.bin", KeyFor("bytes.bin"), content);

            Assert.StartsWith("上传成功", Text(response));
            Assert.Equal(content, Stored("bytes.bin"));
        }

        [Fact]
        public void UploadDialog_FillsItsHiddenFieldsAndPostsTheFileToTheUploadHandler()
        {
            string key = KeyFor("dialog.txt");
            string page = Client.GetStringAsync("UserFilesUploadDialog.aspx?key=" + key + "&destDir=" + Dir + "&destFilename=dialog.txt&overWrite=true&dialogType=t").Result;

            Match form = Regex.Match(page, "<form [^>]*enctype=\"multipart/form-data\"[^>]*action=\"([^\"]*)\"");
            Assert.Equal("UserFilesUpload.ashx", form.Groups[1].Value);
            // Flattens each hidden input into name, value, name, value, the shape Post takes, so
            // the page's own fields are posted back unchanged.
            string[] fields = Regex.Matches(page, "<input type=\"hidden\"[^>]* name=\"([^\"]*)\" value=\"([^\"]*)\"")
                .SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Value }).ToArray();
            // SkipWhile drops any hidden inputs before destDir. Take(10) checks five pairs in
            // order and ignores any that come after them.
            Assert.Equal(new[] { "destDir", Dir, "key", key, "destFilename", "dialog.txt", "overWrite", "true", "DialogType_80363B9A5231433EB63943337B32A63", "t" },
                fields.SkipWhile(f => f != "destDir").Take(10));

            HttpResponseMessage response = Post(form.Groups[1].Value, Encoding.UTF8.GetBytes("from the dialog"), fields);

            Assert.StartsWith("上传成功", Text(response));
            Assert.Equal("from the dialog", Encoding.UTF8.GetString(Stored("dialog.txt")));
        }

        [Fact]
        public void PathThatLeavesUserFiles_GetsAnEmptyKey()
        {
            // One destDir climbs out through .. and one destFilename climbs two levels. Both get
            // an empty key.
            Assert.Equal("", KeyFor("a.txt", "../" + Dir));
            Assert.Equal("", KeyFor("../../a.txt"));
        }

        [Fact]
        public void Key_WorksOnce_AndABadKeyIsRefused()
        {
            string key = KeyFor("once.txt");
            // overWrite is sent both times, so the second upload can be refused only for the
            // reused key and not for the existing file.
            Assert.StartsWith("上传成功", Text(Upload("once.txt", key, new byte[] { 1 }, "overWrite", "true")));

            Assert.Equal("上传授权码不合法：" + key, Text(Upload("once.txt", key, new byte[] { 2 }, "overWrite", "true")));
            Assert.Equal(new byte[] { 1 }, Stored("once.txt"));

            string wrongKey = Guid.NewGuid().ToString();
            Assert.Equal("上传授权码不合法：" + wrongKey, Text(Upload("once.txt", wrongKey, new byte[] { 2 })));
            Assert.Equal("{result:\"fail\",error:\"上传授权码不合法：" + wrongKey + "\"}", Get("cmd=queryUplaodResult&key=" + wrongKey));
            // the message is HTML: the key in it is encoded, not taken as markup
            Assert.Equal("上传授权码不合法：a&amp;lt;b", Text(Upload("once.txt", "a&lt;b", new byte[] { 2 })));

            // A key that was issued but never used reports canceled rather than fail.
            Assert.Equal("{result:\"canceled\",error:\"\"}", Get("cmd=queryUplaodResult&key=" + KeyFor("never.txt")));
        }

        [Fact]
        public void ExistingFile_IsRefusedWithoutOverWrite_AndReplacedWithIt()
        {
            Upload("existing.txt", KeyFor("existing.txt"), new byte[] { 1 });

            // Each attempt fetches a fresh key because a key works only once.
            Assert.StartsWith("上传失败，文件已存在", Text(Upload("existing.txt", KeyFor("existing.txt"), new byte[] { 2 })));
            Assert.Equal(new byte[] { 1 }, Stored("existing.txt"));

            // The value TRUE is accepted, so overWrite is matched without regard to case.
            Assert.StartsWith("上传成功", Text(Upload("existing.txt", KeyFor("existing.txt"), new byte[] { 3 }, "overWrite", "TRUE")));
            Assert.Equal(new byte[] { 3 }, Stored("existing.txt"));
        }

        [Fact]
        public void Upload_RedirectsToSuccessUrlAndFailUrl()
        {
            HttpResponseMessage success = Upload("redirect.txt", KeyFor("redirect.txt"), new byte[] { 1 }, "successUrl", "~/done.htm?a=1");
            Assert.Equal(HttpStatusCode.Found, success.StatusCode);
            // ~/ resolves to the site root, and ufuResult is joined with & because the URL already
            // has a query.
            Assert.Equal("/done.htm?a=1&ufuResult=success", success.Headers.Location.OriginalString);

            // no file posted: saving fails, and the error, stack trace and all, goes into the failUrl
            HttpResponseMessage fail = Upload("nofile.txt", KeyFor("nofile.txt"), null, "failUrl", "/failed.htm");
            Assert.Equal(HttpStatusCode.Found, fail.StatusCode);
            string location = fail.Headers.Location.OriginalString;
            // failUrl has no query, so ufuResult is joined with ? and ufuError follows it,
            // URL-encoded.
            Assert.StartsWith("/failed.htm?ufuResult=fail&ufuError=", location);
            // 9 is the length of "ufuError=", so Substring starts at the encoded message itself.
            Assert.StartsWith("上传失败：\r\n", WebUtility.UrlDecode(location.Substring(location.IndexOf("ufuError=") + 9)));
        }

        [Fact]
        public void RequestWithoutDestDir_AnswersSuccessFalse()
        {
            // Both the key request and the checkFileExists command answer success:false when
            // destDir is missing.
            Assert.StartsWith("{success:false,", Get("destFilename=a.txt"));
            Assert.StartsWith("{success:false,", Get("cmd=checkFileExists&destFilename=a.txt"));
        }
    }
}
