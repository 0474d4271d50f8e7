// Replacement for Yoctopuce's C# library (not served here), written from YoctoService's calls.
// It talks plain HTTP to the hub stand-in in stubs/devices.py: GET {hub}/functions lists the hub's
// functions, GET {hub}/functions/{name} answers one function's type and value (404 when absent).
using Newtonsoft.Json.Linq;

public static class YAPI
{
    public const int SUCCESS = 0;
    public const int IO_ERROR = -8;

    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly Dictionary<string, JObject> _hubs = new Dictionary<string, JObject>();

    public static int RegisterHub(string url, ref string errmsg)
    {
        try
        {
            var functions = Get(url.TrimEnd('/') + "/functions") ?? throw new InvalidOperationException("no function list");
            lock (_hubs)
            {
                _hubs[url] = functions;
            }
            return SUCCESS;
        }
        catch (Exception e)
        {
            errmsg = $"hub [{url}] not reachable: {e.Message}";
            return IO_ERROR;
        }
    }

    public static void UnregisterHub(string url)
    {
        lock (_hubs)
        {
            _hubs.Remove(url);
        }
    }

    // The hub url of a registered hub that has the function name of that type, or null
    internal static string FindHub(string name, string type)
    {
        lock (_hubs)
        {
            return _hubs.FirstOrDefault(i => (string)i.Value[name ?? ""]?["type"] == type).Key;
        }
    }

    // The function as the hub holds it now, or null when the hub does not have it
    internal static JObject GetFunction(string hubUrl, string name)
    {
        try
        {
            return Get(hubUrl.TrimEnd('/') + "/functions/" + Uri.EscapeDataString(name));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Synchronous, as the library's calls are: no thread pool thread is needed to finish it
    private static JObject Get(string url)
    {
        using var response = _http.Send(new HttpRequestMessage(HttpMethod.Get, url));
        using var reader = new StreamReader(response.Content.ReadAsStream());
        return response.IsSuccessStatusCode ? JObject.Parse(reader.ReadToEnd()) : null;
    }
}

public class YFunction
{
    private readonly string _hubUrl;
    private readonly string _name;

    protected YFunction(string hubUrl, string name)
    {
        _hubUrl = hubUrl;
        _name = name;
    }

    public bool isOnline()
    {
        return YAPI.GetFunction(_hubUrl, _name) != null;
    }

    protected JToken ReadValue()
    {
        var function = YAPI.GetFunction(_hubUrl, _name) ?? throw new InvalidOperationException($"{_name} is offline");
        return function["value"];
    }
}

public class YAnButton : YFunction
{
    private YAnButton(string hubUrl, string name) : base(hubUrl, name)
    {
    }

    public static YAnButton FindAnButton(string name)
    {
        var hubUrl = YAPI.FindHub(name, "AnButton");
        return hubUrl == null ? null : new YAnButton(hubUrl, name);
    }

    public int calibratedValue => ReadValue().Value<int>();
}

public class YLightSensor : YFunction
{
    private YLightSensor(string hubUrl, string name) : base(hubUrl, name)
    {
    }

    public static YLightSensor FindLightSensor(string name)
    {
        var hubUrl = YAPI.FindHub(name, "LightSensor");
        return hubUrl == null ? null : new YLightSensor(hubUrl, name);
    }

    public double currentValue => ReadValue().Value<double>();
}
