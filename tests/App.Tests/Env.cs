using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using App;
using App.Services;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>
/// Starts the stand-ins of stubs/ once for the whole run, on their own ports (base 18100),
/// and configures the client against them with stubs/appsettings.json
/// </summary>
public static class Env
{
    public static readonly string Root = FindRoot();
    public static readonly string Tmp = Directory.CreateTempSubdirectory("cm-tests").FullName;
    private static readonly StringBuilder _serial = new();
    private static readonly StringBuilder _devices = new();
    private static readonly HttpClient _http = new();

    static Env()
    {
        log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Program).Assembly));
        // stand-ins left by an earlier run that was cut short
        Start("pkill", "-f \"serial_devices.py --display 1=/tmp/cm-tests|devices.py --base-port 18100\"", new StringBuilder()).WaitForExit();
        // Display 1 and the ECU get device paths inside Tmp; the ECU path appearing is the
        // readiness signal awaited below.
        Start("python3", $"-u stubs/serial_devices.py --display 1={Tmp}/display1 --ecu {Tmp}/ecu", _serial);
        Start("python3", "-u stubs/devices.py --base-port 18100 --camera-events 2", _devices);
        Run("bash", "stubs/ssh/start.sh");
        WaitForPort(18151);
        while (!File.Exists($"{Tmp}/ecu")) Thread.Sleep(100);

        var json = File.ReadAllText(Path.Combine(Root, "stubs/appsettings.json"))
            .Replace("127.0.0.1:81", "127.0.0.1:181").Replace("/tmp/cm-stubs", Tmp);
        new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build()
            .GetSection("AppConfig").Bind(Program.Config);
        Program.Config.ClientUpdate.ExePath = Path.Combine(Root, "stubs/updater.sh");
        Program.Config.Camera["1"].CallbackPort = 18133;
    }

    /// <summary>
    /// Fresh local store and thresholds, local mode sending every loop, and these components
    /// </summary>
    public static void Use(params string[] components)
    {
        File.Delete(Program.Config.LocalStoreFilePath);
        ThresholdService.SetThresholds(null);
        Program.Config.LocalMode = true;
        // SendIntervalSec 0 makes every exec loop pass send its report.
        Program.Config.SendIntervalSec = 0;
        Program.Config.Holidays = "";
        Program.Config.Components = components.Select(Component).ToList();
    }

    /// <summary>
    /// "Display 1" gives key and category Display, number 1, with TouchMatrix 1 and ambient sensor
    /// 1; a Yocto5Buttons component gets the logical name button plus its number. Input without a
    /// space and a number makes the indexing or int.Parse throw.
    /// </summary>
    public static DeviceComponentConfig Component(string keyAndNumber)
    {
        var parts = keyAndNumber.Split(' ');
        var number = int.Parse(parts[1]);
        return new DeviceComponentConfig
        {
            Key = parts[0], Category = parts[0], Number = number,
            TouchMatrix = parts[0] == "Display" ? 1 : null, Als = parts[0] == "Display" ? 1 : null,
            LogicalName = parts[0] == "Yocto5Buttons" ? $"button{number}" : null
        };
    }

    /// <summary>
    /// A direct method as the IoT Hub sends it, through DirectMethodService's handler
    /// </summary>
    public static (int Status, JToken Result) Call(string method, string body = "{}")
    {
        // Invokes the private handler by reflection with a null user context, blocks on its task
        // and returns the "Result" property of the JSON it answers.
        var handler = typeof(DirectMethodService).GetMethod("GenericHandler", BindingFlags.NonPublic | BindingFlags.Static);
        var task = (Task<MethodResponse>)handler.Invoke(null, new object[] { new MethodRequest(method, Encoding.UTF8.GetBytes(body)), null });
        return (task.Result.Status, JObject.Parse(Encoding.UTF8.GetString(task.Result.Result))["Result"]);
    }

    /// <summary>
    /// Also sends the report, as a loop pass does.
    /// </summary>
    public static CmAllDataDto Report() => MainExecService.GetAndSendDeviceStatus().Result;

    public static string Device(string url) => _http.GetStringAsync("http://127.0.0.1:" + url).Result;

    public static void SetYoctoValue(string name, string value) =>
        _http.PostAsync($"http://127.0.0.1:18141/functions/{name}", new StringContent(value)).Result.EnsureSuccessStatusCode();

    public static JArray PhoneReports() => JArray.Parse(Device("18151/reports"));

    /// <summary>What the serial stand-ins printed since the mark</summary>
    public static string Serial(int mark = 0)
    {
        lock (_serial) return _serial.ToString(mark, _serial.Length - mark);
    }

    /// <summary>Waits until the serial stand-ins have printed the text since the mark</summary>
    public static void AssertSerial(int mark, string text)
    {
        // Polls for up to 5 seconds; on timeout, Assert.Contains fails with the whole captured
        // text in its message.
        try
        {
            WaitFor(() => Serial(mark).Contains(text), 5);
        }
        catch (TimeoutException)
        {
            Assert.Contains(text, Serial(mark));
        }
    }

    public static int SerialMark()
    {
        lock (_serial) return _serial.Length;
    }

    public static string Devices()
    {
        lock (_devices) return _devices.ToString();
    }

    /// <summary>
    /// Stdout and stderr go to one builder; the process tree is killed when the test process exits.
    /// </summary>
    public static Process Start(string file, string args, StringBuilder output, string workDir = null)
    {
        var process = new Process { StartInfo = new ProcessStartInfo(file, args)
        {
            WorkingDirectory = workDir ?? Root, RedirectStandardOutput = true, RedirectStandardError = true
        } };
        DataReceivedEventHandler append = (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };
        return process;
    }

    public static void Run(string file, string args)
    {
        var process = Start(file, args, new StringBuilder());
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public static void WaitForPort(int port)
    {
        // 100 tries with 100 ms pauses, about ten seconds plus connect time.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException($"port {port} not listening");
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // The condition is checked before the deadline, so a check that finds it true returns even
        // slightly past the deadline.
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("condition not met");
            Thread.Sleep(200);
        }
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/devices.py"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
