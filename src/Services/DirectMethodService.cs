/*
 * Registers one shared handler for a fixed list of direct method names on Program.DeviceClient,
 * then dispatches each incoming call by parsing its name back into the DirectMethod enum. The
 * request body is read as UTF-8 JSON, deserialized into a DTO where the case needs parameters, and
 * passed to a device service. The service result is wrapped in DirectMethodResult and returned as
 * JSON with status 200. Any exception in the handler becomes a 500 reply whose Result is the
 * exception message. The method name tags log lines through the log4net logical thread context for
 * the duration of the call.
 */
using App.Dto;
using App.Services.DeviceComp;
using Dornerex.CM.Common.Dto;
using Dornerex.CM.Common.DirectMethod;
using log4net;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using static App.Services.DeviceComp.NetworkRouterWithRelayService;
using static App.Services.DeviceComp.NetworkSwitchService;
using DirectMethodType = Dornerex.CM.Common.DirectMethod.DirectMethodCommon.DirectMethod;
using SetNetworkRelayOnOffDto = Dornerex.CM.Common.DirectMethod.DirectMethodCommon.SetNetworkRelayOnOffDto;
using ResetNetworkRelayDto = Dornerex.CM.Common.DirectMethod.DirectMethodCommon.ResetNetworkRelayDto;

namespace App.Services;

/// <summary>
/// Metody rozsyłane z serwera do klienta
/// </summary>
internal class DirectMethodService
{
    private static readonly ILog _log = LogManager.GetLogger("DirectMethod");

    /// <summary>
    /// Must run after Program.DeviceClient has been created. Each name is registered as the enum
    /// member's ToString text, which GenericHandler turns back into the enum with Enum.Parse. A
    /// member handled in the switch but left out of this array is never delivered to the handler.
    /// </summary>
    public static async Task Init()
    {
        _log.Debug("Init - start");
        foreach (var method in new[]
        {
            DirectMethodType.Network1RouterWithRelayOff,
            DirectMethodType.Network1RouterWithRelayOn,
            DirectMethodType.Network2RouterWithRelayOff,
            DirectMethodType.Network2RouterWithRelayOn,
            DirectMethodType.Network1CommBtn,
            DirectMethodType.Network2CommBtn,
            DirectMethodType.UpsShutdown,
            DirectMethodType.UpsRelayG1,
            DirectMethodType.UpsRelayG2,
            DirectMethodType.NetworkSwitch1Reset,
            DirectMethodType.NetworkSwitch2Reset,
            DirectMethodType.DisplaySettings,
            DirectMethodType.DisplayAmbientSensorSettings,
            DirectMethodType.DisplayTurnDisplayOffSettings,
            DirectMethodType.SetNetworkRouterWithRelayOnOff,
            DirectMethodType.ResetNetworkRouterWithRelay,
            DirectMethodType.ResetNetworkRouterWithRelayPort,
            DirectMethodType.SetNetworkRelayOnOff,
            DirectMethodType.ResetNetworkRelay,
            DirectMethodType.SetDeviceStatus,
            DirectMethodType.SetThresholds,
            DirectMethodType.ClientUpdate
        })
        {
            // Registrations are awaited one after another; the null user context is ignored by
            // GenericHandler.
            await Program.DeviceClient.SetMethodHandlerAsync(method.ToString(), GenericHandler, null);
        }
        _log.Debug("Init - end");
    }

    private static async Task<MethodResponse> GenericHandler(MethodRequest methodRequest, object userContext)
    {
        try
        {
            // Tags every log line written during this call with the method name; the finally block
            // clears it again.
            LogicalThreadContext.Properties["execContext"] = methodRequest.Name;
            var bodyJson = Encoding.UTF8.GetString(methodRequest.Data);
            _log.Debug($"{methodRequest.Name} start: {bodyJson}");

            // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not a
            // member; the catch below turns that into a 500 reply.
            var method = Enum.Parse<DirectMethodType>(methodRequest.Name);
            object resultObj;
            switch (method)
            {
                // These six methods share one call, and NetworkRelayService receives the enum
                // value to tell them apart.
                case DirectMethodType.Network1RouterWithRelayOff:
                case DirectMethodType.Network1RouterWithRelayOn:
                case DirectMethodType.Network2RouterWithRelayOff:
                case DirectMethodType.Network2RouterWithRelayOn:
                case DirectMethodType.Network1CommBtn:
                case DirectMethodType.Network2CommBtn:
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = NetworkRelayService.ExecuteDirectMethod(method)
                    };
                    break;

                // The UPS operations are awaited, and the string each returns is sent back
                // unchanged as Result.
                case DirectMethodType.UpsShutdown:
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = await UpsService.UpsShutdown()
                    };
                    break;

                case DirectMethodType.UpsRelayG1:
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = await UpsService.UpsGroup1Reset()
                    };
                    break;

                case DirectMethodType.UpsRelayG2:
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = await UpsService.UpsGroup2Reset()
                    };
                    break;

                case DirectMethodType.NetworkSwitch1Reset:
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = NetworkSwitchService.NetworkSwitch1Reset()
                    };
                    break;

                case DirectMethodType.NetworkSwitch2Reset:
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = NetworkSwitchService.NetworkSwitch2Reset()
                    };
                    break;

                // A body of literal null deserializes to null and is rejected here, so the caller
                // gets a 500 with this message instead of a NullReferenceException further down.
                case DirectMethodType.DisplaySettings:
                    var displaySettings = JsonConvert.DeserializeObject<DisplaySettingsDto>(bodyJson);
                    if (displaySettings == null)
                    {
                        throw new ApplicationException("Missing device settings data");
                    }
                    var deviceSettingsData = await DisplayService.ApplyDisplaySettings(displaySettings);
                    // Unlike the relay and UPS cases, the reply carries the CmAllDataDto returned
                    // by the service rather than a plain string.
                    resultObj = new DirectMethodResult<CmAllDataDto>
                    {
                        Result = deviceSettingsData
                    };
                    break;

                case DirectMethodType.DisplayAmbientSensorSettings:
                    var ambientSensorSettings = JsonConvert.DeserializeObject<AmbientSensorSettingsDto>(bodyJson);
                    if (ambientSensorSettings == null)
                    {
                        throw new ApplicationException("Missing display ambient sensor settings data");
                    }
                    var resultAmbientSensorSettings = await DisplayService.ApplyAmbientSensorSettings(ambientSensorSettings);
                    resultObj = new DirectMethodResult<CmAllDataDto>
                    {
                        Result = resultAmbientSensorSettings
                    };
                    break;

                case DirectMethodType.DisplayTurnDisplayOffSettings:
                    var turnDisplayOffSettings = JsonConvert.DeserializeObject<TurnDisplayOffSettingsDto>(bodyJson);
                    if (turnDisplayOffSettings == null)
                    {
                        throw new ApplicationException("Missing device local settings data");
                    }
                    var resultSetTurnDisplayOffSettings = await DisplayService.ApplyTurnDisplayOffSettings(turnDisplayOffSettings);
                    resultObj = new DirectMethodResult<CmAllDataDto>
                    {
                        Result = resultSetTurnDisplayOffSettings
                    };
                    break;

                // The DTO type comes from the NetworkRouterWithRelayService static import; the
                // reply is the data object returned once the service call completes.
                case DirectMethodType.SetNetworkRouterWithRelayOnOff:
                    var networkRouterWithRelayOnOffDto = JsonConvert.DeserializeObject<SetNetworkRouterWithRelayOnOffDto>(bodyJson);
                    if (networkRouterWithRelayOnOffDto == null)
                    {
                        throw new ApplicationException("Missing data");
                    }
                    var resultSetNetworkRouterWithRelayOnOff = await NetworkRouterWithRelayService.SetNetworkRouterWithRelayOnOff(networkRouterWithRelayOnOffDto);
                    resultObj = new DirectMethodResult<CmAllDataDto>
                    {
                        Result = resultSetNetworkRouterWithRelayOnOff
                    };
                    break;

                case DirectMethodType.ResetNetworkRouterWithRelay:
                    var resetNetworkRouterWithRelayDto = JsonConvert.DeserializeObject<ResetNetworkRouterWithRelayDto>(bodyJson);
                    if (resetNetworkRouterWithRelayDto == null)
                    {
                        throw new ApplicationException("Missing data");
                    }
                    // The reply is the fixed string OK whenever this call returns without
                    // throwing; no outcome value is read back from the service.
                    NetworkRouterWithRelayService.ResetNetworkRouterWithRelay(resetNetworkRouterWithRelayDto);
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = "OK"
                    };
                    break;

                case DirectMethodType.ResetNetworkRouterWithRelayPort:
                    var resetNetworkRouterWithRelayPortDto = JsonConvert.DeserializeObject<ResetNetworkRouterWithRelayPortDto>(bodyJson);
                    if (resetNetworkRouterWithRelayPortDto == null)
                    {
                        throw new ApplicationException("Missing data");
                    }
                    // Same pattern as the router reset above: a null body is rejected, otherwise
                    // OK is returned once the call returns.
                    NetworkRouterWithRelayService.ResetNetworkRouterWithRelayPort(resetNetworkRouterWithRelayPortDto);
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = "OK"
                    };
                    break;

                case DirectMethodType.SetNetworkRelayOnOff:
                    var setNetworkRelayOnOffDto = JsonConvert.DeserializeObject<SetNetworkRelayOnOffDto>(bodyJson);
                    if (setNetworkRelayOnOffDto == null)
                    {
                        throw new ApplicationException("Missing data");
                    }
                    // The SetNetworkRelayOnOffDto used here is the alias from DirectMethodCommon
                    // declared at the top of the file.
                    var resultSetNetworkRelayOnOff = await NetworkRelayService.SetNetworkRelayOnOff(setNetworkRelayOnOffDto);
                    resultObj = new DirectMethodResult<CmAllDataDto>
                    {
                        Result = resultSetNetworkRelayOnOff
                    };
                    break;

                case DirectMethodType.ResetNetworkRelay:
                    var resetNetworkRelayDto = JsonConvert.DeserializeObject<ResetNetworkRelayDto>(bodyJson);
                    if (resetNetworkRelayDto == null)
                    {
                        throw new ApplicationException("Missing data");
                    }
                    NetworkRelayService.ResetNetworkRelay(resetNetworkRelayDto);
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = "OK"
                    };
                    break;

                // JObject.Parse throws if the body is not a JSON object, for example a bare array,
                // and Value<int> throws if statusId cannot be converted to an int; both end as 500
                // replies.
                case DirectMethodType.SetDeviceStatus:
                    //{ "statusId" : 0 }
                    var statusIdToken = JObject.Parse(bodyJson).SelectToken("statusId");
                    int? statusId = statusIdToken == null ? null : statusIdToken.Value<int>();
                    if (statusId == null)
                    {
                        throw new ApplicationException("Missing statusId parameter");
                    }
                    // The new status is saved to the local store first, so the status gathered and
                    // sent next already reflects it.
                    LocalStoreService.SetDeviceStatus(statusId.Value);
                    var resultSetDeviceStatus = await MainExecService.GetAndSendDeviceStatus();
                    // The reply always carries an empty error list, whatever errors the gathered
                    // status held.
                    resultSetDeviceStatus.Errors = new List<string>();
                    resultObj = new DirectMethodResult<CmAllDataDto>
                    {
                        Result = resultSetDeviceStatus
                    };
                    break;

                case DirectMethodType.SetThresholds:
                    // The body is expected to be a JSON array of ThresholdDto, and the
                    // deserialized list is passed on as it is.
                    var thresholds = JsonConvert.DeserializeObject<List<ThresholdDto>>(bodyJson);
                    ThresholdService.SetThresholds(thresholds);
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = "OK"
                    };
                    break;

                // deployFilePath is optional: when the key is absent, null is passed to
                // StartClientUpdate. OK is returned as soon as that call returns.
                case DirectMethodType.ClientUpdate:
                    //format JSON: {"deployFilePath":"deployFilePath"}
                    var deployFilePathNode = JObject.Parse(bodyJson).SelectToken("deployFilePath");
                    var deployFilePath = deployFilePathNode != null ? deployFilePathNode.Value<string>() : null;
                    ClientUpdateService.StartClientUpdate(deployFilePath); 
                    resultObj = new DirectMethodResult<string>
                    {
                        Result = "OK"
                    };
                    break;

                // Reached only for a parsed enum member that has no case above.
                default:
                    throw new ApplicationException($"DirectMethod [{methodRequest.Name}] not implemented");
            }

            // Serialized with default Newtonsoft settings, so the body has the form {"Result":
            // ...}.
            var resultJson = JsonConvert.SerializeObject(resultObj);
            _log.Debug($"{methodRequest.Name} end: {resultJson}");
            return new MethodResponse(Encoding.UTF8.GetBytes(resultJson), 200);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            _log.Error($"{methodRequest.Name} failed: {ex.Message}");
            // The error reply uses the same envelope as a success, so the caller reads Result in
            // both cases and tells them apart by the status code.
            var result = new DirectMethodResult<string>
            {
                Result = ex.Message
            };
            var resultJson = JsonConvert.SerializeObject(result);
            return new MethodResponse(Encoding.UTF8.GetBytes(resultJson), 500);
        }
        finally
        {
            // Runs on success and failure alike, so later log lines on this logical flow are not
            // tagged with a finished method's name.
            LogicalThreadContext.Properties["execContext"] = "";
        }
    }

    /// <summary>
    /// Response envelope shared by every method; T is string for simple acknowledgements and
    /// CmAllDataDto for data replies. Result holds default(T) until it is assigned.
    /// </summary>
    public class DirectMethodResult<T>
    {
        public T Result { get; set; } = default!;
    }
}
