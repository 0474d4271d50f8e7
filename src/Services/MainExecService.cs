/*
 * Runs the device's periodic work: each pass of the exec loop reads every configured component
 * into one CmAllDataDto, checks it against the thresholds, sends it as a report and then drives
 * the displays from what was read. Reports go out when the send interval has elapsed, or earlier
 * when a pass finds new threshold violations, with those early sends limited by a sliding-window
 * counter. In local mode the report goes to the callback endpoint, otherwise to the IoT Hub. The
 * pause time, the last send time, the alert send times and each display's off-time state are
 * static and shared by every caller; _locker guards the pause and the alert window.
 */
using System.Globalization;
using System.Text;
using App.Dto;
using App.Services.DeviceComp;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using log4net;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;

namespace App.Services;

/// <summary>
/// Exec loop: reads the device components, sends the report and applies the display rules
/// </summary>
internal static class MainExecService
{
    private static readonly ILog _log = LogManager.GetLogger("MainExec");
    private static readonly object _locker = new();

    /// <summary>
    /// Null or a time already past means not paused; an expired pause is never cleared, IsPaused
    /// just compares it with the clock.
    /// </summary>
    private static DateTime? _pausedUntil;
    /// <summary>
    /// MinValue makes the first pass send at once; every call to SendDeviceStatus updates it, early
    /// alert sends included, whether or not the send succeeds.
    /// </summary>
    private static DateTime _lastSendTime = DateTime.MinValue;
    /// <summary>
    /// Times of the early alert sends still inside the last MaxMsgSendIntervalSec seconds, oldest
    /// first; periodic sends are not recorded here.
    /// </summary>
    private static readonly Queue<DateTime> _alertSendTimes = new();
    /// <summary>
    /// Last off-time state applied per display number; a display without an entry counts as not in
    /// off-time, so at start only entering off-time sends a command.
    /// </summary>
    private static readonly Dictionary<int, bool> _displayInOffTime = new();

    /// <summary>
    /// The pause counts from now, so a second call replaces the first rather than extending it;
    /// zero or negative seconds leave the loop unpaused.
    /// </summary>
    public static void PauseExecution(int seconds)
    {
        lock (_locker)
        {
            _pausedUntil = DateTime.Now.AddSeconds(seconds);
        }
        _log.Info($"Execution paused for {seconds} seconds");
    }

    public static void ResumeExecution()
    {
        lock (_locker)
        {
            _pausedUntil = null;
        }
        _log.Info("Execution resumed");
    }

    public static bool IsPaused
    {
        get
        {
            lock (_locker)
            {
                return _pausedUntil != null && DateTime.Now < _pausedUntil;
            }
        }
    }

    public static async Task StartExecLoopAsync(CancellationToken cancellationToken)
    {
        _log.Info("Exec loop start");
        // Checked once per pass; cancellation during the delay ends the wait at once and the loop
        // then exits here.
        while (!cancellationToken.IsCancellationRequested)
        {
            LogicalThreadContext.Properties["execContext"] = "ExecLoop";
            try
            {
                // A paused pass skips the work but still sleeps, so the end of a pause is noticed
                // at most one sleep late.
                if (!IsPaused)
                {
                    await ExecLoopIterationAsync();
                }
            }
            catch (Exception ex)
            {
                // An ApplicationException is logged by its message only, without the stack trace;
                // any other exception keeps it. Either way the loop goes on with the next pass.
                _log.Error($"Exec loop exception: {ex.Message}", ex is ApplicationException ? null : ex);
            }
            try
            {
                // Task.Delay throws TaskCanceledException when the token is cancelled; it is
                // swallowed so the while condition ends the loop normally.
                await Task.Delay(TimeSpan.FromSeconds(Program.Config.ExecLoopSleepSec), cancellationToken);
            }
            catch (TaskCanceledException)
            {
            }
        }
        _log.Info("Exec loop end");
    }

    /// <summary>
    /// One pass of the exec loop: read, check thresholds, send when due, apply the display rules
    /// </summary>
    public static async Task ExecLoopIterationAsync()
    {
        var store = LocalStoreService.GetLocalStore();
        var dto = await GetDeviceStatus(store);
        var violations = ThresholdService.GetThresholdViolations(dto);
        // Only the violations that UpdateActiveAlerts returns as new can trigger an early send.
        var newViolations = ThresholdService.UpdateActiveAlerts(violations);
        // Periodic send: with SendIntervalSec 60 and the last send at 10:00:00, passes before
        // 10:01:00 send only for new violations, and then only if the alert window allows it.
        if (DateTime.Now >= _lastSendTime.AddSeconds(Program.Config.SendIntervalSec))
        {
            await SendDeviceStatus(dto);
        }
        else if (newViolations.Count > 0)
        {
            if (IsAlertSendAllowed())
            {
                _log.Info($"Sending new threshold violations at once: {JsonConvert.SerializeObject(newViolations)}");
                await SendDeviceStatus(dto);
            }
            else
            {
                _log.Warn($"New threshold violations not sent, more than {Program.Config.MaxMsgSendCountPerInterval} in {Program.Config.MaxMsgSendIntervalSec} seconds");
            }
        }
        // Called after the send decision with this pass's violations, whether or not anything was
        // sent.
        ThresholdService.ResetActiveAlerts(violations);

        // Runs after the report, so the rules act on the same readings that were sent; an
        // exception anywhere above skips them for this pass.
        ApplyDisplayRules(dto, store);
    }

    /// <summary>
    /// Reads and sends outside the loop's schedule, without threshold checks; it still restarts the
    /// periodic send interval.
    /// </summary>
    public static async Task<CmAllDataDto> GetAndSendDeviceStatus()
    {
        var dto = await GetDeviceStatus(LocalStoreService.GetLocalStore());
        await SendDeviceStatus(dto);
        return dto;
    }

    /// <summary>
    /// All component reads run concurrently and write into the same dto. Task.WhenAll waits for
    /// every read and rethrows a failure, which ends the pass in the loop's catch.
    /// </summary>
    private static async Task<CmAllDataDto> GetDeviceStatus(LocalStoreService.LocalStoreData store)
    {
        var dto = new CmAllDataDto
        {
            IotDeviceId = Program.Config.DeviceId,
            StatusId = store.DeviceStatusId
        };
        // Copies the stored automatic-backlight settings of each display into the report before
        // the reads.
        foreach (var display in store.DeviceLocalSettings.Displays.Values)
        {
            SetAmbientSensorSettings(dto, display);
        }

        var tasks = new List<Task>();
        var buttons = new List<DeviceComponentConfig>();
        foreach (var component in Program.Config.Components)
        {
            // A key that is no ComponentType name is reported in the dto's errors instead of
            // stopping the pass; a parsed type with no case below adds no task.
            if (!Enum.TryParse<ComponentType>(component.Key, out var type))
            {
                dto.AddError($"{component.Key} - {component.Number} - Unknown component key");
                continue;
            }
            switch (type)
            {
                case ComponentType.Display:
                    tasks.Add(DisplayService.GetCmDataAsync(dto, component));
                    break;
                case ComponentType.Ecu:
                    tasks.Add(EcuService.GetCmDataAsync(dto, component));
                    break;
                case ComponentType.Ups:
                    tasks.Add(UpsService.GetCmDataAsync(dto, component));
                    break;
                case ComponentType.TouchMatrix:
                    tasks.Add(TouchMatrixService.GetCmDataAsync(dto, component));
                    break;
                case ComponentType.NetworkRelay:
                    tasks.Add(NetworkRelayService.GetCmDataAsync(dto, component));
                    break;
                case ComponentType.NetworkRouterWithRelay:
                    tasks.Add(NetworkRouterWithRelayService.GetCmDataAsync(dto, component));
                    break;
                case ComponentType.HikVisionCamera:
                    tasks.Add(HikVisionCameraService.GetCmDataAsync(dto, component));
                    break;
                case ComponentType.YoctoLightV3:
                    tasks.Add(YoctoService.GetYoctoLightSensorDataAsync(dto, component));
                    break;
                case ComponentType.YoctoLiquidSensor:
                    tasks.Add(YoctoService.GetCmLiquidSensorDataAsync(dto, component));
                    break;
                // Buttons are not read one by one: every Yocto5Buttons component is gathered and
                // read in a single call after the loop.
                case ComponentType.Yocto5Buttons:
                    buttons.Add(component);
                    break;
            }
        }
        if (buttons.Count > 0)
        {
            tasks.Add(YoctoService.GetYocto5ButtonsDataAsync(dto, buttons));
        }
        await Task.WhenAll(tasks);
        return dto;
    }

    /// <summary>
    /// Display 1, 2 and 3 map to the D, D2 and D3 fields; any other number is left out of the
    /// report.
    /// </summary>
    private static void SetAmbientSensorSettings(CmAllDataDto dto, DeviceLocalSettingsDto.DisplaySettingsDto display)
    {
        switch (display.Number)
        {
            case 1:
                dto.DMinAmbientLight = display.DMinAmbientLight;
                dto.DMaxAmbientLight = display.DMaxAmbientLight;
                dto.DMinBacklight = display.DMinBacklight;
                dto.DMaxBacklight = display.DMaxBacklight;
                dto.DBacklightAutomaticStatus = display.DBacklightAutomaticStatus;
                break;
            case 2:
                dto.D2MinAmbientLight = display.DMinAmbientLight;
                dto.D2MaxAmbientLight = display.DMaxAmbientLight;
                dto.D2MinBacklight = display.DMinBacklight;
                dto.D2MaxBacklight = display.DMaxBacklight;
                dto.D2BacklightAutomaticStatus = display.DBacklightAutomaticStatus;
                break;
            case 3:
                dto.D3MinAmbientLight = display.DMinAmbientLight;
                dto.D3MaxAmbientLight = display.DMaxAmbientLight;
                dto.D3MinBacklight = display.DMinBacklight;
                dto.D3MaxBacklight = display.DMaxBacklight;
                dto.D3BacklightAutomaticStatus = display.DBacklightAutomaticStatus;
                break;
        }
    }

    private static async Task SendDeviceStatus(CmAllDataDto dto)
    {
        // Camera counters are added only to reports that are sent, not to every pass's reading.
        HikVisionCameraService.GetCounters(dto);
        // Set before sending, so a failed or skipped send still restarts the interval.
        _lastSendTime = DateTime.Now;
        // Null properties are left out of the JSON, so fields nobody filled do not appear.
        var json = JsonConvert.SerializeObject(dto, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        try
        {
            if (Program.Config.LocalMode)
            {
                var endpoint = LocalStoreService.GetCallbackEndpoint();
                // In local mode without a callback endpoint the report is only logged.
                if (string.IsNullOrEmpty(endpoint))
                {
                    _log.Info($"No callback endpoint set, report not sent: {json}");
                    return;
                }
                await WebApiService.DoHttpRequestAsync(endpoint, json);
            }
            else
            {
                await Program.DeviceClient.SendEventAsync(new Message(Encoding.UTF8.GetBytes(json)));
            }
            _log.Debug($"Report sent: {json}");
        }
        catch (Exception ex)
        {
            // Send failures are logged and never reach the caller, so the loop goes on.
            _log.Error($"Sending report failed: {ex.Message}", ex is ApplicationException ? null : ex);
        }
    }

    /// <summary>
    /// Sliding window: drops send times older than MaxMsgSendIntervalSec, then allows the send only
    /// if fewer than MaxMsgSendCountPerInterval remain, and records it. With 3 per 60 s and sends
    /// at 0, 10 and 20 s, a send at 50 s is refused and not recorded; at 61 s the one from 0 s has
    /// left the window, so it is allowed.
    /// </summary>
    private static bool IsAlertSendAllowed()
    {
        lock (_locker)
        {
            var now = DateTime.Now;
            while (_alertSendTimes.Count > 0 && _alertSendTimes.Peek() <= now.AddSeconds(-Program.Config.MaxMsgSendIntervalSec))
            {
                _alertSendTimes.Dequeue();
            }
            if (_alertSendTimes.Count >= Program.Config.MaxMsgSendCountPerInterval)
            {
                return false;
            }
            _alertSendTimes.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Each display with the display category gets three rules in order: off-time soft off or on,
    /// automatic backlight, and display source by device status. Each display has its own try, so
    /// one failing display does not stop the others.
    /// </summary>
    private static void ApplyDisplayRules(CmAllDataDto dto, LocalStoreService.LocalStoreData store)
    {
        // Computed once per pass, so every display shares the same off-time state.
        var inOffTime = IsInOffTime(store.DeviceLocalSettings, DateTime.Now);
        foreach (var display in Program.Config.Components.Where(i => i.Category == DisplayService.DisplayCategory))
        {
            var n = display.Number;
            try
            {
                // 1. Off-time windows
                _displayInOffTime.TryGetValue(n, out var wasInOffTime);
                if (inOffTime != wasInOffTime)
                {
                    _log.Info($"Display {n} {(inOffTime ? "enters" : "leaves")} off-time");
                    if (inOffTime)
                    {
                        DisplayService.SetDisplaySoftOff(n);
                    }
                    else
                    {
                        DisplayService.SetDisplaySoftOn(n);
                    }
                    // Recorded only after the command returns; if it throws, the change is tried
                    // again on the next pass.
                    _displayInOffTime[n] = inOffTime;
                }

                // 2. Automatic backlight
                var settings = store.DeviceLocalSettings.GetDisplaySettings(n);
                var ambientLight = n switch { 1 => dto.DAmbientLight, 2 => dto.D2AmbientLight, 3 => dto.D3AmbientLight, _ => null };
                var backlightLevel = n switch { 1 => dto.DBacklightLevel, 2 => dto.D2BacklightLevel, 3 => dto.D3BacklightLevel, _ => null };
                // Runs only with automatic status on, both ambient light and current level read,
                // and all four limits set.
                if (settings.DBacklightAutomaticStatus == true && ambientLight != null && backlightLevel != null
                    && settings.DMinAmbientLight != null && settings.DMaxAmbientLight != null
                    && settings.DMinBacklight != null && settings.DMaxBacklight != null)
                {
                    int level;
                    // Ambient light at or beyond a limit clamps to that limit's backlight; between
                    // them it is linear. With backlight 10-90 over 0-1000 lx, 350 lx gives 10 +
                    // round(350 × 80 / 1000) = 38. When the two ambient limits are equal every
                    // reading hits one of the first two branches, so the division never sees zero.
                    if (ambientLight <= settings.DMinAmbientLight)
                    {
                        level = settings.DMinBacklight.Value;
                    }
                    else if (ambientLight >= settings.DMaxAmbientLight)
                    {
                        level = settings.DMaxBacklight.Value;
                    }
                    else
                    {
                        // Math.Round rounds halves to the even number by default, so 12.5 becomes
                        // 12.
                        level = settings.DMinBacklight.Value + (int)Math.Round((double)(ambientLight.Value - settings.DMinAmbientLight.Value)
                            * (settings.DMaxBacklight.Value - settings.DMinBacklight.Value) / (settings.DMaxAmbientLight.Value - settings.DMinAmbientLight.Value));
                    }
                    // A command is sent only when the level differs, so a steady reading sends
                    // nothing.
                    if (level != backlightLevel)
                    {
                        _log.Info($"Display {n} automatic backlight: ambient light {ambientLight} -> backlight level {level}");
                        DisplayService.SetBacklightLevel(n, level);
                    }
                }

                // 3. Out of order / normal display source
                var source = n switch { 1 => dto.DSource, 2 => dto.D2Source, 3 => dto.D3Source, _ => null };
                // No source read for this display means no source rule.
                if (source != null)
                {
                    var displayConfig = Program.Config.GetDisplayConfig(n);
                    // While the read source still differs from the configured one, the commands
                    // are issued again on every pass; an empty configured source turns the rule
                    // off.
                    if (dto.StatusId == (int)Program.DeviceStatus.OutOfOrder)
                    {
                        if (!string.IsNullOrEmpty(displayConfig.OutOfOrderDisplaySource) && source != displayConfig.OutOfOrderDisplaySource)
                        {
                            _log.Info($"Display {n} source [{source}] -> out of order commands");
                            DisplayService.ExecuteCommands(n, Program.Config.ExecOutOfOrderDisplayCommand);
                        }
                    }
                    else if (!string.IsNullOrEmpty(displayConfig.NormalDisplaySource) && source != displayConfig.NormalDisplaySource)
                    {
                        _log.Info($"Display {n} source [{source}] -> normal status commands");
                        DisplayService.ExecuteCommands(n, Program.Config.ExecNormalStatusDisplayCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Display {n} rules error: {ex.Message}", ex is ApplicationException ? null : ex);
            }
        }
    }

    /// <summary>
    /// Whether the time is in the day's off-time window ("HH:mm" from/to, may pass midnight)
    /// </summary>
    private static bool IsInOffTime(DeviceLocalSettingsDto settings, DateTime now)
    {
        // Holidays take precedence over weekends. Holidays is a comma list of yyyy-MM-dd dates,
        // with spaces around entries ignored.
        string from, to;
        var holidays = (Program.Config.Holidays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (holidays.Contains(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
        {
            (from, to) = (settings.HolTimeOffFrom, settings.HolTimeOffTo);
        }
        else if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday)
        {
            (from, to) = (settings.WkndTimeOffFrom, settings.WkndTimeOffTo);
        }
        else
        {
            (from, to) = (settings.WdTimeOffFrom, settings.WdTimeOffTo);
        }
        // A missing or unparsable bound means no off-time that day.
        if (!TimeSpan.TryParseExact(from, "hh\\:mm", CultureInfo.InvariantCulture, out var fromTime)
            || !TimeSpan.TryParseExact(to, "hh\\:mm", CultureInfo.InvariantCulture, out var toTime))
        {
            return false;
        }
        var time = now.TimeOfDay;
        // From 22:00 to 06:00 wraps past midnight, so 23:30 and 05:59 are in and 06:00 is out;
        // equal bounds give an empty window.
        return fromTime <= toTime
            ? time >= fromTime && time < toTime
            : time >= fromTime || time < toTime;
    }
}
