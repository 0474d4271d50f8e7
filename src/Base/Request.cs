/*
 * ASP.NET Core middleware that wraps the rest of the pipeline. Before calling the next delegate,
 * it stores the user name and an activity id in log4net's logical-thread context and logs the
 * request path. It then turns any exception thrown downstream into a JSON error body with a
 * matching HTTP status. The exception type decides both the status and whether the real message or
 * a generic one is sent, and GetJsonError builds that body.
 */
using App.Api.Base;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;

namespace App.Base
{
    public class Request
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(Assembly.GetCallingAssembly(), "Request");

        private readonly RequestDelegate _next;

        public Request(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // A missing identity is logged as an empty user name.
            log4net.LogicalThreadContext.Properties["userName"] = (context.User.Identity != null) ? context.User.Identity.Name : string.Empty;
            // Stores a helper object rather than a string, so the id is produced by its ToString
            // only when a log line renders the property.
            log4net.LogicalThreadContext.Properties["activityid"] = new ActivityIdHelper();

            _log.DebugFormat("start {0}{1}", context.Request.Path, context.Request.QueryString);

            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                HttpStatusCode status;

                if (ex is UnauthorizedAccessException)  //401
                {
                    _log.Warn(ex.Message);
                    status = HttpStatusCode.Unauthorized;
                }
                else if (ex is ForbiddenException)   //403
                {
                    _log.Warn(ex.Message);
                    status = HttpStatusCode.Forbidden;
                }
                else if (ex is BadRequestException || ex is ArgumentException || ex is BadHttpRequestException)     //400
                {
                    _log.Warn(ex.Message);
                    status = HttpStatusCode.BadRequest;
                }
                else if (ex is ApplicationException)     //500
                {
                    _log.Error(ex.Message);
                    status = HttpStatusCode.InternalServerError;
                }
                else
                {
                    // Only this branch passes the exception object, so unexpected errors are
                    // logged with their stack trace.
                    _log.Error(ex.Message, ex);
                    status = HttpStatusCode.InternalServerError;
                }

                // Once the response has started, its status and body can no longer be replaced, so
                // the exception is rethrown unchanged.
                if (context.Response.HasStarted)
                {
                    throw;
                }

                context.Response.Clear();
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";

                // Example: ArgumentException("bad id") sends 400 with "bad id", and an
                // ApplicationException sends 500 with its message. A NullReferenceException sends
                // 500 with "Internal server error", so its details stay in the log.
                await context.Response.WriteAsync(GetJsonError(ex is ApplicationException || status != HttpStatusCode.InternalServerError ? ex.Message : "Internal server error"));
            }

            _log.Debug("end");
        }

        /// <summary>
        /// Genera JSON con errores de la API
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static string GetJsonError(string error)
        {
            // Camel-case naming makes the serialized property names start lowercase.
            return JsonConvert.SerializeObject(ApiBase.ApiResult<object>.Error(error), new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        public class ActivityIdHelper
        {
            public override string ToString()
            {
                // A new GUID is assigned only while none is set, so later renderings reuse the
                // same id; format "N" gives 32 hex digits without hyphens.
                if (Trace.CorrelationManager.ActivityId == Guid.Empty)
                {
                    Trace.CorrelationManager.ActivityId = Guid.NewGuid();
                }
                return Trace.CorrelationManager.ActivityId.ToString("N");
            }
        }
    }
}
