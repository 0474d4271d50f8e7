/*
 * Starts the built program as a separate dotnet process and checks its behaviour from outside:
 * startup validation, the HTTP API with its key checks, hub mode over a local MQTT broker, and
 * giving up when no broker answers. StartApp adds a store file and a fixed listening URL to every
 * start, and the process output is collected in a StringBuilder that tests read through Text.
 * Every test that leaves a process running kills it, along with any broker, in a finally block.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text;
using MQTTnet;
using Xunit;

namespace App.Tests;

/// <summary>
/// The program started as a user starts it (Program.Main), with the shipped appsettings.json and log4net.config
/// </summary>
public class StartTests
{
    private static (Process Process, StringBuilder Output) StartApp(params string[] args)
    {
        var output = new StringBuilder();
        // These command-line settings give each run a store file under Env.Tmp and the URL the
        // tests connect to.
        var all = new[] { "IoT-Valleto-Client.dll", $"--AppConfig:LocalStoreFilePath={Env.Tmp}/start-store.json",
            "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:15000" }.Concat(args);
        return (Env.Start("dotnet", string.Join(" ", all), output, AppContext.BaseDirectory), output);
    }

    private static string Text(StringBuilder output)
    {
        // Reading under a lock on the builder keeps it from being read while output is being
        // appended, as long as the writer locks the same object.
        lock (output) return output.ToString();
    }

    [Theory]
    [InlineData("true", "5", "Invalid configuration, minimum SendIntervalSec for local mode is 10 seconds")]
    [InlineData("false", "20", "Invalid configuration, minimum SendIntervalSec is 30 seconds")]
    public void Start_RefusesTooShortSendInterval(string localMode, string sendIntervalSec, string error)
    {
        var (process, output) = StartApp($"--AppConfig:LocalMode={localMode}", $"--AppConfig:SendIntervalSec={sendIntervalSec}");
        // WaitForExit returns false after 30 seconds, which fails the test if the program keeps
        // running despite the bad interval.
        Assert.True(process.WaitForExit(30000));
        Assert.Contains(error, Text(output));
    }

    [Fact]
    public void WebApi_ServesSwaggerAndGuardsActionsWithKeyAndEvaluationPeriod()
    {
        var (process, output) = StartApp();
        try
        {
            // No request is sent until the listening line appears in the output.
            Env.WaitFor(() => Text(output).Contains("Now listening"));
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:15000") };
            Assert.Contains("/api/V1/GetCallback", http.GetStringAsync("/swagger/v1/swagger.json").Result);

            var noKey = http.GetAsync("/api/V1/GetCallback").Result;
            Assert.Equal(HttpStatusCode.Unauthorized, noKey.StatusCode);
            Assert.Equal("{\"success\":false,\"message\":\"Api Key was not provided\"}", noKey.Content.ReadAsStringAsync().Result);
            // A wrong key gets a different message from a missing one. The header is removed
            // afterwards so the next request relies only on the query-string key.
            http.DefaultRequestHeaders.Add("X-API-Key", "wrong-key");
            Assert.Contains("Api Key is not valid", http.GetAsync("/api/V1/GetCallback").Result.Content.ReadAsStringAsync().Result);
            http.DefaultRequestHeaders.Remove("X-API-Key");
            // This key passes the key check, because the answer is the evaluation period message
            // rather than the invalid key message.
            var expired = http.GetAsync("/api/Dev/LogRequest?api_key=change-this-api-key").Result;
            Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
            Assert.Contains("Api evaluation period has expired", expired.Content.ReadAsStringAsync().Result);

            // The camera callback route is called without a key, and its body is written to the
            // output, which the test waits for.
            var callback = http.PostAsync("/HikVisionCallback", new StringContent("<eventType>linedetection</eventType>")).Result;
            Assert.Equal(HttpStatusCode.OK, callback.StatusCode);
            Env.WaitFor(() => Text(output).Contains("Data:\n<eventType>linedetection</eventType>"));
        }
        finally
        {
            process.Kill(true);
        }
    }

    [Fact]
    public void HubMode_ConnectsSendsTelemetryAndAnswersDirectMethods()
    {
        // Mosquitto listens on 18830 without authentication, the host given to the program in its
        // connection string.
        File.WriteAllText($"{Env.Tmp}/mosquitto.conf", "listener 18830 127.0.0.1\nallow_anonymous true\n");
        var broker = Env.Start("mosquitto", $"-c {Env.Tmp}/mosquitto.conf", new StringBuilder());
        Env.WaitForPort(18830);
        var (process, output) = StartApp("--AppConfig:LocalMode=false", "--AppConfig:SendIntervalSec=30",
            "--AppConfig:ConnectionString=HostName=127.0.0.1:18830;DeviceId=test-kiosk");
        var factory = new MqttClientFactory();
        using var hub = factory.CreateMqttClient();
        try
        {
            var messages = new ConcurrentDictionary<string, string>();
            hub.ApplicationMessageReceivedAsync += e =>
            {
                // Only the last payload per topic is kept. Each response topic carries its request
                // id, so the three answers don't overwrite one another.
                messages[e.ApplicationMessage.Topic] = Encoding.UTF8.GetString(e.ApplicationMessage.Payload.ToArray());
                return Task.CompletedTask;
            };
            hub.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 18830).Build()).Wait();
            hub.SubscribeAsync("$iothub/methods/res/#").Wait();
            hub.SubscribeAsync("devices/test-kiosk/messages/events/").Wait();
            // Methods are published only after the program logs that it has connected.
            Env.WaitFor(() => Text(output).Contains("InitDirectMethods (ConnectToIotHub) - connected"));

            hub.PublishStringAsync("$iothub/methods/POST/SetDeviceStatus/?$rid=1", "{\"statusId\":3}").Wait();
            hub.PublishStringAsync("$iothub/methods/POST/SetDeviceStatus/?$rid=2", "{}").Wait();
            hub.PublishStringAsync("$iothub/methods/POST/Unknown/?$rid=3", "{}").Wait();
            // Four topics are expected: three method responses and the telemetry events topic.
            Env.WaitFor(() => messages.Count >= 4);
            Assert.Contains("\"StatusId\":3", messages["$iothub/methods/res/200/?$rid=1"]);
            Assert.Contains("Missing statusId parameter", messages["$iothub/methods/res/500/?$rid=2"]);
            // An unknown method name is answered with status 501 on its response topic.
            Assert.True(messages.ContainsKey("$iothub/methods/res/501/?$rid=3"));
            Assert.Contains("\"IotDeviceId\":\"kiosk-1\"", messages["devices/test-kiosk/messages/events/"]);
        }
        finally
        {
            process.Kill(true);
            broker.Kill(true);
        }
    }

    [Fact]
    public void HubMode_WithoutBroker_RetriesThenStops()
    {
        var (process, output) = StartApp("--AppConfig:LocalMode=false", "--AppConfig:SendIntervalSec=30",
            "--AppConfig:ConnectionString=HostName=127.0.0.1:18831;DeviceId=test-kiosk");
        // Nothing listens on 18831, so the program retries the connection, ends its main loop and
        // exits; the test allows 60 seconds for that.
        Assert.True(process.WaitForExit(60000));
        Assert.Contains("ConnectToIotHub try 10 - Exception", Text(output));
        Assert.Contains("Main exec loop thread Exception", Text(output));
    }
}
