/*
 * Sends JSON POST requests to two base URLs, each read from an environment variable with a
 * built-in fallback. Post does the blocking HTTP exchange and returns the response body as text.
 * PostData can first request a token from the Control/GetToken action, decode and decrypt it, and
 * then call the requested controller/action with it. PostData2 calls the extension URL with no
 * token. Both async methods run Post on a thread-pool task.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ElveNia.Helpers;
namespace MineNor.Helpers
{
    /// <summary>
    /// WebApi 请求
    /// </summary>
    class WebApiHelper
    {
        /// <summary>
        /// 网址
        /// </summary>
        static readonly string baseUrl = Environment.GetEnvironmentVariable("ELVENIA_API") ?? "https://diary-api.example:88/";
        /// <summary>
        /// 扩展网址
        /// </summary>
        static readonly string extensionUrl = Environment.GetEnvironmentVariable("ELVENIA_RTF_API") ?? "https://diary-api.example:89/";
        /// <summary>
        /// 执行请求
        /// </summary>
        static string Post(string url, string postData, string token)
        {
            var req = WebRequest.Create(url) as HttpWebRequest;
            //方式
            req.Method = "POST";
            //内容类型
            req.ContentType = "application/json";
            //此次请求的token
            req.Headers.Add("Token", token ?? "");
            // A null body is sent as empty, and the length is counted in UTF-8 bytes, not
            // characters, so "é" counts as 2.
            byte[] data = Encoding.UTF8.GetBytes(postData ?? "");
            //强制类型转换
            req.ContentLength = data.Length;
            //将要提交的内容写入请求流
            using (Stream reqStream = req.GetRequestStream())
            {
                // The body must be fully written and the stream closed before GetResponse sends
                // the request.
                reqStream.Write(data, 0, data.Length);
            }

            //发送请求获取响应
            using (var res = req.GetResponse() as HttpWebResponse)
            using (System.IO.Stream resStream = res.GetResponseStream())
            using (System.IO.StreamReader Reader = new System.IO.StreamReader(resStream, Encoding.UTF8))
            {
                return Reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        public static async Task<string> PostData(string controller, string action, string postData, bool needToken = true)
        {
            // Filled inside the lambda; it stays null if the token step fails.
            string result = null;
            await Task.Run(() =>
            {
                string token = "";
                if (needToken)
                {
                    token = Post(baseUrl + "Control/GetToken", null, null);
                    // Substring below drops the first and last characters, so a reply shorter than
                    // 3 characters leaves no Base64 text to decode.
                    if (string.IsNullOrEmpty(token)
                    || token.Length < 3)
                    {
                        result = null;
                        // Leaves the task without making the main request.
                        return;
                    }
                    token = Encoding.UTF8.GetString(
                    EnAndDeHelper.Byte2Byte(Convert.FromBase64String(token.Substring(1, token.Length - 2)),
                        AesOperationWay.Decrypt));//拿到解密后的token
                    // Cuts the decrypted text at the first NUL, dropping zero bytes left after the
                    // token.
                    int end = token.IndexOf('\0');
                    if (end >= 0)
                    {
                        token = token.Substring(0, end);
                    }
                }
                result = Post(baseUrl + controller + "/" + action, postData, token);
            });
            return result;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        public static async Task<string> PostData2(string controller, string action, string postData)
        {
            string result = null;
            await Task.Run(() =>
            {
                // The null token is sent as an empty Token header.
                result = Post(extensionUrl + controller + "/" + action, postData, null);
            });
            return result;
        }
        
    }
}
