/*
 * Reads, switches and resets up to two routers with a built-in relay through configured HTTP
 * endpoints. GetCmData stores the trimmed status reply in the shared CmAllDataDto and reports
 * failures as dto errors. The direct methods either fill the [%state%] tag in SetStatusUrl or call
 * ResetStatusUrl. The last one runs a two-step JSON-RPC exchange that gets a session token and
 * sends the configured reset command with it. Every entry point sets the log4net componentContext
 * and clears it in finally, and the direct methods rethrow failures as ApplicationException naming
 * the router number.
 */
using Dornerex.CM.Common;
using Dornerex.CM.Common.Components;
using static Dornerex.CM.Common.DirectMethod.DirectMethodCommon;
using Dornerex.CM.Common.Dto;
using log4net;
using log4net.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Services.DeviceComp;

public class NetworkRouterWithRelayService
{
    public const string ComponentCategory = "NetworkRouterWithRelay";
    private static readonly ILog _log = LogManager.GetLogger("NetworkRouterWithRelay");

    /// <summary>
    /// Polls GetStatusUrl and stores the reply as RtRelayStatus for router 1 or Rt2RelayStatus for
    /// router 2; other numbers store nothing. Failures are logged and, outside dev mode, added to
    /// dto instead of thrown, and dev mode stops before the request.
    /// </summary>
    public static void GetCmData(CmAllDataDto dto, DeviceComponentConfig component)
    {
        try
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

            var conf = Program.Config.GetNetworkRouterWithRelayConfig(component);

            if (string.IsNullOrEmpty(conf.GetStatusUrl))
                throw new ApplicationException("GetStatusUrl not configured");

            // Dev mode
            if (Program.Config.DevMode)
            {
                throw new ApplicationException("Dev mode");
            }

            var result = WebApiService.DoHttpRequest(conf.GetStatusUrl);

            // A null or empty reply is stored unchanged.
            if (!string.IsNullOrEmpty(result))
                result = result.Trim();

            switch (component.Number)
            {
                case 1:
                    dto.RtRelayStatus = result;
                    _log.Debug($"GetCmData - RtRelayStatus=[{result}]");
                    break;

                case 2:
                    dto.Rt2RelayStatus = result;
                    _log.Debug($"GetCmData - Rt2RelayStatus=[{result}]");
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

    #region NetworkRouterWithRelayAsync

    public static Task GetCmDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
    {
        return Task.Run(() => GetCmData(dto, component));
    }

    #endregion NetworkRouterWithRelayAsync

    #region DirectMethods

    /// <summary>
    /// Request body: Number selects the router by config lookup, On picks the state text.
    /// </summary>
    public class SetNetworkRouterWithRelayOnOffDto
    {
        public bool On { get; set; }
        public int Number { get; set; }
    }

    /// <summary>
    /// Replaces every [%state%] tag in SetStatusUrl with setState, sends the URL and ignores the
    /// reply. It then returns fresh device data whose Errors are replaced with a new instance. A
    /// template without the tag throws rather than being sent unchanged.
    /// </summary>
    public static async Task<CmAllDataDto> SetNetworkRouterWithRelayOnOff(SetNetworkRouterWithRelayOnOffDto data)
    {
        var setState = data.On ? "off" : "on";

        // Called before try, so a lookup failure escapes unwrapped and unlogged; the two reset
        // methods do the same.
        var component = Program.Config.GetComponentConfig(ComponentCategory, data.Number);

        try
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

            var conf = Program.Config.GetNetworkRouterWithRelayConfig(component);

            if (string.IsNullOrEmpty(conf.SetStatusUrl))
                throw new ApplicationException("SetStatusUrl not configured");

            if (!conf.SetStatusUrl.Contains("[%state%]"))
                throw new ApplicationException("SetStatusUrl does not contain [%state%] replacement tag");

            var url = conf.SetStatusUrl.Replace("[%state%]", setState);

            WebApiService.DoHttpRequest(url);

            var actualData = await MainExecService.GetAndSendDeviceStatus();

            actualData.Errors = new();

            return actualData;
        }
        catch (Exception ex)
        {
            _log.Error($"SetNetworkRouterWithRelay {setState} error: {ex.Message}", ex is ApplicationException ? null : ex);
            throw new ApplicationException($"Network router with relay {data.Number} set {setState} error: {ex.Message}");
        }
        finally
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = "";
        }
    }

    public class ResetNetworkRouterWithRelayPortDto
    {
        public int Number { get; set; }
    }

    /// <summary>
    /// Calls ResetStatusUrl once and only logs the reply; success means returning without an
    /// exception.
    /// </summary>
    public static void ResetNetworkRouterWithRelayPort(ResetNetworkRouterWithRelayPortDto data)
    {
        var component = Program.Config.GetComponentConfig(ComponentCategory, data.Number);

        try
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

            var conf = Program.Config.GetNetworkRouterWithRelayConfig(component);

            if (string.IsNullOrEmpty(conf.ResetStatusUrl))
                throw new ApplicationException("ResetStatusUrl not configured");

            var result = WebApiService.DoHttpRequest(conf.ResetStatusUrl);

            _log.Debug($"ResetNetworkRouterWithRelayPort - result=[{result}]");
        }
        catch (Exception ex)
        {
            _log.Error($"ResetNetworkRouterWithRelayPort error: {ex.Message}", ex is ApplicationException ? null : ex);
            throw new ApplicationException($"Network router with relay {data.Number} reset port error: {ex.Message}");
        }
        finally
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = "";
        }
    }

    public class ResetNetworkRouterWithRelayDto
    {
        public int Number { get; set; }
    }
    /// <summary>
    /// Makes two requests to JsonRpcUrl: the auth command yields a token at
    /// result[1].ubus_rpc_session, which replaces every [%ubus_rpc_session%] tag in the reset
    /// command. All four settings are checked first, so a misconfiguration sends nothing.
    /// </summary>
    public static void ResetNetworkRouterWithRelay(ResetNetworkRouterWithRelayDto data)
    {
        var component = Program.Config.GetComponentConfig(ComponentCategory, data.Number);

        try
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

            var conf = Program.Config.GetNetworkRouterWithRelayConfig(component);

            if (string.IsNullOrEmpty(conf.JsonRpcUrl))
                throw new ApplicationException("JsonRpcUrl not configured");

            if (string.IsNullOrEmpty(Program.Config.NetworkRouterWithRelayAuthCmd))
                throw new ApplicationException("NetworkRouterWithRelayAuthCmd not configured");

            if (string.IsNullOrEmpty(Program.Config.NetworkRouterWithRelayResetCmd))
                throw new ApplicationException("NetworkRouterWithRelayResetCmd not configured");

            if (!Program.Config.NetworkRouterWithRelayResetCmd.Contains("[%ubus_rpc_session%]"))
                throw new ApplicationException("NetworkRouterWithRelayResetCmd does not contain [%ubus_rpc_session%] replacement tag");

            var authResult = WebApiService.DoJsonRequest(conf.JsonRpcUrl, Program.Config.NetworkRouterWithRelayAuthCmd);

            // A missing result or token gives null, and the error then carries the whole auth
            // reply as JSON.
            var sessionId = (string)authResult["result"]?[1]?["ubus_rpc_session"];

            if (sessionId == null)
                throw new ApplicationException($"Failed to parse sessionId from authResponse [{JsonConvert.SerializeObject(authResult)}]");

            var cmd = Program.Config.NetworkRouterWithRelayResetCmd.Replace("[%ubus_rpc_session%]", sessionId);

            var cmdResult = WebApiService.DoJsonRequest(conf.JsonRpcUrl, cmd);

            var res = cmdResult?["result"];

            // Only a code of exactly 0 passes; a missing result, element or code converts to null,
            // which also differs from 0 and raises the error.
            if ((long?)res?[1]?["code"] != 0)
                throw new ApplicationException($"Invalid result [{JsonConvert.SerializeObject(res)}]");

        }
        catch (Exception ex)
        {
            // Stack traces are logged only for types other than ApplicationException.
            _log.Error($"ResetNetworkRouterWithRelay error: {ex.Message}", ex is ApplicationException ? null : ex);
            throw new ApplicationException($"Network router with relay {data.Number} reset error: {ex.Message}");
        }
        finally
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = "";
        }
    }
    #endregion DirectMethods
}
