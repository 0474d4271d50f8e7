using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace App.Services
{
    /// <summary>
    /// Utility service for web requests
    /// </summary>
    public class WebApiService
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("WebApi");

        /// <summary>
        /// Web request
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="data">Json data for POST request (leave it null for GET)</param>
        /// <param name="credentialCache">Optional HttpClient authentication</param>
        /// <returns>Http result</returns>

        public static string DoHttpRequest(string url, string data = null, CredentialCache credentialCache = null)
        {
            // Blocks on the async call, so any failure reaches the caller wrapped in an
            // AggregateException. ReportTests reads the message from InnerException for this
            // reason.
            return DoHttpRequestAsync(url, data, credentialCache).Result;
        }

        /// <summary>
        /// Web request
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="data">Json data for POST request (leave it null for GET)</param>
        /// <param name="credentialCache">Optional HttpClient authentication</param>
        /// <param name="httpMethod"></param>
        /// <returns>Http result</returns>

        public static async Task<string> DoHttpRequestAsync(string url,
            string data = null,
            CredentialCache credentialCache = null,
            HttpMethod httpMethod = null)
        {
            if (Program.Config.DebugMode)
            {
                _log.Debug($"DoHttpRequest [{url}] data=[{data}] credentials=[{credentialCache != null}] httpMethod=[{httpMethod}]");
            }
            try
            {
                // A new handler and client are made per call, so the credentials apply to this
                // request alone.
                using (var handler = new HttpClientHandler()
                {
                    Credentials = credentialCache
                })
                {
                    using (var client = new HttpClient(handler))
                    {
                        string result;
                        // A null body always means GET, even when PUT or POST is asked for. A body
                        // with no method given falls through to POST.
                        if (data == null || httpMethod == HttpMethod.Get)
                        {
                            // GetStringAsync throws on a non-success status, as
                            // EnsureSuccessStatusCode does below, so every method fails the same
                            // way.
                            result = await client.GetStringAsync(url);
                        }
                        else
                        {
                            if (httpMethod == HttpMethod.Put)
                            {
                                using (var response = await client.PutAsync(url, new StringContent(data, System.Text.Encoding.UTF8, "application/json")))
                                {
                                    // Without this, an error status would hand back its body as a
                                    // normal result.
                                    response.EnsureSuccessStatusCode();
                                    result = await response.Content.ReadAsStringAsync();
                                }
                            }
                            else
                            {
                                using (var response = await client.PostAsync(url, new StringContent(data, System.Text.Encoding.UTF8, "application/json")))
                                {
                                    response.EnsureSuccessStatusCode();
                                    result = await response.Content.ReadAsStringAsync();
                                }
                            }
                        }
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug($"DoHttpRequest [{url}] response: {result}");
                        }

                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, a bad status included, leaves as ApplicationException prefixed
                // "WebApi error: ". Only the message is carried over, not the inner exception.
                _log.Error($"DoHttpRequest [{url}] error: {e.Message}");
                throw new ApplicationException("WebApi error: " + e.Message);
            }
        }

        /// <summary>
        /// Web request, returns parsed json
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="data">Json data for POST request (leave it null for GET)</param>
        /// <returns>Json object</returns>

        public static JObject DoJsonRequest(string url, object data = null)
        {
            // Blocks like DoHttpRequest, so callers see an AggregateException.
            return DoJsonRequestAsync(url, data).Result;
        }

        /// <summary>
        /// Web request, returns parsed json (async)
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="data">Json data for POST request (leave it null for GET)</param>
        /// <returns>Json object</returns>
        public static async Task<JObject> DoJsonRequestAsync(string url, object data = null)
        {
            // A string is sent as it stands, any other object is serialized with Json.NET, and
            // null makes the request a GET.
            var checkResult = await DoHttpRequestAsync(url, (data == null ? null : (data is string ? (string)data : JsonConvert.SerializeObject(data))));

            try
            {
                // The response must be a JSON object. A top-level array or non-JSON text fails
                // here, and the raw body is logged.
                return JObject.Parse(checkResult);
            }
            catch (Exception e)
            {
                _log.Error($"Error parsing json result [{checkResult}]: {e.Message}");
                throw new ApplicationException("DoJsontRequest error parsing json result: " + e.Message);
            }

        }

    }
}
