/*
 * Keeps a small device state, made up of a status id, a callback endpoint, local display settings
 * and thresholds, as an indented JSON file at Program.Config.LocalStoreFilePath. Every public
 * method holds one static lock, and each setter reads the whole file, changes one part and writes
 * it all back inside that lock, so concurrent setters in this process do not overwrite each
 * other's changes. Reads replace missing parts with empty defaults, and writes retry several times
 * before throwing.
 */
using App.Dto;
using App.Services.DeviceComp;
using Dornerex.CM.Common.Dto;
using Newtonsoft.Json;

namespace App.Services;

internal static class LocalStoreService
{
    private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("LocalStoreService");
    /// <summary>
    /// Guards only threads within this process; it is held across the full read-modify-write of
    /// each setter.
    /// </summary>
    private static readonly object _locker = new();

    /// <summary>
    /// After ReadLocalStore, DeviceLocalSettings and Thresholds are never null; DeviceStatusId and
    /// CallbackEndpoint may still be null.
    /// </summary>
    public class LocalStoreData
    {
        public int? DeviceStatusId { get; set; }
        public string? CallbackEndpoint { get; set; }
        public DeviceLocalSettingsDto DeviceLocalSettings { get; set; }
        public List<ThresholdDto> Thresholds { get; set; }
    }

    /// <summary>
    /// Each call deserializes a new object from the file, so changes to it are not persisted unless
    /// it is passed to SaveLocalStore.
    /// </summary>
    public static LocalStoreData GetLocalStore()
    {
        lock (_locker)
        {
            return ReadLocalStore();
        }
    }

    /// <summary>
    /// Writes the object exactly as given, replacing the whole file; read it with GetLocalStore
    /// first to keep the fields that are not being changed.
    /// </summary>
    public static void SaveLocalStore(LocalStoreData store)
    {
        lock (_locker)
        {
            WriteLocalStore(store);
        }
    }

    public static void SetDeviceStatus(int statusId)
    {
        lock (_locker)
        {
            var store = ReadLocalStore();
            store.DeviceStatusId = statusId;
            WriteLocalStore(store);
        }
    }

    public static void SetBacklightLevel(int displayNumber, int? backlightLevel)
    {
        lock (_locker)
        {
            var store = ReadLocalStore();
            store.DeviceLocalSettings.SetDisplayBacklightLevel(displayNumber, backlightLevel);
            WriteLocalStore(store);
        }
    }

    public static void SetAmbientSensorSettings(AmbientSensorSettingsDto dto)
    {
        lock (_locker)
        {
            var store = ReadLocalStore();
            // Only the five ambient-light and backlight fields come from dto; every other field of
            // this display keeps its stored value.
            var displaySettings = store.DeviceLocalSettings.GetDisplaySettings(dto.Number);
            displaySettings.DMinAmbientLight = dto.DMinAmbientLight;
            displaySettings.DMaxAmbientLight = dto.DMaxAmbientLight;
            displaySettings.DMinBacklight = dto.DMinBacklight;
            displaySettings.DMaxBacklight = dto.DMaxBacklight;
            displaySettings.DBacklightAutomaticStatus = dto.DBacklightAutomaticStatus;
            store.DeviceLocalSettings.Displays[dto.Number] = displaySettings;
            WriteLocalStore(store);
        }
    }

    public static void ApplyTurnDisplayOffSettings(TurnDisplayOffSettingsDto dto)
    {
        lock (_locker)
        {
            var store = ReadLocalStore();
            // Only the six time-off fields are replaced; the per-display settings stay as stored.
            store.DeviceLocalSettings.WdTimeOffFrom = dto.WdTimeOffFrom;
            store.DeviceLocalSettings.WdTimeOffTo = dto.WdTimeOffTo;
            store.DeviceLocalSettings.WkndTimeOffFrom = dto.WkndTimeOffFrom;
            store.DeviceLocalSettings.WkndTimeOffTo = dto.WkndTimeOffTo;
            store.DeviceLocalSettings.HolTimeOffFrom = dto.HolTimeOffFrom;
            store.DeviceLocalSettings.HolTimeOffTo = dto.HolTimeOffTo;
            WriteLocalStore(store);
        }
    }

    public static List<ThresholdDto> GetThresholds()
    {
        lock (_locker)
        {
            // GetLocalStore takes _locker again on the same thread; C# lock is reentrant, so this
            // nesting does not deadlock.
            var store = GetLocalStore();
            return store.Thresholds;
        }
    }

    public static void SetThresholds(List<ThresholdDto> thresholds)
    {
        lock (_locker)
        {
            var store = ReadLocalStore();
            // The whole list is replaced. A null list is written to the file as null and comes
            // back as an empty list on the next read.
            store.Thresholds = thresholds;
            WriteLocalStore(store);
        }
    }

    public static void SetCallbackEndpoint(string endpoint)
    {
        lock (_locker)
        {
            var store = ReadLocalStore();
            store.CallbackEndpoint = endpoint;
            WriteLocalStore(store);
        }
    }

    public static string? GetCallbackEndpoint()
    {
        lock (_locker)
        {
            var store = GetLocalStore();
            return store.CallbackEndpoint;
        }
    }

    /// <summary>
    /// Callers must already hold _locker. A missing file, an empty file or a file containing null
    /// all yield a fresh object; invalid JSON throws from DeserializeObject to the caller.
    /// </summary>
    private static LocalStoreData ReadLocalStore()
    {
        string fileContent = "";
        if (File.Exists(Program.Config.LocalStoreFilePath))
        {
            fileContent = File.ReadAllText(Program.Config.LocalStoreFilePath);
        }
        var result = !string.IsNullOrEmpty(fileContent) ? JsonConvert.DeserializeObject<LocalStoreData>(fileContent) : null;
        if (result == null)
        {
            result = new LocalStoreData();
        }
        if (result.DeviceLocalSettings == null)
        {
            result.DeviceLocalSettings = new DeviceLocalSettingsDto();
        }
        if (result.Thresholds == null)
        {
            result.Thresholds = new List<ThresholdDto>();
        }
        return result;
    }

    /// <summary>
    /// Up to six attempts: i becomes 1 to 6, and the loop stops once i is 6 and the condition i
    /// &lt;= 5 fails. It sleeps one second after every failure, including the last, so a persistent
    /// failure blocks for about six seconds while _locker is held.
    /// </summary>
    private static void WriteLocalStore(LocalStoreData store)
    {
        int i = 0;
        Exception? ex = null;
        do
        {
            i++;
            try
            {
                File.WriteAllText(Program.Config.LocalStoreFilePath, JsonConvert.SerializeObject(store, Formatting.Indented));
                return;
            }
            catch (Exception e)
            {
                ex = e;
                _log.Error($"WriteLocalStore [{Program.Config.LocalStoreFilePath}] try {i} failed: {e.Message}");
            }
            Thread.Sleep(1000);
        }
        while (i <= 5);
        // Only the last failure's message is included.
        throw new ApplicationException($"Write local store [{Program.Config.LocalStoreFilePath}] file failed: {ex?.Message}");
    }
}
