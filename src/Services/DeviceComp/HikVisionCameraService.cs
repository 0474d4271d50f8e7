/*
 * Watches HikVision cameras. For each configured camera it registers an HTTP notification host
 * through ISAPI and runs a TCP listener that counts active line-detection events; on request it
 * reads the camera status over HTTP with digest authentication. Init must run first, because it
 * sets the counters and starts one listener thread per component. The counters are static fields
 * shared by the listener tasks and the readers and are changed only under _locker. GetCounters
 * hands them to a dto and resets them to zero, while GetCmData copies them without resetting.
 * Cameras 1 and 2 are selected by component number; any other number gets no status or counters.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using log4net;

namespace App.Services.DeviceComp;

internal class HikVisionCameraService
{
    private static readonly ILog _log = LogManager.GetLogger("HikVisionCamera");

    /// <summary>
    /// Set by Init; while it is null, GetCounters does nothing.
    /// </summary>
    private static List<DeviceComponentConfig>? _components;

    private static readonly object _locker = new object();
    /// <summary>
    /// Counters for component number 1, null until Init receives at least one component.
    /// HandleClientAsync increments only counter 1, so counters 2 to 4 keep the zero that Init or
    /// GetCounters last set.
    /// </summary>
    private static int? _cLineCrossingCnt1;
    private static int? _cLineCrossingCnt2;
    private static int? _cLineCrossingCnt3;
    private static int? _cLineCrossingCnt4;

    /// <summary>
    /// Counters for component number 2, set only when Init receives at least two components.
    /// </summary>
    private static int? _c2LineCrossingCnt1;
    private static int? _c2LineCrossingCnt2;
    private static int? _c2LineCrossingCnt3;
    private static int? _c2LineCrossingCnt4;

    public static void GetCmData(CmAllDataDto dto, DeviceComponentConfig component)
    {
        try
        {
            LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

            AppConfig.CameraConfig? cameraConfig = Program.Config.GetCameraConfig(component);
            // The ?. makes a missing config look like a blank IP; both throw and skip the status
            // and the counters, going straight to the outer catch.
            if (string.IsNullOrWhiteSpace(cameraConfig?.CameraIp))
            {
                throw new ApplicationException("CameraIp not configured");
            }

            // Get status
            try
            {
                // Preset to "offline" so that a failed request or an unparsable reply leaves that
                // value instead of an earlier one.
                if (component.Number == 1)
                {
                    dto.CStatus = "offline";
                }
                else if (component.Number == 2)
                {
                    dto.C2Status = "offline";
                }

                // Blocking call; faults from the async request arrive wrapped in an
                // AggregateException and are handled by the inner catch.
                var xmlDoc = DoXmlRequest(cameraConfig, "/ISAPI/System/status");
                if (xmlDoc != null)
                {
                    var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    nsmgr.AddNamespace("hv", "http://www.hikvision.com/ver20/XMLSchema");

                    // The status holds the deviceUpTime text; if that element is absent, the
                    // status becomes null instead of "offline".
                    var xmlValue = xmlDoc.SelectSingleNode("//hv:DeviceStatus/hv:deviceUpTime", nsmgr)?.InnerText;
                    if (component.Number == 1)
                    {
                        dto.CStatus = xmlValue;
                    }
                    else if (component.Number == 2)
                    {
                        dto.C2Status = xmlValue;
                    }
                }
            }
            catch (Exception e)
            {
                // A status failure is recorded but still lets the counters below be copied.
                _log.Error("Get camera status error: " + e.Message);
                if (!Program.Config.DevMode)
                {
                    dto.AddError($"{component.Key} - {component.Number} - {e.Message}");
                }
            }

            // Get counters
            lock (_locker)
            {
                // Copied under the lock so a concurrent callback cannot change a counter in the
                // middle of the copy; nothing is reset, so repeated calls report the same running
                // totals.
                if (component.Number == 1)
                {
                    dto.CLineCrossingCnt1 = _cLineCrossingCnt1;
                    dto.CLineCrossingCnt2 = _cLineCrossingCnt2;
                    dto.CLineCrossingCnt3 = _cLineCrossingCnt3;
                    dto.CLineCrossingCnt4 = _cLineCrossingCnt4;
                }
                else if (component.Number == 2)
                {
                    dto.C2LineCrossingCnt1 = _c2LineCrossingCnt1;
                    dto.C2LineCrossingCnt2 = _c2LineCrossingCnt2;
                    dto.C2LineCrossingCnt3 = _c2LineCrossingCnt3;
                    dto.C2LineCrossingCnt4 = _c2LineCrossingCnt4;
                }
            }

            if (component.Number == 1)
            {
                _log.Debug($"GetCmData - CStatus=[{dto.CStatus}], CLineCrossingCnt1=[{dto.CLineCrossingCnt1}]");
            }
            else if (component.Number == 2)
            {
                _log.Debug($"GetCmData - C2Status=[{dto.C2Status}], C2LineCrossingCnt1=[{dto.C2LineCrossingCnt1}]");
            }
        }
        catch (Exception e)
        {
            _log.Error("GetCmData - error: " + e.Message);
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

    public static Task GetCmDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
    {
        return Task.Run(() => GetCmData(dto, component));
    }


    /// <summary>
    /// Called at Server startup.
    /// Initializes the counters and starts a background thread for each camera, which registers
    /// the notification url on the camera and listens for the camera callbacks
    /// </summary>
    public static void Init(List<DeviceComponentConfig> components)
    {
        //  Initialize counters
        lock (_locker)
        {
            // With a one-element list only the camera 1 counters are set to zero, and the _c2
            // counters stay null, so dtos get nulls for camera 2.
            _components = components;
            if (_components.Count > 0)
            {
                _cLineCrossingCnt1 = 0;
                _cLineCrossingCnt2 = 0;
                _cLineCrossingCnt3 = 0;
                _cLineCrossingCnt4 = 0;
            }

            if (_components.Count > 1)
            {
                _c2LineCrossingCnt1 = 0;
                _c2LineCrossingCnt2 = 0;
                _c2LineCrossingCnt3 = 0;
                _c2LineCrossingCnt4 = 0;
            }
        }

        foreach (var component in _components)
        {
            try
            {
                // The async lambda runs as an async void delegate: the thread ends at the first
                // await and InitializeCamera continues on the thread pool, catching its own
                // exceptions. The catch below therefore sees only failures to create or start the
                // thread.
                var thread = new Thread(async () =>
                {
                    //  registration async http server
                    await InitializeCamera(component);
                });
                thread.Start();
            }
            catch (Exception e)
            {
                _log.Error($"Camera {component.Key} {component.Number} error: {e.Message}",
                    e is ApplicationException ? null : e);
            }
        }
    }


    private static async Task InitializeCamera(DeviceComponentConfig component)
    {
        try
        {
            _log.Debug($"InitializeCamera {component.Key} {component.Number}");

            AppConfig.CameraConfig? cameraConfig = Program.Config.GetCameraConfig(component);
            if (cameraConfig == null || string.IsNullOrEmpty(cameraConfig.CameraIp))
            {
                throw new ApplicationException("Camera Ip not configured");
            }

            // Registration retries on its own in the background, so the listener starts at once
            // even when the camera cannot be reached.
            _ = Task.Run(() => RegisterNotificationEndpointAsync(cameraConfig, component.Number));

            // Listens on all local interfaces at the callback port that registration sends to the
            // camera; if the port cannot be bound, Start throws and this camera counts nothing.
            var endpoint = new IPEndPoint(IPAddress.Any, cameraConfig.CallbackPort);
            TcpListener server = new TcpListener(endpoint);
            server.Start();

            _log.Debug($"InitializeCamera {component.Key} {component.Number} - TcpListener server started on port [{cameraConfig.CallbackPort}]");

            // Accepts connections without end; each one goes to the thread pool so a slow callback
            // does not hold up the next accept.
            while (true)
            {
                TcpClient client = await server.AcceptTcpClientAsync();
                _ = Task.Run(() => HandleClientAsync(client, component.Number, cameraConfig));
            }
        }
        catch (Exception e)
        {
            _log.Error($"InitializeCamera {component.Key} {component.Number} error: {e.Message}",
                e is ApplicationException ? null : e);
        }
    }


    /// <summary>
    /// Copies local line crossing counters to dto and clears local copies
    /// </summary>
    /// <param name="dto"></param>
    public static void GetCounters(CmAllDataDto dto)
    {
        if (_components == null)
        {
            return;
        }

        lock (_locker)
        {
            // Read and reset happen under one lock, so an event handled at the same moment falls
            // into this batch or the next; with 3 events since the last call, CLineCrossingCnt1 is
            // 3 and the counter restarts at 0.
            if (_components.Count > 0)
            {
                dto.CLineCrossingCnt1 = _cLineCrossingCnt1;
                dto.CLineCrossingCnt2 = _cLineCrossingCnt2;
                dto.CLineCrossingCnt3 = _cLineCrossingCnt3;
                dto.CLineCrossingCnt4 = _cLineCrossingCnt4;

                _cLineCrossingCnt1 = 0;
                _cLineCrossingCnt2 = 0;
                _cLineCrossingCnt3 = 0;
                _cLineCrossingCnt4 = 0;
            }

            if (_components.Count > 1)
            {
                dto.C2LineCrossingCnt1 = _c2LineCrossingCnt1;
                dto.C2LineCrossingCnt2 = _c2LineCrossingCnt2;
                dto.C2LineCrossingCnt3 = _c2LineCrossingCnt3;
                dto.C2LineCrossingCnt4 = _c2LineCrossingCnt4;

                _c2LineCrossingCnt1 = 0;
                _c2LineCrossingCnt2 = 0;
                _c2LineCrossingCnt3 = 0;
                _c2LineCrossingCnt4 = 0;
            }
        }

        if (Program.Config.DebugMode)
            _log.Debug(
                $"GetCounters - CLineCrossingCnt1=[{dto.CLineCrossingCnt1}], C2LineCrossingCnt1=[{dto.C2LineCrossingCnt1}]");
    }


    /// <summary>
    /// Registers the httpNotification url on the camera.
    /// Retries every minute until the camera accepts the registration.
    /// </summary>
    private static async Task RegisterNotificationEndpointAsync(AppConfig.CameraConfig cameraConfig, int number)
    {
        // The loop ends only when the camera answers with statusCode 1; a non-OK reply or an
        // exception waits 60 seconds before the next attempt.
        bool registered = false;
        while (!registered)
        {
            try
            {
                // A configured callback IP takes priority; otherwise the host's own IP is used,
                // looked up again on every attempt.
                var callbackIp = !string.IsNullOrWhiteSpace(cameraConfig.CallbackIp)
                    ? cameraConfig.CallbackIp
                    : Program.GetHostIp();

                _log.Debug($"RegisterNotificationEndpoint {cameraConfig.CameraIp}:{cameraConfig.CallbackPort}");

                // Asks the camera to send XML notifications over HTTP, without authentication, to
                // callbackIp and CallbackPort at path /HikVisionCallback, with the component
                // number as id.
                string reqData = $@"
                        <?xml version=""1.0"" encoding=""UTF-8""?>
                        <HttpHostNotificationList version=""2.0"" xmlns=""http://www.hikvision.com/ver20/XMLSchema"">
                            <HttpHostNotification version=""2.0"" xmlns=""http://www.hikvision.com/ver20/XMLSchema"">
                                <id>{number}</id>
                                <url>/HikVisionCallback</url>
                                <protocolType>HTTP</protocolType>
                                <parameterFormatType>XML</parameterFormatType>
                                <addressingFormatType>ipaddress</addressingFormatType>
                                <ipAddress>{callbackIp}</ipAddress>
                                <portNo>{cameraConfig.CallbackPort}</portNo>
                                <userName></userName>
                                <httpAuthenticationMethod>none</httpAuthenticationMethod>
                            </HttpHostNotification>    
                        </HttpHostNotificationList>
                    ";

                var reqResult = await DoXmlRequestAsync(cameraConfig, "/ISAPI/Event/notification/httpHosts", reqData, HttpMethod.Put);
                if (IsOkResponse(reqResult))
                {
                    registered = true;
                    _log.Info($"RegisterNotificationEndpoint {cameraConfig.CameraIp}:{cameraConfig.CallbackPort} success");
                }
                else
                {
                    _log.Warn($"RegisterNotificationEndpoint {cameraConfig.CameraIp}:{cameraConfig.CallbackPort} failed");
                    await Task.Delay(60000);
                }
            }
            catch (Exception e)
            {
                _log.Error($"RegisterNotificationEndpoint {cameraConfig.CameraIp}:{cameraConfig.CallbackPort} exception: {e.Message}");
                await Task.Delay(60000);
            }
        }
    }

    private static async Task HandleClientAsync(TcpClient client, int number, AppConfig.CameraConfig config)
    {
        try
        {
            // ReadToEndAsync returns only when the camera closes the connection; the whole raw
            // request, headers included, is then searched as plain text.
            using (var reader = new StreamReader(client.GetStream()))
            {
                var requestText = await reader.ReadToEndAsync();

                if (config.LogCallback)
                {
                    _log.Debug(requestText);
                }

                // An event counts only when it is both active and of type linedetection; matching
                // is literal, so the tags must appear with exactly this spelling and no inner
                // whitespace.
                if (requestText.Contains("<eventState>active</eventState>") &&
                    requestText.Contains("<eventType>linedetection</eventType>"))
                {
                    lock (_locker)
                    {
                        if (number == 1)
                        {
                            // Covers a counter that Init left null for this camera, so the first
                            // event yields 1.
                            if (!_cLineCrossingCnt1.HasValue)
                            {
                                _cLineCrossingCnt1 = 0;
                            }

                            _cLineCrossingCnt1 = _cLineCrossingCnt1 + 1;
                        }
                        else if (number == 2)
                        {
                            if (!_c2LineCrossingCnt1.HasValue)
                            {
                                _c2LineCrossingCnt1 = 0;
                            }

                            _c2LineCrossingCnt1 = _c2LineCrossingCnt1 + 1;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            _log.Error("HandleClientAsync exception: " + e.Message, e is ApplicationException ? null : e);
        }
    }


    private static XmlDocument? DoXmlRequest(AppConfig.CameraConfig cameraConfig, string uri, string? reqData = null, HttpMethod? httpMethod = null)
    {
        // Blocks on the async request; its caller, GetCmData, already runs on the thread pool
        // through GetCmDataAsync.
        return DoXmlRequestAsync(cameraConfig, uri, reqData, httpMethod).Result;
    }

    private static async Task<XmlDocument?> DoXmlRequestAsync(AppConfig.CameraConfig cameraConfig, string uri, string? reqData = null, HttpMethod? httpMethod = null)
    {
        // Digest credentials are registered for the camera's base URI, so they apply to any path
        // requested on it.
        var cache = new CredentialCache();
        cache.Add(
            new Uri("http://" + cameraConfig.CameraIp + "/"),
            "Digest",
            new NetworkCredential(cameraConfig.Username, cameraConfig.Password)
        );

        // Errors from the HTTP call are not caught here and reach the caller; only a parsing
        // failure becomes null.
        var res = await WebApiService.DoHttpRequestAsync(
            "http://" + cameraConfig.CameraIp + uri, reqData, cache, httpMethod);

        try
        {
            // A reply that is not well-formed XML is logged in full and yields null, which
            // IsOkResponse and GetCmData both treat as no result.
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(res);
            return xmlDoc;
        }
        catch (Exception e)
        {
            _log.Error("DoXmlRequest error [" + e.Message + "] parsing xml result: " + res);
            return null;
        }
    }

    /// <summary>
    /// Checks status of / responses
    /// <example>
    ///    <ResponseStatus version="2.0" xmlns="http://www.hikvision.com/ver20/XMLSchema">
    ///     <requestURL>/ISAPI/Event/notification/httpHosts</requestURL>
    ///     <statusCode>1</statusCode>
    ///     <statusString>OK</statusString>
    ///     <subStatusCode>ok</subStatusCode>
    ///    </ResponseStatus>
    /// </example>
    /// </summary>
    /// <param name="doc"></param>
    /// <returns></returns>
    private static bool IsOkResponse(XmlDocument? doc)
    {
        if (doc==null)
        {
            return false;
        }

        try
        {
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("hv", "http://www.hikvision.com/ver20/XMLSchema");

            // The lookup is namespace-qualified, so a reply without the HikVision namespace finds
            // no node and counts as failure.
            var statusCodeNode = doc.SelectSingleNode("//hv:ResponseStatus/hv:statusCode", nsmgr);
            if (statusCodeNode == null)
            {
                throw new ApplicationException("//ResponseStatus/statusCode element not found in");
            }

            // statusCode "1" returns true, "4" logs a warning with the whole reply and returns
            // false, and a non-numeric value makes Convert throw, which the catch below turns into
            // false.
            int resultCode = Convert.ToInt32(statusCodeNode.InnerText);
            if (resultCode!=1)
            {
                _log.Warn("Status code " + statusCodeNode.InnerText + " not ok: " + doc.OuterXml);
            }

            return resultCode == 1;
        }
        catch (Exception e)
        {
            _log.Error("Getting xml response [" + doc.OuterXml + "] status error: " + e.Message);
            return false;
        }
    }
}
