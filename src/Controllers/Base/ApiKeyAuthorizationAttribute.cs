/*
 * Action filter that can stop a request with a 401 JSON response before the action runs. When key
 * authorization is enabled in Program.Config, it requires a non-empty key and then requires that
 * key to be in the configured ApiKeys. Regardless of that setting, it then blocks requests once
 * the local clock passes a fixed cutoff. Each failure logs the request path, sets context.Result
 * and returns without calling next.
 */
using App.Base;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace App.Controllers.Base
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiKeyAuthorizationAttribute : Attribute, IAsyncActionFilter
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("ApiKeyAuthorizationAttribute");
        /// <summary>
        /// Checks run in order and the first failure wins. Assigning context.Result and returning
        /// without awaiting next is what stops the pipeline, so any new check must return right
        /// after it sets a result.
        /// </summary>
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (Program.Config.EnableApiKeyAuthorization)
            {
                // validacion de api key
                var apikey = GetApiKey(context);
                // A missing key and an empty value are handled the same way, so both get the "not
                // provided" message rather than "not valid".
                if (string.IsNullOrEmpty(apikey))
                {
                    _log.WarnFormat($"{context.HttpContext.Request.Path} -> Api Key was not provided");
                    context.Result = new ContentResult()
                    {
                        ContentType = "application/json",
                        StatusCode = 401,
                        Content = Request.GetJsonError("Api Key was not provided")
                    };
                    return;
                }

                // The key must appear in the configured ApiKeys collection; if that collection is
                // empty, every key is rejected.
                if (!Program.Config.ApiKeys.Contains(apikey))
                {
                    _log.WarnFormat($"{context.HttpContext.Request.Path} -> Invalid api key");
                    context.Result = new ContentResult()
                    {
                        ContentType = "application/json",
                        StatusCode = 401,
                        Content = Request.GetJsonError("Api Key is not valid")
                    };
                    return;
                }
            }

            // validacion de fecha de vigencia del api (para evaluación)
            var evalDate = new DateTime(2023, 12, 31);
            
            // This check sits outside the EnableApiKeyAuthorization block, so it applies even when
            // key authorization is off. DateTime.Now is local server time, so the cutoff moment
            // depends on the host's time zone.
            if (DateTime.Now > evalDate)
            {
                _log.WarnFormat($"{context.HttpContext.Request.Path} -> Api evaluation period has expired");
                context.Result = new ContentResult()
                {
                    ContentType = "application/json",
                    StatusCode = 401,
                    Content = Request.GetJsonError("Api evaluation period has expired")
                };
                return;
            }

            // continue the execution
            await next();
        }

        /// <summary>
        /// Delegates key extraction to Program.GetRequestApiKey; the caller treats a null or empty
        /// result as a missing key.
        /// </summary>
        private static string GetApiKey(ActionExecutingContext context)
        {
            return Program.GetRequestApiKey(context.HttpContext.Request);
        }
    }
}
