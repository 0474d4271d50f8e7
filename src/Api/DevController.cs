/*
 * Development API endpoints under /api/Dev/{action}, guarded by the ApiKeyAuthorization attribute.
 * One endpoint logs any incoming request whatever its HTTP verb. The other runs threshold checks
 * on posted device data.
 */
using App.Api.Base;
using App.Base;
using App.Controllers.Base;
using App.Services;
using App.Services.DeviceComp;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.Devices.Client;
using System;
using System.Collections.Generic;

namespace App.Api
{
    [Route("/api/[controller]/[action]")]
    [ApiController]
    [ApiKeyAuthorization]
    public class DevController : ApiBase
    {
        [HttpGet, HttpPost, HttpPut, HttpDelete, HttpHead, HttpOptions, HttpPatch]
        public async Task LogRequest()
        {
            // Every listed verb routes to this one action, so any request sent to
            // /api/Dev/LogRequest reaches LogRequestAsync.
            await LogRequestAsync();
        }

        /// <summary>
        /// Enviar el TwinCollection para verificar si genera error (desarrollo)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public List<ThresholdValueViolationDto> GetThresholdViolations(CmAllDataDto data)
        {
            // Returns the ThresholdService result unchanged, so posting a sample shows what
            // GetThresholdViolations reports for it.
            return ThresholdService.GetThresholdViolations(data);
        }
    }
}
