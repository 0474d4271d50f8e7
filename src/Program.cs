/*
 * Starts the process by configuring log4net, binding the shared AppConfig and rejecting a
 * too-short send interval before anything else runs. It then builds an ASP.NET Core host with
 * optional Swagger and CORS and starts the execution loop on its own thread while app.Run blocks
 * the main thread. The loop either runs directly in local mode or opens an IoT Hub DeviceClient
 * over MQTT, registers direct methods with retries, and then runs until the token is cancelled.
 * Control-C cancels that token, and a failure in the loop thread stops the web host so that Main
 * can reach its final log line.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Base;
using App.Services;
using App.Services.DeviceComp;
using log4net;
using log4net.Config;
using Microsoft.Azure.Devices.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Azure.Devices.Client.Exceptions;
using TransportType = Microsoft.Azure.Devices.Client.TransportType;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Dornerex.CM.Common.Components;
using System.IO;
using System.Collections.Concurrent;

namespace App
{
    class Program
    {
        public enum DeviceStatus
        {
            Pending = 1,
            Active = 2,
            Maintenance = 3,
            Deactivated = 4,
            OutOfOrder = 5,
            UpdateInProgress = 6
        }

        public enum DeviceType
        {
            Generic = 0,
            Skyss = 1,
        }

        /// <summary>
        /// One static logger shared by Main and the helpers below.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("App");

        /// <summary>
        /// A single shared instance filled in place by Bind during startup; code reading it before
        /// that sees only the property defaults.
        /// </summary>
        public static readonly AppConfig Config = new AppConfig();

        /// <summary>
        /// Assigned only outside local mode, inside a using block, so it is disposed once the
        /// execution loop ends.
        /// </summary>
        public static DeviceClient DeviceClient;

        public static IWebHostEnvironment Environment { get; private set; }

        static void Main(string[] args)
        {
            try
            {
                var repo = LogManager.GetRepository(Assembly.GetEntryAssembly());
                // Configured first so that every later log call, including those for binding
                // failures, goes through log4net.config from the working directory.
                XmlConfigurator.Configure(repo, new FileInfo("log4net.config"));
                // LogicalThreadContext values flow with the async context, so work started from
                // here carries these properties into its log entries.
                LogicalThreadContext.Properties["execContext"] = "App";
                LogicalThreadContext.Properties["componentContext"] = "";

                _log.Info($"Start");

                // Later sources override earlier ones: appsettings.json, which is required, then
                // environment variables, then the command line, so --AppConfig:SendIntervalSec=60
                // beats the file value. Bind copies values once, so a reload of the file does not
                // reach Config.
                var configBuilder = new ConfigurationBuilder()
                    .AddJsonFile($"appsettings.json", false, true)
                    .AddEnvironmentVariables()
                    .AddCommandLine(args);
                var config = configBuilder.Build();
                config.GetSection("AppConfig").Bind(Config);

                _log.Info($"AppConfig binded - DeviceId=[{Config.DeviceId}], DeviceType=[{Config.DeviceType}], Components configured={Config.Components?.Count ?? 0}, LocalMode={Config.LocalMode}, DebugMode={Config.DebugMode}, DevMode={Config.DevMode}, SendIntervalSec={Config.SendIntervalSec}, ExecLoopSleepSec={Config.ExecLoopSleepSec}");
                // Example: LocalMode true with 5 throws, LocalMode false with 20 throws, and 30
                // passes either way. The outer catch logs the message without a stack trace, so
                // the web host never starts.
                if (Config.LocalMode && Config.SendIntervalSec < 10)
                {
                    throw new ApplicationException($"Invalid configuration, minimum SendIntervalSec for local mode is 10 seconds");
                }
                else if (!Config.LocalMode && Config.SendIntervalSec < 30)
                {
                    throw new ApplicationException($"Invalid configuration, minimum SendIntervalSec is 30 seconds");
                }

                #region Webserver config

                var builder = WebApplication.CreateBuilder(args);

                // The whitelist convention is attached only when Swagger is enabled.
                builder.Services.AddControllers(c =>
                {
                    if (Config.EnableSwaggerUI)
                    {
                        c.Conventions.Add(new SwaggerService.WhitelistControllersConvention());
                    }
                });
                builder.Services.AddAuthorization();
                if (Config.EnableSwaggerUI)
                {
                    SwaggerService.AddSwaggerDocumentation(builder.Services);
                }
                builder.Services.AddControllersWithViews().AddNewtonsoftJson(jsonOptions =>
                {
                });
                if (Config.EnableCors)
                {
                    builder.Services.AddCors(options =>
                    {
                        // The policy name "ApiPolicy" must match the names used by UseCors and
                        // RequireCors below.
                        options.AddPolicy("ApiPolicy", builder =>
                        {
                            builder
                                .SetIsOriginAllowed(origin => true)
                                .AllowAnyHeader()
                                .AllowAnyMethod()
                                .AllowAnyOrigin();
                        });
                    });
                }

                var app = builder.Build();

                // UseRouting comes before UseCors, UseAuthorization and UseEndpoints because
                // endpoint-level CORS and authorization need the routing result.
                app.UseRouting();
                if (Config.EnableSwaggerUI)
                {
                    SwaggerService.UseSwaggerDocumentation(app);
                }
                if (Config.EnableCors)
                {
                    app.UseCors("ApiPolicy");
                    _log.Info($"Cors enabled");
                }

                // Reads the raw body as UTF-8 and logs the headers and body at debug level; the
                // response is left at its default status with no body. leaveOpen keeps the request
                // stream open for the framework after the reader is disposed.
                app.MapPost("/HikVisionCallback", async context =>
                {
                    var data = "";
                    using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true))
                    {
                        data = await reader.ReadToEndAsync();
                    }
                    _log.Debug($"\nHttp headers: [" + string.Join(", ", context.Request.Headers.Select(i => $"{i.Key}={i.Value}")) + $"]\nData:\n{data}");
                });

                app.UseMiddleware<Request>();

                app.UseAuthorization();

                app.UseEndpoints(endpoints =>
                {
                    var controllers = endpoints.MapControllers();
                    if (Config.EnableCors)
                    {
                        controllers.RequireCors("ApiPolicy");
                    }
                });

                // Exposed so other code can read the hosting environment after the host is built.
                Environment = app.Environment;
                _log.Info($"WebApp runned - Hosting environment: {Environment.EnvironmentName}");

                #endregion Webserver config

                // Makes the legacy code-page encodings that .NET Core does not register by default
                // available through Encoding.GetEncoding.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                Console.WriteLine("Press control-C to exit.");
                var cts = new CancellationTokenSource();
                try
                {
                    Console.CancelKeyPress += (sender, eventArgs) =>
                    {
                        // Setting Cancel keeps the process from being killed immediately;
                        // cancelling the token lets the execution loop observe the request.
                        eventArgs.Cancel = true;
                        cts.Cancel();
                        Console.WriteLine("Exiting...");
                    };
                    var hikVisionCameraComponents = Config.GetHikVisionCameraComponents();
                    if (hikVisionCameraComponents.Count > 0)
                    {
                        // Camera initialisation runs on its own thread only when at least one such
                        // component is configured, so it does not block the start of the web host.
                        var cameraThread = new Thread(() =>
                        {
                            HikVisionCameraService.Init(hikVisionCameraComponents);
                        });
                        cameraThread.Start();
                    }
                    var execLoopThread = new Thread(async () =>
                    {
                        try
                        {
                            // Local mode skips the hub connection and direct methods entirely and
                            // runs only the loop.
                            if (Config.LocalMode)
                            {
                                _log.Info($"Local mode - callback endpoint: [{LocalStoreService.GetCallbackEndpoint()}]");
                                await MainExecService.StartExecLoopAsync(cts.Token);
                                return;
                            }
                            // The using block disposes the client whether the loop returns or
                            // throws; CloseAsync is reached only on a normal return.
                            using (Program.DeviceClient = DeviceClient.CreateFromConnectionString(Config.ConnectionString, TransportType.Mqtt))
                            {
                                await InitDirectMethods();
                                await MainExecService.StartExecLoopAsync(cts.Token);
                                await Program.DeviceClient.CloseAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            // ApplicationException is logged without its stack trace; any other
                            // exception is logged with it. StopAsync makes app.Run return, so Main
                            // continues to its finally blocks.
                            _log.Error($"Main exec loop thread Exception: {ex.Message}", (ex is ApplicationException ? null : ex));
                            await app.StopAsync();
                        }
                    });
                    execLoopThread.Start();

                    // Blocks the main thread until the host shuts down.
                    app.Run();
                }
                finally
                {
                    cts?.Dispose();
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Exception: {ex.Message}", (ex is ApplicationException ? null : ex));
            }
            finally
            {
                _log.Info($"End");
            }
        }

        /// <summary>
        /// Transient IotHubCommunicationException is retried at once with no delay and no limit,
        /// while a non-transient one is rethrown at once. Any other exception is retried after 1
        /// second until the tenth try, then rethrown. Transient failures also advance tryNum, so
        /// after seven transient failures the third ordinary failure at try 10 ends the loop.
        /// </summary>
        private static async Task InitDirectMethods()
        {
            _log.Info($"InitDirectMethods (ConnectToIotHub) - start");
            var tryNum = 0;
            while (true)
            {
                try
                {
                    tryNum++;
                    _log.Debug($"ConnectToIotHub try {tryNum} - connecting...");
                    await DirectMethodService.Init();
                    _log.Debug($"ConnectToIotHub try {tryNum} - connected");
                }
                catch (IotHubCommunicationException ex)
                {
                    if (ex.IsTransient)
                    {
                        _log.Warn($"ConnectToIotHub try {tryNum} - failed - IotHubCommunicationException: {ex.Message}");
                        continue;
                    }
                    else
                    {
                        _log.Fatal($"ConnectToIotHub try {tryNum} - failed - IotHubCommunicationException: {ex.Message}");
                        _log.Info($"InitDirectMethods (ConnectToIotHub) - failed");
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    if (tryNum < 10)
                    {
                        _log.Warn($"ConnectToIotHub try {tryNum} - Exception: {ex.Message}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    _log.Fatal($"ConnectToIotHub try {tryNum} - Exception: {ex.Message}");
                    _log.Info($"InitDirectMethods (ConnectToIotHub) - failed");
                    throw;
                }
                // Reached only after DirectMethodService.Init completes without throwing.
                break;
            }
            _log.Info($"InitDirectMethods (ConnectToIotHub) - connected");
        }

        /// <summary>
        /// Throws ApplicationException when unset and creates the directory on first access, so
        /// callers get an existing path.
        /// </summary>
        public static string DebugFolder
        {
            get
            {
                var folder = Config.DebugFolder;
                if (string.IsNullOrEmpty(folder))
                {
                    throw new ApplicationException($"DebugFolder not configured");
                }
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
        }

        public static bool IsSkyssDevice
        {
            get
            {
                // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "1"
                // counts as Skyss as well; a null or unknown value gives false.
                return Enum.TryParse<DeviceType>(Config.DeviceType, out var type) && type == DeviceType.Skyss;
            }
        }

        /// <summary>
        /// The X-API-Key header wins, and the api_key query parameter is used only when the header
        /// is missing or empty.
        /// </summary>
        public static string GetRequestApiKey(HttpRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            var apiKey = request.Headers["X-API-Key"];
            if (string.IsNullOrEmpty(apiKey))
            {
                apiKey = request.Query["api_key"];
            }
            return apiKey;
        }

        // Get the first local IPV4 adress
        public static string GetHostIp()
        {
            // First() throws InvalidOperationException when the host has no IPv4 address; the pick
            // follows the resolver's ordering.
            var addresses = Dns.GetHostAddresses(Dns.GetHostName());
            var ip = addresses.Where(i => i.AddressFamily == AddressFamily.InterNetwork).First();
            return ip.ToString();
        }
    }
}
