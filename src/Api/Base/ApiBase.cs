/*
 * Gives API controllers a debug log of each incoming request and a common JSON envelope for their
 * responses. LogRequestAsync reads the raw request body as text and passes it to the string
 * overload. The JObject overload serializes its argument and also ends in the string overload.
 * That overload writes a single entry with path, query string, method, headers and body. Header
 * values whose names IsSensitiveHeader matches are replaced with "***". ApiResult carries a
 * success flag plus optional data and message, and null data or message is left out of the
 * serialized JSON.
 */
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using log4net;
using System.IO;
using System.Text;

namespace App.Api.Base
{
    public class ApiBase : ControllerBase
    {
        private static readonly ILog _log = LogManager.GetLogger("BaseController");

        protected async Task LogRequestAsync()
        {
            string rawBody = "";
            // The reader is created with leaveOpen set to true, so disposing it does not close the
            // request body. Reading still moves the body stream to its end, and its position is
            // not reset here.
            using (StreamReader reader = new
             StreamReader(HttpContext.Request.Body, Encoding.UTF8, true, 1024, true))
            {
                rawBody = await reader.ReadToEndAsync();
            }
            LogRequest(rawBody);
        }


        protected void LogRequest(JObject data)
        {
            LogRequest(JsonConvert.SerializeObject(data));
        }

        protected void LogRequest(string data)
        {
            // Headers are joined as "Name=value" pairs separated by commas. A header with several
            // values appears as the single joined string that StringValues.ToString produces.
            _log.Debug(
                $"LogRequest\n" +
                $"    Path: {HttpContext.Request.Path}\n" +
                $"    QueryString: {HttpContext.Request.QueryString}\n" +
                $"    Method: {HttpContext.Request.Method}\n" +
                $"    Headers: {string.Join(", ", HttpContext.Request.Headers.Select(i => $"{i.Key}={(IsSensitiveHeader(i.Key) ? "***" : i.Value.ToString())}"))}\n" +
                $"    Body: {data}");
        }

        private static bool IsSensitiveHeader(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Matching is case-insensitive and by substring, so "X-Api-Key", "Set-Cookie" and
            // "Authorization" are all masked, while "Host" is logged in full. A null or empty name
            // is never masked.
            return name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("authorization", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// API 回傳資料結構
        /// </summary>
        public class ApiResult<T>
        {
            /// <summary>
            /// 請求是否順利
            /// </summary>
            public bool Success { get; set; }

            /// <summary>
            /// 回傳的資料
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public T Data { get; set; }

            /// <summary>
            /// 回傳訊息
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Message { get; set; }

            /// <summary>
            /// 成功
            /// </summary>
            /// <returns></returns>
            public static ApiResult<T> Ok()
            {
                // Data stays at its default value and Message stays null. For a reference type T,
                // both are therefore omitted from the JSON. For a value type T, Data holds its
                // default value, so it is still written.
                return new ApiResult<T> { Success = true };
            }

            /// <summary>
            /// 成功並附上資料
            /// </summary>
            /// <param name="data"></param>
            /// <param name="message"></param>
            /// <returns></returns>
            public static ApiResult<T> Ok(T data, string message = null)
            {
                return new ApiResult<T> { Success = true, Data = data, Message = message };
            }

            /// <summary>
            /// 失敗並說明
            /// </summary>
            /// <param name="message"></param>
            /// <returns></returns>
            public static ApiResult<T> Error(string message)
            {
                // An error result carries only the flag and the message. Data keeps its default,
                // so it is dropped from the JSON for reference types.
                return new ApiResult<T> { Success = false, Message = message };
            }
        }

        /// <summary>
        /// API 回傳資料結構
        /// </summary>
        public class ApiResult : ApiResult<object>
        {
        }
    }
}
