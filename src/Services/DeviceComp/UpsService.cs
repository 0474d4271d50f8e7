/*
 * Reads UPS status, output and battery readings into a shared data object, and sends power-down or
 * power-cycle commands to configured supplier groups, all over a JSON HTTP API. Each public entry
 * point first calls Authenticate to get a bearer token and passes it to every later request.
 * GetCmData fills the DTO with three independent GET requests. The shutdown and reset methods
 * first resolve supplier ids by name through GetGroupSuppliers and then POST an action to each id.
 * Both HTTP helpers wrap any failure in an ApplicationException with the message "Ups api call
 * error", so callers can log it briefly.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using log4net.Config;
using log4net.Util;


namespace App.Services.DeviceComp
{
    class UpsService
    {
        /// <summary>
        /// One static logger named "Ups" is shared by every method, and each method writes to it.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("Ups");

        /// <summary>
        /// Never throws: every failure is logged and, outside dev mode, added to the DTO as an
        /// error prefixed with the component key and number. The three readings sit in separate try
        /// blocks, so a failed status call still lets output and battery values be filled. A failed
        /// authentication skips all three. Missing JSON fields leave the matching DTO properties
        /// null.
        /// </summary>
        public static void GetCmData(CmAllDataDto dto, DeviceComponentConfig component)
        {
            try
            {
                // Tags every log line written during this call with the component. The finally
                // block clears the tag so it does not leak into later work on the same logical
                // thread.
                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                if (string.IsNullOrEmpty(Program.Config.UpsAuthUrl))
                {
                    throw new ApplicationException("UpsAuthUrl not configured");
                }
                if (Program.Config.DevMode)
                {
                    throw new ApplicationException("Dev mode");
                }
                // Blocks on the async call; this is acceptable here because GetCmDataAsync runs
                // this method on a thread-pool thread.
                var accessToken = Authenticate().Result;
                // Get status
                try
                {
                    var jsonResult = DoJsonGetRequest(Program.Config.UpsStatusUrl, accessToken).Result;
                    dto.UStatus = jsonResult?.SelectToken("mode")?.Value<string>();
                }
                catch (Exception e)
                {
                    _log.Error("GetCmData [status] error: " + e.Message);
                    if (!Program.Config.DevMode)
                    {
                        dto.AddError($"{component.Key} - {component.Number} - {e.Message}");
                    }
                }
                // Get output
                try
                {
                    var jsonResult = DoJsonGetRequest(Program.Config.UpsOutputUrl, accessToken).Result;
                    // activePower is read as a nullable int, so an absent field gives null instead
                    // of throwing.
                    dto.UOuputPower = jsonResult?.SelectToken("measures.activePower")?.Value<int?>();
                    decimal? voltage = jsonResult?.SelectToken("measures.voltage")?.Value<decimal?>();
                    if (voltage != null)
                    {
                        // Math.Round on a decimal rounds half to even: 229.6 becomes 230, 229.5
                        // becomes 230, and 230.5 also becomes 230.
                        dto.UInputVoltage = Convert.ToInt32(Math.Round((decimal) voltage));
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"GetCmData [{Program.Config.UpsOutputUrl}] error: " + e.Message);
                    if (!Program.Config.DevMode)
                    {
                        dto.AddError($"{component.Key} - {component.Number} - {e.Message}");
                    }
                }
                // Get power bank info
                try
                {
                    var jsonResult = DoJsonGetRequest(Program.Config.UpsPowerBankUrl, accessToken).Result;
                    dto.UBatteryStatus = jsonResult?.SelectToken("status.health")?.Value<string>();
                    dto.UBatteryRemaining = jsonResult?.SelectToken("measures.remainingTime")?.Value<int?>();
                }
                catch (Exception e)
                {
                    _log.Error($"GetCmData [{Program.Config.UpsPowerBankUrl}] error: " + e.Message);
                    if (!Program.Config.DevMode)
                    {
                        dto.AddError($"{component.Key} - {component.Number} - {e.Message}");
                    }
                }
                _log.Debug($"GetCmData - UStatus=[{dto.UStatus}], UOuputPower=[{dto.UOuputPower}], UInputVoltage=[{dto.UInputVoltage}], UBatteryStatus=[{dto.UBatteryStatus}], UBatteryRemaining=[{dto.UBatteryRemaining}]");
            }
            catch(Exception e)
            {
                // ApplicationExceptions are raised deliberately with readable messages, so only
                // their message is logged. Any other exception is logged together with its stack
                // trace.
                _log.Error("GetCmData error: " + e.Message, e is ApplicationException? null : e);
                if (!Program.Config.DevMode)
                {
                    dto.AddError($"{component.Key} - {component.Number} - {e.Message}");
                }
            }
            finally
            {
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }

        /// <summary>
        /// Runs the blocking GetCmData on the thread pool. The returned task completes without
        /// faulting, because GetCmData records errors instead of throwing them.
        /// </summary>
        public static Task GetCmDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
        {
            return Task.Run(() => GetCmData(dto, component));
        }

        /// <summary>
        /// Posts a password grant to UpsAuthUrl without an Authorization header and returns the
        /// access_token field. Any failure, including an empty token, is rethrown as an
        /// ApplicationException that carries only the message.
        /// </summary>
        private static async Task<string> Authenticate()
        {
            if (Program.Config.DebugMode)
            {
                _log.Debug($"Authenticate [{Program.Config.UpsAuthUrl}] user [{Program.Config.UpsUsername}]");
            }

            try
            {
                var data = JsonConvert.SerializeObject(new
                {
                    username = Program.Config.UpsUsername,
                    password = Program.Config.UpsPassword,
                    grant_type = "password",
                    client_id = "GUIAccess",
                });
                var response = await DoJsonPostRequest(Program.Config.UpsAuthUrl, null, data);
                // JObject.Parse throws if the response body is not a JSON object, and the catch
                // below turns that into an authentication failure.
                var jsonResult = JObject.Parse(response);
                var accessToken = jsonResult?.SelectToken("access_token")?.Value<string>();
                if (string.IsNullOrEmpty(accessToken))
                {
                    throw new ApplicationException("Failed to get access token");
                }
                if (Program.Config.DebugMode)
                {
                    _log.Debug($"Authenticate [{Program.Config.UpsAuthUrl}] success");
                }
                return accessToken;
            }
            catch (Exception e)
            {
                _log.Error($"Ups authentication failed for username [{Program.Config.UpsUsername}]: {e.Message}");
                throw new ApplicationException($"Ups authentication failed: {e.Message}");
            }
        }

        /// <summary>
        /// Resolves both group suppliers in one pass and powers down group 1 before group 2. A
        /// group that is not found is skipped without error, so "OK" can come back with nothing
        /// sent. If the group 1 request throws, group 2 is not attempted.
        /// </summary>
        public static async Task<string> UpsShutdown()
        {
            var accessToken = await Authenticate();
            var groups = await GetGroupSuppliers(accessToken);
            if (!string.IsNullOrEmpty(groups.Group1Id))
            {
                var url = Program.Config.UpsPowerService + "suppliers/" + groups.Group1Id + "/actions/powerDown";
                await DoJsonPostRequest(url, accessToken);
            }
            if (!string.IsNullOrEmpty(groups.Group2Id))
            {
                var url = Program.Config.UpsPowerService + "suppliers/" + groups.Group2Id + "/actions/powerDown";
                await DoJsonPostRequest(url, accessToken);
            }
            return "OK";
        }

        /// <summary>
        /// Unlike UpsShutdown, this throws when the group's supplier is not found, and it sends
        /// powerCycle instead of powerDown.
        /// </summary>
        public static async Task<string> UpsGroup1Reset()
        {
            _log.Info("UpsGroup1Reset");
            var accessToken = await Authenticate();
            var groups = await GetGroupSuppliers(accessToken, 1);
            if (string.IsNullOrEmpty(groups.Group1Id))
            {
                throw new ApplicationException($"Could not find group 1 [{Program.Config.UpsGroup1SupplierName}] suppier");
            }
            // The action URL is UpsPowerService plus "suppliers/{id}/actions/powerCycle", so
            // UpsPowerService must end with a slash.
            var url = Program.Config.UpsPowerService + "suppliers/" + groups.Group1Id + "/actions/powerCycle";
            await DoJsonPostRequest(url, accessToken);
            return "OK";
        }

        public static async Task<string> UpsGroup2Reset()
        {
            _log.Info("UpsGroup2Reset");
            var accessToken = await Authenticate();
            var groups = await GetGroupSuppliers(accessToken, 2);
            if (string.IsNullOrEmpty(groups.Group2Id))
            {
                throw new ApplicationException($"Could not find group 2 [{Program.Config.UpsGroup2SupplierName}] suppier");
            }
            var url = Program.Config.UpsPowerService + "suppliers/" + groups.Group2Id + "/actions/powerCycle";
            await DoJsonPostRequest(url, accessToken);
            return "OK";
        }

        /// <summary>
        /// Holds the supplier ids found by GetGroupSuppliers; an id stays null when its group was
        /// not matched.
        /// </summary>
        private class GroupSuppliers
        {
            public string Group1Id { get; set; }
            public string Group2Id { get; set; }
        }

        /// <summary>
        /// group limits the search to 1 or 2; null looks for both. Each candidate costs one GET per
        /// name it is compared against. Once an id is found, the loop continues, and the
        /// early-return check runs on the next supplier's iteration. Example with group 1 and
        /// suppliers A, B, C where A matches: A sets Group1Id. On B both name checks are skipped
        /// and the method returns. C is never fetched.
        /// </summary>
        private static async Task<GroupSuppliers> GetGroupSuppliers(string accessToken, int? group = null)
        {
            GroupSuppliers ret = new GroupSuppliers();
            JObject jsonResult = null;
            try
            {
                jsonResult = await DoJsonGetRequest(Program.Config.UpsPowerService, accessToken);
                var suppliers = jsonResult.SelectToken("suppliers.members");
                if (suppliers == null)
                {
                    throw new ApplicationException("suppliers.members not found in json");
                }
                foreach (var supplier in suppliers)
                {
                    // Takes the last path segment of @id; for example "x/y/z" gives "z". A
                    // trailing slash gives an empty id, and that supplier is skipped.
                    var id = supplier.SelectToken("@id")?.Value<string>()?.Split('/')?.Last();
                    if (string.IsNullOrEmpty(id))
                    {
                        _log.Debug($"GetGroupSuppliers suppliers.members token [{JsonConvert.SerializeObject(supplier)}] @id is null or empty ");
                        continue;
                    }
                    if (string.IsNullOrEmpty(ret.Group1Id) && (group == null || group == 1))
                    {
                        var isGroup1Supplier = await IsGroupSupplier(accessToken, id, Program.Config.UpsGroup1SupplierName);
                        if (isGroup1Supplier)
                        {
                            ret.Group1Id = id;
                            // continue skips the second name check, so one supplier can fill at
                            // most one group.
                            continue;
                        }
                    }
                    if (string.IsNullOrEmpty(ret.Group2Id) && (group == null || group == 2))
                    {
                        var isGroup2Supplier = await IsGroupSupplier(accessToken, id, Program.Config.UpsGroup2SupplierName);
                        if (isGroup2Supplier)
                        {
                            ret.Group2Id = id;
                            continue;
                        }
                    }
                    // Returns early once the requested group is filled, or once both are filled
                    // when group is null. Otherwise the loop runs to the end and returns whatever
                    // ids were found.
                    if (string.IsNullOrEmpty(ret.Group1Id) || string.IsNullOrEmpty(ret.Group2Id))
                    {
                        if (!string.IsNullOrEmpty(ret.Group1Id) && group == 1 || !string.IsNullOrEmpty(ret.Group2Id) && group == 2)
                        {
                            return ret;
                        }
                    }
                    else
                    {
                        return ret;
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                _log.Error($"GetGroupSuppliers([{group}]) error: {e.Message}");
                // jsonResult is still null if the list request itself failed, so the debug line
                // then serializes null.
                _log.Debug($"GetGroupSuppliers error result : {JsonConvert.SerializeObject(jsonResult)}");
                throw new ApplicationException($"GetGroupSuppliers failed: {e.Message}");
            }
        }

        private static async Task<bool> IsGroupSupplier(string accessToken, string id, string supplierName)
        {
            JObject jsonResult = null;
            string url = "";
            try
            {
                url = Program.Config.UpsPowerService + "suppliers/" + id;
                jsonResult = await DoJsonGetRequest(url, accessToken);
                // An exact, case-sensitive comparison of the supplier's identification.name with
                // the configured name.
                return jsonResult?.SelectToken("identification.name")?.Value<string>() == supplierName;
            }
            catch (Exception e)
            {
                _log.Error($"IsGroupSupplier([{id}], [{supplierName}]) [{url}] error: {e.Message}");
                _log.Debug($"IsGroupSupplier error result : {JsonConvert.SerializeObject(jsonResult)}");
                throw new ApplicationException($"IsGroupSupplier failed: {e.Message}");
            }
        }

        /// <summary>
        /// Each call builds and disposes its own handler and client. Certificates are accepted only
        /// when the platform reports no SSL policy errors. GetStringAsync throws on a non-success
        /// status, and JObject.Parse throws on a body that is not an object. Both become an
        /// ApplicationException.
        /// </summary>
        private static async Task<JObject> DoJsonGetRequest(string url, string accessToken)
        {
            if (Program.Config.DebugMode)
            {
                _log.Debug($"DoJsonGetRequest [{url}]");
            }
            try
            {
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    httpClientHandler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => { return errors == SslPolicyErrors.None; };
                    using (HttpClient client = new HttpClient(httpClientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        string result = await client.GetStringAsync(url);
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("DoJsonGetRequest [" + url + "] response: " + result);
                        }
                        return JObject.Parse(result);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("DoJsonGetRequest [" + url + "] error: " + e.Message);
                throw new ApplicationException("Ups api call error: " + e.Message);
            }
        }

        /// <summary>
        /// data defaults to an empty string, so action calls send an empty body labeled
        /// application/json. The Authorization header is added only when a token is given, which
        /// lets Authenticate call this without one.
        /// </summary>
        private static async Task<string> DoJsonPostRequest(string url, string accessToken, string data = "")
        {
            if (Program.Config.DebugMode)
            {
                _log.Debug($"DoJsonPostRequest [{url}]");
            }
            try
            {
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    httpClientHandler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => { return errors == SslPolicyErrors.None; };
                    using (HttpClient client = new HttpClient(httpClientHandler))
                    {
                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        }
                        using (HttpResponseMessage response = await client.PostAsync(url, new StringContent(data, Encoding.UTF8, "application/json")))
                        {
                            // The body is read and debug-logged before EnsureSuccessStatusCode, so
                            // the server's error text for a failed status still reaches the log.
                            string result = await response.Content.ReadAsStringAsync();
                            if (Program.Config.DebugMode)
                            {
                                _log.Debug($"DoJsonPostRequest [{url}] response ({response.StatusCode}): {result}");
                            }
                            response.EnsureSuccessStatusCode();
                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (e is ApplicationException)
                {
                    _log.Error($"DoJsonPostRequest [{url}] error: {e.Message}");
                }
                else
                {
                    // Non-application failures, such as the HttpRequestException from
                    // EnsureSuccessStatusCode, are logged with their stack trace. The inner
                    // exception is added in debug mode.
                    _log.Error($"DoJsonPostRequest [{url}] error: {e.Message}", e);
                }
                if (Program.Config.DebugMode && null != e.InnerException)
                {
                    _log.Debug($"DoJsonPostRequest [{url}]", e.InnerException);
                }
                throw new ApplicationException("Ups api call error: " + e.Message);
            }
        }

    }
}
