/*
 * Reads and sets relays on up to two network relay devices over HTTP. Each device answers its
 * status URL with XML, and every request goes through LoadXmlFromUrl and then GetRelay1Status or
 * GetRelay2Status. GetCmData and its thread-pool wrapper copy the Relay1 and Relay2 texts into the
 * shared CmAllDataDto and record failures there as errors. The direct methods add a query such as
 * r1=1 or pl2=1 to the status URL, read the relay text from the reply, and throw
 * ApplicationException on failure. Every public method sets the log4net componentContext and
 * clears it in finally.
 */
using Dornerex.CM.Common.Components;
using log4net;
using Dornerex.CM.Common;
using static Dornerex.CM.Common.DirectMethod.DirectMethodCommon;
using Dornerex.CM.Common.Dto;
using System.Xml;
using log4net.Util;

namespace App.Services.DeviceComp
{
    internal class NetworkRelayService
    {
        /// <summary>
        /// Category key passed to GetComponentConfig to pick relay device 1 or 2, and the label in
        /// ExecuteDirectMethod's log context.
        /// </summary>
        public const string ComponentCategory = "NetworkRelay";
        private static readonly ILog _log = LogManager.GetLogger("PowerRelay");

        /// <summary>
        /// Fills dto for one relay device and never rethrows: failures, including dev mode, are
        /// logged and, outside dev mode, added as "Key - Number - message". Number 1 writes
        /// RReley1Status and RReley2Status, number 2 the R2 pair, and any other number fetches the
        /// XML but stores nothing.
        /// </summary>
        public static void GetCmData(CmAllDataDto dto, DeviceComponentConfig component)
        {
            try
            {
                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                var conf = Program.Config.GetNetworkRelayConfig(component);

                if (string.IsNullOrEmpty(conf.StatusUrl))
                    throw new ApplicationException("RelayStatusUrl not configured");


                // Dev mode
                if (Program.Config.DevMode)
                {
                    // Stops before any request; the catch logs "GetCmData - error: Dev mode" but
                    // skips AddError, so dto keeps its earlier values and gains no error.
                    throw new ApplicationException("Dev mode");
                }


                // One document serves both relays; with number 1 a missing Relay2 node throws
                // after RReley1Status is already set, and the error is still recorded.
                XmlDocument xmlDoc = LoadXmlFromUrl(conf.StatusUrl);

                switch (component.Number)
                {
                    case 1:
                        dto.RReley1Status = GetRelay1Status(xmlDoc);
                        dto.RReley2Status = GetRelay2Status(xmlDoc);
                        _log.Debug($"GetCmData - RReley1Status=[{dto.RReley1Status}], RReley2Status=[{dto.RReley2Status}]");

                        break;
                    case 2:
                        dto.R2Reley1Status = GetRelay1Status(xmlDoc);
                        dto.R2Reley2Status = GetRelay2Status(xmlDoc);

                        _log.Debug($"GetCmData - R2Reley1Status=[{dto.R2Reley1Status}], R2Reley2Status=[{dto.R2Reley2Status}]");
                        break;
                }
            }
            catch (Exception e)
            {
                _log.Error("GetCmData - error: " + e.Message);

                // Dev mode
                if (!Program.Config.DevMode)
                {
                    dto.AddError($"{component.Key} - {component.Number} - {e.Message}");
                }
            }
            finally
            {
                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }


        #region NetworkRelayAsync

        /// <summary>
        /// Runs GetCmData on a thread-pool thread; dto is shared with the caller and written from
        /// that thread, and errors arrive in dto rather than as a task fault.
        /// </summary>
        public static Task GetCmDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
        {
            return Task.Run(() => GetCmData(dto, component));
        }

        #endregion NetworkRelayAsync

        #region DirectMethods

        /// <summary>
        /// Maps a method to a device number and a query command, sends it and returns that device's
        /// relay text: Relay1 for device 1, Relay2 for device 2. For example Network2CommBtn gives
        /// component 2 and "pl2=1", so the request is StatusUrl + "?pl2=1". Every failure, an
        /// unmapped method included, is rethrown as "Execute [method] error: ...".
        /// </summary>
        public static string ExecuteDirectMethod(DirectMethod method)
        {
            try
            {
                int componentNumber;
                string cmd;

                switch (method)
                {
                    case DirectMethod.Network1RouterWithRelayOn:
                        componentNumber = 1;
                        cmd = "r1=1";
                        break;
                    case DirectMethod.Network1RouterWithRelayOff:
                        componentNumber = 1;
                        cmd = "r1=0";
                        break;
                    case DirectMethod.Network1CommBtn:
                        componentNumber = 1;
                        cmd = "pl1=1";
                        break;
                    case DirectMethod.Network2RouterWithRelayOn:
                        componentNumber = 2;
                        cmd = "r2=1";
                        break;
                    case DirectMethod.Network2RouterWithRelayOff:
                        componentNumber = 2;
                        cmd = "r2=0";
                        break;
                    case DirectMethod.Network2CommBtn:
                        componentNumber = 2;
                        cmd = "pl2=1";
                        break;

                    default:
                        throw new ApplicationException("Unknown power switch method");
                }

                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = $"{ComponentCategory} {componentNumber}";

                var conf = Program.Config.GetNetworkRelayConfig(componentNumber);

                // The command becomes the whole query string, so StatusUrl is expected to carry
                // none of its own.
                string url = conf.StatusUrl + "?" + cmd;

                _log.Debug($"ExecuteDirectMethod({method}): {url}");

                XmlDocument xmlDoc = LoadXmlFromUrl(url);

                string result = componentNumber == 1 ? GetRelay1Status(xmlDoc) : GetRelay2Status(xmlDoc);

                _log.Debug($"ExecuteDirectMethod({method}) success: {result}");

                return result;
            }
            catch (Exception e)
            {
                _log.Error($"Execute [{method}] error: {e.Message}");
                throw new ApplicationException($"Execute [{method}] error: {e.Message}");
            }
            finally
            {
                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }


        /// <summary>
        /// Sets one port of a relay device, then returns fresh device data from
        /// MainExecService.GetAndSendDeviceStatus with Errors replaced by a new instance, so errors
        /// gathered in that read don't reach the caller. Port 2 with On = false builds "?r2=1". The
        /// reply's relay text is only logged.
        /// </summary>
        public static async Task<CmAllDataDto> SetNetworkRelayOnOff(SetNetworkRelayOnOffDto dto)
        {
            // Declared outside try so the catch can log it; it stays empty if the config lookup
            // fails.
            var url = string.Empty;

            try
            {
                var component = Program.Config.GetComponentConfig(ComponentCategory, dto.Number);

                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                var conf = Program.Config.GetNetworkRelayConfig(component);

                if (string.IsNullOrEmpty(conf.StatusUrl))
                    throw new ApplicationException("RelayStatusUrl not configured");

                url = $"{conf.StatusUrl}?r{dto.Port}={(dto.On ? 0 : 1)}";

                _log.Debug($"SetNetworkRelayOnOff execute: {url}");

                XmlDocument xmlDoc = LoadXmlFromUrl(url);

                // Any port other than 1 reads Relay2.
                var result = dto.Port == 1 ? GetRelay1Status(xmlDoc) : GetRelay2Status(xmlDoc);

                _log.Debug($"SetNetworkRelayOnOff execute result: {result}");

                var actualData = await MainExecService.GetAndSendDeviceStatus();

                actualData.Errors = new();

                return actualData;
            }
            catch (Exception ex)
            {
                // The exception object, with its stack trace, is logged only for types other than
                // ApplicationException, whose message already says what failed.
                _log.Error($"SetNetworkRelayOnOff port={dto.Port}, on={dto.On}, url=[{url}] error: {ex.Message}", ex is ApplicationException ? null : ex);
                throw new ApplicationException($"Network relay {dto.Number} port {dto.Port} set {(dto.On ? "On" : "Off")} error: {ex.Message}");
            }
            finally
            {
                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }

        /// <summary>
        /// Sends pl{Port}=1 (port 1 gives "?pl1=1") and only logs the relay text; success means
        /// returning without an exception, failure "Network relay N port P reset error: ...".
        /// </summary>
        public static void ResetNetworkRelay(ResetNetworkRelayDto dto)
        {
            var url = string.Empty;

            try
            {
                var component = Program.Config.GetComponentConfig(ComponentCategory, dto.Number);

                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                var conf = Program.Config.GetNetworkRelayConfig(component);

                if (string.IsNullOrEmpty(conf.StatusUrl))
                    throw new ApplicationException("RelayStatusUrl not configured");

                url = $"{conf.StatusUrl}?pl{dto.Port}=1";

                _log.Debug($"ResetNetworkRelay execute: {url}");

                XmlDocument xmlDoc = LoadXmlFromUrl(url);

                var result = dto.Port == 1 ? GetRelay1Status(xmlDoc) : GetRelay2Status(xmlDoc);

                _log.Debug($"ResetNetworkRelay execute result: {result}");

            }
            catch (Exception ex)
            {
                _log.Error($"ResetNetworkRelay port={dto.Port}, url=[{url}] error: {ex.Message}", ex is ApplicationException ? null : ex);
                throw new ApplicationException($"Network relay {dto.Number} port {dto.Port} reset error: {ex.Message}");
            }
            finally
            {
                // log4net log context
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }

        #endregion DirectMethods



        #region HelperFunctionsForXmlParse

        /// <summary>
        /// Blocks until the async load ends; GetAwaiter().GetResult() rethrows the
        /// ApplicationException itself rather than an AggregateException.
        /// </summary>
        private static XmlDocument LoadXmlFromUrl(string url)
        {
            return LoadXmlFromUrlAsync(url).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Fetches the body with a new HttpClient, disposed after the call, whose timeout is
        /// NetworkRelayTimeoutSec seconds (5 gives five seconds), then parses it. HTTP errors,
        /// including non-success status from GetStringAsync, timeouts, parse errors and anything
        /// else each become an ApplicationException with its own text.
        /// </summary>
        private static async Task<XmlDocument> LoadXmlFromUrlAsync(string url)
        {
            // Outside try so the XmlException handler can log the raw text that failed to parse.
            string xmlContent = "";
            var xmlDoc = new XmlDocument();

            try
            {
                _log.Debug($"LoadXmlFromUrl [{url}] (timeout={Program.Config.NetworkRelayTimeoutSec} sec)");

                using (var httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(Program.Config.NetworkRelayTimeoutSec)
                })
                {
                    xmlContent = await httpClient.GetStringAsync(url);
                }

                xmlDoc.LoadXml(xmlContent);
            }
            catch (HttpRequestException e)
            {
                throw new ApplicationException($"HTTP request [{url}] error: {e.Message}");
            }
            catch (TaskCanceledException e)
            {
                throw new ApplicationException($"HTTP request [{url}] timed out: {e.Message}");
            }
            catch (XmlException e)
            {
                _log.Error($"LoadXmlFromUrl [{url}] invalid xml [{xmlContent}]: {e.Message}");
                throw new ApplicationException($"An error occurred while parsing the XML document: {e.Message}");
            }
            catch (Exception e)
            {
                throw new ApplicationException($"Error loading [{url}] xml data: {e.Message}");
            }

            return xmlDoc;
        }

        /// <summary>
        /// Returns the inner text of the first Relay1 child of any Monitor element, unvalidated. A
        /// missing node is caught by this method's own handler, logged, and rethrown as
        /// "GetRelay1Status error: Relay1 node not found".
        /// </summary>
        private static string GetRelay1Status(XmlDocument xmlDoc)
        {
            try
            {
                XmlNode node = xmlDoc.SelectSingleNode("//Monitor/Relay1");
                if (node == null)
                    throw new ApplicationException("Relay1 node not found");
                return node.InnerText;
            }
            catch (Exception e)
            {
                _log.Error("GetRelay1Status error: " + e.Message);
                throw new ApplicationException("GetRelay1Status error: " + e.Message);
            }
        }

        /// <summary>
        /// Same lookup for the Relay2 node, with its own log text and error prefix.
        /// </summary>
        private static string GetRelay2Status(XmlDocument xmlDoc)
        {
            try
            {
                XmlNode node = xmlDoc.SelectSingleNode("//Monitor/Relay2");
                if (node == null)
                    throw new ApplicationException("Relay2 node not found");
                return node.InnerText;
            }
            catch (Exception e)
            {
                _log.Error("GetRelay2Status - error: " + e.Message);
                throw new ApplicationException("GetRelay2Status error: " + e.Message);
            }
        }



        private static void DebugSaveStatusXml(XmlDocument xmlDoc, string function)
        {
            var filePath = string.Empty;

            try
            {
                // Save to debug folder
                filePath = Path.Combine(Program.DebugFolder, $"{function}_{DateTime.Now:yyyyMMdd_hhmmss_ffff}.xml");
                xmlDoc.Save(filePath);
            }
            catch (Exception e)
            {
                _log.Error($"DebugSaveStatusXml({function}) [{filePath}] error: {e.Message}");
            }
        }
        #endregion

    }
}
