/*
 * Exposes JSON endpoints that let a caller read and change device-side settings and trigger UPS,
 * router, relay and client-update operations. Each action hands its input to a service class and
 * wraps the outcome in ApiResult. Actions that change display, relay or device state return the
 * CmAllDataDto that their service produces as Data. Reset, UPS, callback and threshold-setting
 * actions return only the success flag. SetDeviceStatus is the only action that validates its
 * input itself. Exceptions from the services are not caught here, so they escape the action
 * instead of producing an ApiResult.Error response.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Api.Base;
using App.Controllers.Base;
using App.Dto;
using App.Services;
using App.Services.DeviceComp;
using Dornerex.CM.Common.Dto;
using Dornerex.CM.Common.DirectMethod;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using log4net;

namespace App.Api
{
    /// <summary>
    /// The [controller] token resolves to "V1", so for example GetThresholds is reached at GET
    /// /api/V1/GetThresholds. POST bodies must be sent as application/json.
    /// </summary>
    [Route("/api/[controller]/[action]")]
    [ApiController]
    [ApiKeyAuthorization]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class V1Controller : ApiBase
    {
        /// <summary>
        /// 獲取當前手機上傳位置
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public object GetCallback()
        {
            // The stored endpoint is returned as Data. If none is stored and the value is null,
            // the response is just the success flag.
            var endpoint = LocalStoreService.GetCallbackEndpoint();

            return ApiResult<object>.Ok(endpoint);
        }

        /// <summary>
        /// 手機主動上傳位置
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public object SetCallback(CallbackDto dto)
        {
            // The endpoint is stored exactly as received, with no format check in this action.
            LocalStoreService.SetCallbackEndpoint(dto.Endpoint);

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// UPS Shutdown
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> UpsShutdown()
        {
            // The call is awaited, so success is reported only after the service call finishes. A
            // thrown exception replaces the success response.
            await UpsService.UpsShutdown();

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// UPS Group1重置
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> UpsGroup1Reset()
        {
            await UpsService.UpsGroup1Reset();

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// UPS Group2重置
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> UpsGroup2Reset()
        {
            await UpsService.UpsGroup2Reset();

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// 網管路由器1重置
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public object Router1Reset()
        {
            // This is a synchronous call, so the response is sent after it returns.
            NetworkSwitchService.NetworkSwitch1Reset();

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// 網管路由器2重置
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public object Router2Reset()
        {
            NetworkSwitchService.NetworkSwitch2Reset();

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// 套用顯示器狀態設定
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<CmAllDataDto>> ApplyDisplaySettings(DisplaySettingsDto dto)
        {
            // The CmAllDataDto built by the service after applying the settings is passed straight
            // through as Data.
            var reportAllDataDto = await DisplayService.ApplyDisplaySettings(dto);

            return ApiResult<CmAllDataDto>.Ok(reportAllDataDto);
        }

        /// <summary>
        /// 套用環境感測燈號設定
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<CmAllDataDto>> ApplyAmbientSensorSettings(AmbientSensorSettingsDto dto)
        {
            var reportAllDataDto = await DisplayService.ApplyAmbientSensorSettings(dto);

            return ApiResult<CmAllDataDto>.Ok(reportAllDataDto);
        }

        /// <summary>
        /// 套用X秒後關閉螢幕設定
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<CmAllDataDto>> ApplyTurnDisplayOffSettings(TurnDisplayOffSettingsDto dto)
        {
            var reportAllDataDto = await DisplayService.ApplyTurnDisplayOffSettings(dto);

            return ApiResult<CmAllDataDto>.Ok(reportAllDataDto);
        }

        /// <summary>
        /// 網路交換器+繼電器-開關
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<CmAllDataDto>> SetNetworkRouterWithRelayOnOff(NetworkRouterWithRelayService.SetNetworkRouterWithRelayOnOffDto dto)
        {
            var reportAllDataDto = await NetworkRouterWithRelayService.SetNetworkRouterWithRelayOnOff(dto);

            return ApiResult<CmAllDataDto>.Ok(reportAllDataDto);
        }

        /// <summary>
        /// 網路交換器+繼電器-整機重置
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public object ResetNetworkRouterWithRelay(NetworkRouterWithRelayService.ResetNetworkRouterWithRelayDto dto)
        {
            // Unlike the on/off action, a reset returns no device data, only the success flag.
            NetworkRouterWithRelayService.ResetNetworkRouterWithRelay(dto);

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// 網路交換器+繼電器-Port重置
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public object ResetNetworkRouterWithRelayPort(NetworkRouterWithRelayService.ResetNetworkRouterWithRelayPortDto dto)
        {
            NetworkRouterWithRelayService.ResetNetworkRouterWithRelayPort(dto);

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// 網路繼電器-開關
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<CmAllDataDto>> SetNetworkRelayOnOff(DirectMethodCommon.SetNetworkRelayOnOffDto dto)
        {
            var reportAllDataDto = await NetworkRelayService.SetNetworkRelayOnOff(dto);

            return ApiResult<CmAllDataDto>.Ok(reportAllDataDto);
        }

        /// <summary>
        /// 網路繼電器-整機重置
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public object ResetNetworkRelay(DirectMethodCommon.ResetNetworkRelayDto dto)
        {
            NetworkRelayService.ResetNetworkRelay(dto);

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// 設定設備狀態 (有效值 2 至 5)
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<CmAllDataDto>> SetDeviceStatus(SetDeviceStatusDto dto)
        {
            // The bounds are the inclusive integer values of DeviceStatus.Active and
            // DeviceStatus.OutOfOrder. With the documented range of 2 to 5, a StatusId of 1 or 6
            // is rejected, while 3 passes. Any integer between the bounds passes, even one that
            // the enum does not name.
            if (dto.StatusId < (int)Program.DeviceStatus.Active || dto.StatusId > (int)Program.DeviceStatus.OutOfOrder)
            {
                // The message includes the rejected value. Nothing is stored or sent when this
                // exception is thrown.
                throw new BadHttpRequestException($"Invalid statusId {dto.StatusId}");
            }

            // The new status is stored before GetAndSendDeviceStatus runs. The status report built
            // afterwards is returned as Data.
            LocalStoreService.SetDeviceStatus(dto.StatusId);

            var reportAllData = await MainExecService.GetAndSendDeviceStatus();

            return ApiResult<CmAllDataDto>.Ok(reportAllData);
        }

        /// <summary>
        /// 獲取圖表極限值
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public ApiResult<List<ThresholdDto>> GetThresholds()
        {
            // The stored list is returned unchanged. If it is null, Data is omitted from the
            // response.
            var thresholds = LocalStoreService.GetLocalStore().Thresholds;

            return ApiResult<List<ThresholdDto>>.Ok(thresholds);
        }

        /// <summary>
        /// 設定圖表極限值
        /// </summary>
        /// <param name="thresholds"></param>
        /// <returns></returns>
        [HttpPost]
        public object SetThresholds(List<ThresholdDto> thresholds)
        {
            // The list is handed to ThresholdService rather than written directly to the local
            // store.
            ThresholdService.SetThresholds(thresholds);

            return ApiResult<object>.Ok();
        }

        /// <summary>
        /// 移動端啟動 Client 更新程序
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public object UpdateClientVersion(string deployFilePath)
        {
            // This sets a log4net logical-thread property, so log events in this logical call flow
            // can show "ClientUpdate" through a layout that references execContext. That includes
            // events logged inside StartClientUpdate. The property is not cleared afterwards.
            LogicalThreadContext.Properties["execContext"] = "ClientUpdate";

            // deployFilePath comes from the query string and is passed on without any check here.
            ClientUpdateService.StartClientUpdate(deployFilePath);

            // Success means only that StartClientUpdate returned without throwing.
            return ApiResult<object>.Ok();
        }
    }
}
