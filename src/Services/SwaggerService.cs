/*
 * Registers and serves OpenAPI documentation for the web API. AddSwaggerDocumentation configures
 * one generated document with an HTML description, an optional API-key security scheme and XML
 * comment files, logging file-loading failures instead of throwing. UseSwaggerDocumentation adds
 * the middleware that serves that document and its browser UI, so it depends on the generator
 * services registered by the first method. The nested action convention decides, per controller
 * name, which actions appear in the generated document.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace App.Services
{
    /// <summary>
    /// Provides swagger api documentation for the web api
    /// </summary>
    public static class SwaggerService
    {
        /// <summary>
        /// Register services for web api documentation
        /// </summary>
        /// <param name="services"></param>
        /// <returns>services</returns>
        public static IServiceCollection AddSwaggerDocumentation(this IServiceCollection services)
        {
            // Registers the API description provider that the Swagger generator reads endpoint
            // metadata from.
            services.AddEndpointsApiExplorer();
            services.AddSwaggerGen(options =>
            {
                // The document name "v1" matches the default endpoint that UseSwaggerUI loads when
                // no endpoint is configured, so renaming it here would leave the UI pointing at a
                // missing document.
                options.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "Dornerex.CM API",
                    Version = "v1",
                    Description = "Web API for local managing of Dornerex ControlMotion devices:" +
                    $@"
                    <br/><br/> - <b>Successful request</b> will return http status code 200 and response json object will have success property set to true
                    <br/><br/> - If api method is returning data, then data will be in response json data property
                    <br/><br/>&nbsp;&nbsp;{{
                    <br/>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;""success"": true,
                    <br/>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;""data"": ""http://localhost:53428/api/Dev/LogRequest""
                    <br/>&nbsp;&nbsp;}}
                    <br/><br/> - <b>Failed request</b> will return one of http codes (400, 401, 403, 500), response json object will have success property set to false and error text will be in message property
                    <br/><br/>&nbsp;&nbsp;400 – BadRequest
                    <br/>&nbsp;&nbsp;401 – Unauthorized
                    <br/>&nbsp;&nbsp;403 – Forbidden
                    <br/>&nbsp;&nbsp;500 – Internal error
                    <br/><br/>&nbsp;&nbsp;{{
                    <br/>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;""success"": false,
                    <br/>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;""message"": ""error message...""
                    <br/>&nbsp;&nbsp;}}"
                });

                // With the flag off, no scheme is declared and the UI offers no Authorize dialog.
                if (Program.Config.EnableApiKeyAuthorization)
                {
                    // The UI sends the entered key only as the X-API-Key header, because this
                    // scheme declares a header location.
                    options.AddSecurityDefinition("ApiKey", new OpenApiSecurityScheme
                    {
                        Description = "ApiKey must appear in header (X-API-Key) or query (api_key)",
                        Type = SecuritySchemeType.ApiKey,
                        Name = "X-API-Key",
                        In = ParameterLocation.Header,
                        Scheme = "ApiKeyScheme"
                    });
                    // The reference Id must equal the name given to AddSecurityDefinition above,
                    // or the requirement points at no scheme.
                    var key = new OpenApiSecurityScheme()
                    {
                        Reference = new OpenApiReference
                        {
                            Type = ReferenceType.SecurityScheme,
                            Id = "ApiKey"
                        },
                        In = ParameterLocation.Header
                    };
                    // API-key schemes have no scopes, so the scope list is empty.
                    var requirement = new OpenApiSecurityRequirement
                    {
                        { key, new List<string>() }
                    };
                    // A global requirement, so every operation in the document is shown as needing
                    // the key.
                    options.AddSecurityRequirement(requirement);
                }

                // Declared outside the try so the catch can still report which file name was being
                // loaded.
                string docName = "";
                try
                {
                    // The XML file is expected next to the binaries and named after the running
                    // assembly; a missing or unreadable file throws, is logged, and the document
                    // simply lacks those descriptions.
                    docName = Assembly.GetExecutingAssembly().GetName().Name + ".xml";
                    options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, docName));
                }
                catch (Exception e)
                {
                    _log.Error($"Error loading doumentation file [{docName}]: {e.Message}");
                }

                try
                {
                    // A separate try, so failing to load one file does not skip the other.
                    docName = "Dornerex.CM.Common.xml";
                    options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, docName));
                }
                catch (Exception e)
                {
                    _log.Error($"Error loading doumentation file [{docName}]: {e.Message}");
                }
            });

            // Returns the same collection so registration calls can be chained.
            return services;
        }

        /// <summary>
        /// Use web api documentation
        /// </summary>
        /// <param name="app"></param>
        /// <returns>app</returns>
        public static IApplicationBuilder UseSwaggerDocumentation(this IApplicationBuilder app)
        {
            app.UseSwagger();

            // With no endpoints configured, the UI loads the "v1" document declared above.
            app.UseSwaggerUI();
            return app;
        }

        /// <summary>
        /// A static field, initialized before either extension method or the options lambda can use
        /// it.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("SwaggerService");

        /// <summary>
        /// Whitelist controllers
        /// </summary>
        public class WhitelistControllersConvention : IActionModelConvention
        {
            /// <summary>
            /// Apply
            /// </summary>
            /// <param name="action"></param>
            public void Apply(ActionModel action)
            {

                // ControllerName has no "Controller" suffix. For example, "V1" is always shown,
                // while "Dev" is shown only when ShowDevApi is true. Every other controller is
                // hidden from the document, but its routes still work, because IsVisible affects
                // only API exploration.
                if (action.Controller.ControllerName == "V1" || (action.Controller.ControllerName == "Dev" && Program.Config.ShowDevApi))
                {
                    action.ApiExplorer.IsVisible = true;
                }
                else
                {
                    action.ApiExplorer.IsVisible = false;
                }
            }
        }
    }
}
