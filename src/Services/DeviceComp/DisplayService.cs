/*
 * Drives serially attached displays by exchanging hex-encoded commands over a SerialPort, reading
 * their state into a CmAllDataDto and applying requested settings. Each method that opens a port
 * does so under the per-display lock from GetDisplayLock (ReadCmData through its caller). It
 * builds the port from the same configured serial settings, usually sends the acknowledge-enabling
 * command first, issues its commands through DisplayWrite and then closes the port. DisplayWrite
 * carries the wire protocol: it writes the bytes, expects the display to echo them back, then
 * reads the requested number of result bytes, retrying on any failure. Numeric values travel as
 * ASCII hex digits, built by LongToDeviceHex on the way out and parsed by Result2Int on the way
 * back. The Apply methods validate input, hand persistent values to LocalStoreService and finish
 * by fetching fresh device status from MainExecService.
 */
using App.Base;
using App.Dto;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using Newtonsoft.Json;
using System.Linq;
using log4net;
using static App.AppConfig;
using System.Threading.Tasks;
using System.Globalization;
using App.Services;
using System.Text;

namespace App.Services.DeviceComp
{
    /// <summary>
    /// All members are static, so the lock table and the logger are shared by every caller in the
    /// process.
    /// </summary>
    class DisplayService
    {
        /// <summary>
        /// Error calls below pass the exception object only when it is not an ApplicationException,
        /// so expected failures are logged by message alone and unexpected ones keep their stack
        /// trace.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("Display");

        /// <summary>
        /// Category name used to look up display components in the configuration and to validate a
        /// display number in ApplyAmbientSensorSettings.
        /// </summary>
        public const string DisplayCategory = "Display";
        /// <summary>
        /// Source names that ReadDisplaySource stores in the DSource, D2Source or D3Source field
        /// when the display's reply matches a known code.
        /// </summary>
        public const string DisplayPortSource = "Display Port";
        public const string DisplayHdmiSource = "HDMI";
        public const string DisplayHdmi2Source = "HDMI2";
        public const string DisplayHdmi3Source = "HDMI3";
        public const string DisplayArgbSource = "ARGB";
        public const string DisplayDviSource = "DVI";
        public const string DisplayFailoverSource = "Failover";

        /// <summary>
        /// Guards _displayLocker only, and is held just long enough to find or create one display's
        /// lock object, never during serial I/O.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// One lock object per display number, created on first use by GetDisplayLock and never
        /// removed. Each number therefore keeps the same object, so calls for one display are
        /// serialised while different displays can proceed in parallel.
        /// </summary>
        private static readonly Dictionary<int, object> _displayLocker = new Dictionary<int, object>();

        /// <summary>
        /// Read Display data
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="component"></param>
        public static void GetCmData(CmAllDataDto dto, DeviceComponentConfig component)
        {
            // Serialises this read with every other port operation on the same display, so two
            // threads never open its serial port at once.
            lock (GetDisplayLock(component.Number))
            {
                try
                {
                    // Tags every log line written on this logical thread with the component; the
                    // finally block resets it to an empty string.
                    log4net.LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";
                    // Looked up inside the try, so a failing configuration lookup is caught below
                    // and reported as a dto error like any other failure.
                    AppConfig.DisplayConfig displayConfig = Program.Config.GetDisplayConfig(component);
                    // Thrown inside the try so the outer catch only logs it; because DevMode is
                    // still set there, no error is added to dto.
                    if (Program.Config.DevMode)
                    {
                        throw new ApplicationException("Dev mode");
                    }
                    _log.Debug($"GetCmData - portName=["
                        + $"{displayConfig.PortName}], baudRate=[{Program.Config.DisplayBaudRate}], parity=[{Program.Config.DisplayParity}], dataBits=[{Program.Config.DisplayDataBits}], stopBits=[{Program.Config.DisplayStopBits}], DisplayGetCmDataRetryCnt=[{Program.Config.DisplayGetCmDataRetryCnt}], DisplayGetCmDataRetrySleep=[{Program.Config.DisplayGetCmDataRetrySleep}]");

                    // Attempts total 1 + DisplayGetCmDataRetryCnt. Only a read timeout, which
                    // DisplayWrite surfaces as an ApplicationException whose InnerException is a
                    // TimeoutException, leads to another attempt. Any other exception leaves the
                    // loop at once and reaches the outer catch. Example: with
                    // DisplayGetCmDataRetryCnt = 2, timeouts on tries 1 and 2 are followed by a
                    // sleep and a retry, and a timeout on try 3 is rethrown with "(Try count 3)".
                    bool dataFetched = false;
                    int tryCount = 0;
                    do
                    {
                        try
                        {
                            tryCount++;
                            // Each attempt reopens the port and rereads every value. DisplayWrite
                            // also retries single commands on its own, so one attempt here can
                            // already include several writes of the same command.
                            dataFetched = ReadCmData(dto, displayConfig, component);
                        }
                        catch (ApplicationException ex) when (ex.InnerException is TimeoutException)
                        {
                            _log.Warn($"GetCmData - Display - Try {tryCount} - TimeoutException: {ex.Message}", ex);
                            // Throwing when the limit is reached, instead of letting the while
                            // condition end the loop quietly, makes exhausted retries surface as
                            // an error in dto.
                            if (tryCount >= 1 + Program.Config.DisplayGetCmDataRetryCnt)
                            {
                                throw new ApplicationException($"{ex.Message} (Try count {tryCount})");
                            }

                            // Sleeps only between attempts; zero or a negative value disables the
                            // pause.
                            if (Program.Config.DisplayGetCmDataRetrySleep > 0)
                            {
                                System.Threading.Thread.Sleep(Program.Config.DisplayGetCmDataRetrySleep);
                            }
                        }
                    } while (!dataFetched && tryCount < 1 + Program.Config.DisplayGetCmDataRetryCnt);

                }
                catch (Exception ex)
                {
                    // Failures from any step end here and are not rethrown, so the caller always
                    // returns normally and learns of failures only through dto's error list.
                    _log.Error($"GetCmData - Display - error: " + ex.Message, ex is ApplicationException ? null : ex);
                    if (!Program.Config.DevMode)
                    {
                        // The message is prefixed with the component key and number, so errors
                        // from several displays collected in one dto can be told apart.
                        dto.AddError($"{component.Key} - {component.Number} - {ex.Message}");
                    }
                }
                finally
                {
                    // Cleared even on failure, so later log lines on this thread are not tagged
                    // with this display.
                    log4net.LogicalThreadContext.Properties["componentContext"] = "";
                }
            }
        }

        /// <summary>
        /// Runs the blocking serial read on a thread-pool thread. Reads for different displays can
        /// overlap, while calls for the same display still queue on its lock.
        /// </summary>
        public static Task GetCmDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
        {
            return Task.Run(() => GetCmData(dto, component));
        }

        /// <summary>
        /// Opens its own port under the display lock. Errors are logged and swallowed by
        /// SetDisplaySoftOnOff, so the caller gets no sign of failure.
        /// </summary>
        public static void SetDisplaySoftOn(int displayNumber)
        {
            SetDisplaySoftOnOff(true, displayNumber);
        }

        public static void SetDisplaySoftOff(int displayNumber)
        {
            SetDisplaySoftOnOff(false, displayNumber);
        }

        /// <summary>
        /// Returns null when the component lookup yields null or the component's TouchMatrix is
        /// null; ApplyDisplaySettings skips the touch step in that case.
        /// </summary>
        public static int? GetDisplayTouchMatrixNumber(int displayNumber)
        {
            var displayComponent = Program.Config.GetComponentConfig(DisplayCategory, displayNumber);
            return displayComponent?.TouchMatrix;
        }

        /// <summary>
        /// The whole request is validated before the port is touched, so a BadRequestException
        /// leaves the display unchanged. Each setting is then applied in its own try block, so one
        /// failed setting is recorded in errors and the rest are still sent. Failures before the
        /// settings (opening the port, the first two commands, the backlight read) are not caught
        /// here. They propagate to the caller after the finally block clears the log context.
        /// </summary>
        public static async Task<CmAllDataDto> ApplyDisplaySettings(DisplaySettingsDto dto)
        {
            // Only zero is rejected here; other unknown numbers are left to GetDisplayConfig.
            if (dto.DisplayNumber == 0)
            {
                throw new BadRequestException($"Invalid display number {dto.DisplayNumber}");
            }
            // Null or empty leaves the touch screen untouched; otherwise only the exact uppercase
            // strings "ON" and "OFF" pass.
            if (!string.IsNullOrEmpty(dto.DTouchScreenStatus) && dto.DTouchScreenStatus != "ON" && dto.DTouchScreenStatus != "OFF")
            {
                throw new BadRequestException("Invalid DTouchScreenStatus value [" + dto.DTouchScreenStatus + "], valid values: ON | OFF");
            }
            if (dto.DBrightness != null && (dto.DBrightness < 0 || dto.DBrightness > 100))
            {
                throw new BadRequestException($"Invalid DBrightness value [{dto.DBrightness}], valid values: 0 - 100");
            }
            if (dto.DBacklightLevel != null && (dto.DBacklightLevel < 0 || dto.DBacklightLevel > 100))
            {
                throw new BadRequestException($"Invalid DBacklightLevel value [{dto.DBacklightLevel}], valid values: 0 - 100");
            }
            if (dto.DRedColorBalance != null && (dto.DRedColorBalance < 0 || dto.DRedColorBalance > 100))
            {
                throw new BadRequestException($"Invalid DRedColorBalance value [{dto.DRedColorBalance}], valid values: 0 - 100");
            }
            if (dto.DGreenColorBalance != null && (dto.DGreenColorBalance < 0 || dto.DGreenColorBalance > 100))
            {
                throw new BadRequestException($"Invalid DGreenColorBalance value [{dto.DGreenColorBalance}], valid values: 0 - 100");
            }
            if (dto.DBlueColorBalance != null && (dto.DBlueColorBalance < 0 || dto.DBlueColorBalance > 100))
            {
                throw new BadRequestException($"Invalid DBlueColorBalance value [{dto.DBlueColorBalance}], valid values: 0 - 100");
            }
            // decimal equality ignores trailing zeros, so 2.0 and 2 compare equal both here and in
            // the switch further down.
            if (dto.DGammaValue != null
                && dto.DGammaValue != 1.8M
                && dto.DGammaValue != 2.0M
                && dto.DGammaValue != 2.2M
                && dto.DGammaValue != 2.4M
                && dto.DGammaValue != 2.6M)
            {
                throw new BadRequestException($"Invalid DGammaValue value [{dto.DGammaValue}], valid values: 1.8 | 2.0 | 2.2 | 2.4 | 2.6");
            }

            // Collects per-setting failures; at the end this list replaces the Errors list of the
            // returned status.
            List<string> errors = new List<string>();
            // The lock block contains no await, which C# does not allow inside lock; the only
            // await comes after the lock is released.
            lock (GetDisplayLock(dto.DisplayNumber))
            {
                try
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = $"Display {dto.DisplayNumber}";
                    AppConfig.DisplayConfig displayConfig = Program.Config.GetDisplayConfig(dto.DisplayNumber);
                    // The request is serialised to the log only in DebugMode, with null fields
                    // omitted so only the requested changes appear.
                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"ApplyDisplaySettings [{displayConfig.PortName}] "
                            + JsonConvert.SerializeObject(dto, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                    }

                    // Parity and stop bits are held in the configuration as integers and cast to
                    // the SerialPort enums. A new port is created per call and disposed by the
                    // using block, even when a command throws.
                    using (SerialPort port = new SerialPort(displayConfig.PortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits,
                        (StopBits)Program.Config.DisplayStopBits))
                    {
                        // No flow control, so writes do not wait on handshake lines.
                        port.Handshake = Handshake.None;
                        // A zero in the configuration leaves SerialPort's default (infinite)
                        // timeout in place instead of setting zero.
                        if (Program.Config.DisplayReadTimeout != 0)
                        {
                            port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        }
                        if (Program.Config.DisplayWriteTimeout != 0)
                        {
                            port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        }
                        // Set the read/write timeouts
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        // enable acknowledge
                        DisplayWrite(port, "c131", 1, "Enable Ack");

                        // set inverted back light to normal back light
                        DisplayWrite(port, "E730", 1, "Set backlit inverted to normal");

                        // read current backlight level for soft-on-off
                        int? currentBacklightLevel = LocalStoreService.GetLocalStore().DeviceLocalSettings.GetDisplayBacklightLevel(dto.DisplayNumber);
                        // The locally stored level is preferred, and the display is queried only
                        // when the store has none. The value is taken before any change below, so
                        // the soft on/off decision compares the old level with the requested one.
                        if (currentBacklightLevel == null)
                        {
                            // The reply is two ASCII hex digits; for example, bytes 0x32 0x38
                            // become "28", which parses to 40.
                            currentBacklightLevel = Result2Int(DisplayWrite(port, "E03F", 2, "Read backlight level"));
                        }

                        if (dto.DBrightness != null)
                        {
                            try
                            {
                                if (dto.DBrightness < 0 || dto.DBrightness > 100)
                                {
                                    throw new ApplicationException($"Value [{dto.DBrightness}] out of range 0 - 100");
                                }
                                // The command is the two-character prefix followed by the value as
                                // ASCII-coded hex digits. Brightness 75 gives "4B", encoded as
                                // "3442", so "813442" is sent and two result bytes are read after
                                // the echo.
                                StringBuilder sb = new StringBuilder("81");
                                sb.Append(LongToDeviceHex((long)dto.DBrightness));
                                DisplayWrite(port, sb.ToString(), 2, $"Set brightness to {dto.DBrightness}");
                            }
                            catch (Exception ex)
                            {
                                // Logged and recorded under the setting's name, then processing
                                // continues with the next setting.
                                _log.Error("ApplyDisplaySettings - Brightness - error: " + ex.Message, ex is ApplicationException ? null : ex);
                                errors.Add("Brightness: " + ex.Message);
                            }
                        }

                        if (dto.DBacklightLevel != null)
                        {
                            try
                            {
                                if (dto.DBacklightLevel < 0 || dto.DBacklightLevel > 100)
                                {
                                    throw new ApplicationException($"Value [{dto.DBacklightLevel}] out of range 0 - 100");
                                }
                                // The same encoding as brightness; backlight 0 gives "00", encoded
                                // as "3030", so "E03030" is sent.
                                StringBuilder sb = new StringBuilder("E0");
                                sb.Append(LongToDeviceHex((long)dto.DBacklightLevel));
                                DisplayWrite(port, sb.ToString(), 2, $"Set backlight level to {dto.DBacklightLevel}");
                                // The level is stored only after the write succeeds, and this
                                // stored value is what the next call reads as the current level.
                                LocalStoreService.SetBacklightLevel(dto.DisplayNumber, dto.DBacklightLevel);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("ApplyDisplaySettings - Backlight level - error: " + ex.Message, ex is ApplicationException ? null : ex);
                                errors.Add("Backlight level: " + ex.Message);
                            }
                        }

                        if (dto.DRedColorBalance != null)
                        {
                            try
                            {
                                if (dto.DRedColorBalance < 0 || dto.DRedColorBalance > 100)
                                {
                                    throw new ApplicationException($"Value [{dto.DRedColorBalance}] out of range 0 - 100");
                                }
                                // Red, green and blue share this encoding with prefixes B4, B5 and
                                // B6; for example, red 50 gives "32", so "B43332" is sent.
                                StringBuilder sb = new StringBuilder("B4");
                                sb.Append(LongToDeviceHex((long)dto.DRedColorBalance));
                                DisplayWrite(port, sb.ToString(), 2, $"Set red color balance to {dto.DRedColorBalance}");
                            }
                            catch (Exception ex)
                            {
                                _log.Error("ApplyDisplaySettings - Red color balance - error: " + ex.Message, ex is ApplicationException ? null : ex);
                                errors.Add("Red color balance: " + ex.Message);
                            }
                        }

                        if (dto.DGreenColorBalance != null)
                        {
                            try
                            {
                                if (dto.DGreenColorBalance < 0 || dto.DGreenColorBalance > 100)
                                {
                                    throw new ApplicationException($"Value [{dto.DGreenColorBalance}] out of range 0 - 100");
                                }
                                StringBuilder sb = new StringBuilder("B5");
                                sb.Append(LongToDeviceHex((long)dto.DGreenColorBalance));
                                DisplayWrite(port, sb.ToString(), 2, $"Set green color balance to {dto.DGreenColorBalance}");
                            }
                            catch (Exception ex)
                            {
                                _log.Error("ApplyDisplaySettings - Green color balance - error: " + ex.Message, ex is ApplicationException ? null : ex);
                                errors.Add("Green color balance: " + ex.Message);
                            }
                        }

                        if (dto.DBlueColorBalance != null)
                        {
                            try
                            {
                                if (dto.DBlueColorBalance < 0 || dto.DBlueColorBalance > 100)
                                {
                                    throw new ApplicationException($"Value [{dto.DBlueColorBalance}] out of range 0 - 100");
                                }
                                StringBuilder sb = new StringBuilder("B6");
                                sb.Append(LongToDeviceHex((long)dto.DBlueColorBalance));
                                DisplayWrite(port, sb.ToString(), 2, $"Set blue color balance to {dto.DBlueColorBalance}");
                            }
                            catch (Exception ex)
                            {
                                _log.Error("ApplyDisplaySettings - Blue color balance - error: " + ex.Message, ex is ApplicationException ? null : ex);
                                errors.Add("Blue color balance: " + ex.Message);
                            }
                        }

                        if (dto.DGammaValue != null)
                        {
                            try
                            {
                                if (dto.DGammaValue != 1.8M
                                    && dto.DGammaValue != 2M
                                    && dto.DGammaValue != 2.2M
                                    && dto.DGammaValue != 2.4M
                                    && dto.DGammaValue != 2.6M)
                                {
                                    throw new ApplicationException($"Value [{dto.DGammaValue}] out of range, it must be 1.8 or 2.0 or 2.2 or 2.4 or 2.6");
                                }
                                string hex;
                                // Maps each allowed gamma to the single character sent to the
                                // display. The default branch cannot be reached after the check
                                // above, but it ensures hex is always assigned before use.
                                switch (dto.DGammaValue)
                                {
                                    case 1.8M:
                                        hex = "5";
                                        break;
                                    case 2M:
                                        hex = "7";
                                        break;
                                    case 2.2M:
                                        hex = "2";
                                        break;
                                    case 2.4M:
                                        hex = "A";
                                        break;
                                    case 2.6M:
                                        hex = "C";
                                        break;
                                    default:
                                        throw new ApplicationException($"Value [{dto.DGammaValue}] out of range, it must be 1.8 or 2.0 or 2.2 or 2.4 or 2.6");
                                }
                                // The character is sent as its ASCII code: gamma 2.4 maps to "A",
                                // giving "9D41", and one result byte is read after the echo.
                                var cmdHex = "9D" + StringToDisplayHex(hex);
                                DisplayWrite(port, cmdHex, 1, $"Set GAMMA to {dto.DGammaValue}");
                            }
                            catch (Exception ex)
                            {
                                _log.Error("ApplyDisplaySettings - GAMMA - error: " + ex.Message, ex is ApplicationException ? null : ex);
                                errors.Add("GAMMA: " + ex.Message);
                            }
                        }

                        // Display - Soft On/Off
                        if (currentBacklightLevel > 0 && dto.DBacklightLevel == 0)
                        {
                            // Both tests are lifted nullable comparisons, so a null current or
                            // requested level makes them false and nothing is sent. Example:
                            // current 40 with requested 0 sends soft off after the backlight
                            // write; current 0 with requested 60 sends soft on.
                            SetDisplaySoftOff(port);
                        }
                        else if (currentBacklightLevel == 0 && dto.DBacklightLevel > 0)
                        {
                            // Uses the port overload on the already open port; this method already
                            // holds the display lock, so no second lock or port is needed.
                            SetDisplaySoftOn(port);
                        }

                        // close port
                        port.Close();
                    }
                }
                finally
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = "";
                }
            }

            // update touch matrix
            int? touchMatrixNumber = GetDisplayTouchMatrixNumber(dto.DisplayNumber);
            // Runs after the display lock is released and the port closed; with no touch matrix
            // configured this step is skipped.
            if (touchMatrixNumber != null)
            {
                try
                {
                    if (dto.DTouchScreenStatus == "ON")
                    {
                        // SetEnabled is called only when the reported state is anything other than
                        // enabled, so an already enabled matrix is left alone. A non-empty string
                        // result is treated as an error message.
                        var status = TouchMatrixService.IsTouchMatrixEnabled((int)touchMatrixNumber);

                        if (status != true)
                        {
                            var result = TouchMatrixService.SetEnabled((int)touchMatrixNumber, true, null);
                            if (!string.IsNullOrEmpty(result))
                            {
                                errors.Add(result);
                            }
                        }
                    }
                    else if (dto.DTouchScreenStatus == "OFF")
                    {
                        var status = TouchMatrixService.IsTouchMatrixEnabled((int)touchMatrixNumber);

                        // Mirrors the ON branch: it disables only when the reported state is
                        // anything other than false.
                        if (status != false)
                        {
                            var result = TouchMatrixService.SetEnabled((int)touchMatrixNumber, false, null);
                            if (!string.IsNullOrEmpty(result))
                            {
                                errors.Add(result);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the touch step is recorded like a per-setting failure, so
                    // the status refresh below still runs.
                    _log.Error($"ApplyDisplaySettings - set touch metrix " + dto.DTouchScreenStatus + " error: " + ex.Message, ex is ApplicationException ? null : ex);
                    errors.Add("ApplyDisplaySettings - set touch metrix " + dto.DTouchScreenStatus + " error: " + ex.Message);
                }
            }

            // Fetches and sends the full device status after the changes. Its Errors are then
            // overwritten with this call's errors or an empty list, so errors already in that
            // status do not reach the caller.
            CmAllDataDto reportAllData = await MainExecService.GetAndSendDeviceStatus();
            if (errors.Count > 0)
            {
                reportAllData.Errors = errors;
            }
            else
            {
                reportAllData.Errors = new List<string>();
            }
            return reportAllData;
        }

        /// <summary>
        /// Set display backlight level
        /// </summary>
        /// <param name="displayNumber"></param>
        /// <param name="backlightLevel"></param>
        public static bool SetBacklightLevel(int displayNumber, int backlightLevel)
        {
            // Returns true only after the backlight command is acknowledged. Dev mode, an
            // out-of-range level and any serial failure are all logged and give false. Unlike
            // ApplyDisplaySettings, it neither writes the level to the local store nor sends soft
            // on/off.
            lock (GetDisplayLock(displayNumber))
            {
                try
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = $"Display {displayNumber}";
                    if (Program.Config.DevMode)
                    {
                        throw new ApplicationException("Dev mode");
                    }
                    AppConfig.DisplayConfig displayConfig = Program.Config.GetDisplayConfig(displayNumber);
                    _log.Debug($"SetBacklightLevel {backlightLevel}");

                    // The range is checked before the port is opened, so a bad level never reaches
                    // the display.
                    if (backlightLevel < 0 || backlightLevel > 100)
                    {
                        throw new ApplicationException($"Value [{backlightLevel}] out of range 0 - 100");
                    }

                    using (SerialPort port = new SerialPort(displayConfig.PortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits,
                        (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0)
                        {
                            port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        }
                        if (Program.Config.DisplayWriteTimeout != 0)
                        {
                            port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        }
                        // Set the read/write timeouts
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        // enable acknowledge
                        DisplayWrite(port, "c131", 1, "Enable Ack");

                        // set inverted back light to normal back light
                        DisplayWrite(port, "E730", 1, "Set backlit inverted to normal");

                        StringBuilder sb = new StringBuilder("E0");
                        // The int widens to long; level 100 gives "64", sent as "E03634".
                        sb.Append(LongToDeviceHex(backlightLevel));
                        DisplayWrite(port, sb.ToString(), 2, $"Set Display Backlight level to {backlightLevel}");

                        // close port
                        port.Close();

                        // Returning inside using still disposes the port, and the finally block
                        // still clears the log context.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("SetBacklightLevel - error: " + ex.Message, ex is ApplicationException ? null : ex);
                    return false;
                }
                finally
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = "";
                }
            }
        }



        /// <summary>
        /// Execute Display Command
        /// </summary>
        /// <param name="displayNumber"></param>
        /// <param name="hexCmd"></param>
        /// <param name="readBytes"></param>
        /// <param name="enableAcknowledge"></param>
        /// <returns></returns>
        public static string ExecuteCommand(int displayNumber, string hexCmd, int readBytes = 0, bool enableAcknowledge = false)
        {
            // Unlike most methods here, this saves and later restores the log context that was
            // already set, so a caller's context survives the call.
            lock (GetDisplayLock(displayNumber))
            {
                object oldCtx = log4net.LogicalThreadContext.Properties["componentContext"];
                try
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = $"Display {displayNumber}";
                    AppConfig.DisplayConfig displayConfig = Program.Config.GetDisplayConfig(displayNumber);

                    _log.Debug("ExecuteCommand " + hexCmd);
                    // hexCmd may contain spaces; DisplayWrite strips them before converting to
                    // bytes.
                    using (SerialPort port = new SerialPort(displayConfig.PortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits,
                        (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0)
                        {
                            port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        }
                        if (Program.Config.DisplayWriteTimeout != 0)
                        {
                            port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        }
                        // Set the read/write timeouts
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        if (enableAcknowledge)
                        {
                            // enable acknowledge
                            DisplayWrite(port, "c131", 1);
                        }

                        // With readBytes 0 and no acknowledge flag, DisplayWrite returns right
                        // after writing without reading anything back.
                        byte[] result = DisplayWrite(port, hexCmd, readBytes);

                        // close port
                        port.Close();

                        // Result bytes are returned as ASCII text; with readBytes 0 the result is
                        // an empty string.
                        return readBytes > 0 && result != null ? Encoding.ASCII.GetString(result) : "";
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("ExecuteCommand - error: " + ex.Message, ex is ApplicationException ? null : ex);
                    // On failure the exception message is returned in place of a reply, so the
                    // caller sees the error text where it expects the display's response.
                    return ex.Message;
                }
                finally
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = oldCtx;
                }
            }
        }

        /// <summary>
        /// Execute configurated display commands
        /// </summary>
        /// <param name="displayNumber"></param>
        /// <param name="execCommands"></param>
        /// <param name="enableAcknowledge"></param>
        public static void ExecuteCommands(int displayNumber, List<AppConfigDisplayCmd> execCommands, bool enableAcknowledge = true)
        {
            // Returns before taking the lock or opening the port, so an empty list costs no serial
            // traffic.
            if (execCommands == null || execCommands.Count == 0)
            {
                _log.Debug("Skipping execute display commands, execCommands is null or empty");
                return;
            }
            lock (GetDisplayLock(displayNumber))
            {
                object oldCtx = log4net.LogicalThreadContext.Properties["componentContext"];
                try
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = $"Display {displayNumber}";
                    AppConfig.DisplayConfig displayConfig = Program.Config.GetDisplayConfig(displayNumber);

                    // The whole list is logged once at Info level, with null fields left out.
                    _log.Info("ExecuteCommands start: " + JsonConvert.SerializeObject(execCommands, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                    using (SerialPort port = new SerialPort(displayConfig.PortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits,
                        (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0)
                        {
                            port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        }
                        if (Program.Config.DisplayWriteTimeout != 0)
                        {
                            port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        }
                        // Set the read/write timeouts
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        if (enableAcknowledge)
                        {
                            // enable acknowledge
                            DisplayWrite(port, "c131", 1);
                        }

                        // Commands run in list order on one open port. An exception from any
                        // command stops the rest of the list; the port is still disposed by the
                        // using block, and the error is only logged.
                        foreach (var execCommand in execCommands)
                        {
                            // Each entry sets its own result length and whether to read the echo
                            // when it expects no result bytes.
                            byte[] result = DisplayWrite(port, execCommand.HexCmd, execCommand.ReadBytes, execCommand.Description, execCommand.ReadAcknowledge);

                            if (execCommand.ReadBytes > 0 && result != null)
                            {
                                _log.Info($"Execute [{execCommand.HexCmd}] "
                                    + "result: [" + ByteArrayToString(result) + "]");
                            }

                            // Pauses after a command, before the next one, while the port stays
                            // open and the display lock stays held.
                            if (execCommand.Sleep > 0)
                            {
                                _log.Debug($"Sleep {execCommand.Sleep}");
                                System.Threading.Thread.Sleep(execCommand.Sleep);
                            }
                        }

                        // close port
                        port.Close();
                        _log.Info("ExecuteCommands end");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("ExecuteCommands - error: " + ex.Message, ex is ApplicationException ? null : ex);
                }
                finally
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = oldCtx;
                }
            }
        }

        /// <summary>
        /// Apply Settings
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        /// <exception cref="BadRequestException"></exception>
        public static async Task<CmAllDataDto> ApplyAmbientSensorSettings(AmbientSensorSettingsDto dto)
        {
            // Stores ambient-sensor settings locally without any serial traffic, then returns
            // fresh device status with an empty error list.
            _log.Debug("ApplyAmbientSensorSettings " + JsonConvert.SerializeObject(dto, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

            Program.Config.ValidateComponentNumber(DisplayCategory, dto.Number);

            // Range checks apply only when automatic backlight is on; with it off, the minimum and
            // maximum values are stored as given. Example of an accepted request: backlight 20 to
            // 80 and ambient light 0 to 100000.
            if (dto.DBacklightAutomaticStatus)
            {
                if (dto.DMinBacklight < 0 || dto.DMinBacklight > 100)
                {
                    throw new BadRequestException($"Invalid DMinBacklight value [{dto.DMinBacklight}], valid values: 0 - 100");
                }
                if (dto.DMaxBacklight < 0 || dto.DMaxBacklight > 100)
                {
                    throw new BadRequestException($"Invalid DMaxBacklight value [{dto.DMaxBacklight}], valid values: 0 - 100");
                }
                // Equal minimum and maximum pass; only a minimum greater than the maximum is
                // rejected.
                if (dto.DMinBacklight > dto.DMaxBacklight)
                {
                    throw new BadRequestException($"Invalid data DMinBacklight value [{dto.DMinBacklight}] is greater than DMaxBacklight value [{dto.DMaxBacklight}]");
                }
                if (dto.DMinAmbientLight < 0 || dto.DMinAmbientLight > 100000)
                {
                    throw new BadRequestException($"Invalid DMinAmbientLight value [{dto.DMinAmbientLight}], valid values: 0 - 100000");
                }
                if (dto.DMaxAmbientLight < 0 || dto.DMaxAmbientLight > 100000)
                {
                    throw new BadRequestException($"Invalid DMaxAmbientLight value [{dto.DMaxAmbientLight}], valid values: 0 - 100000");
                }
                if (dto.DMinAmbientLight > dto.DMaxAmbientLight)
                {
                    throw new BadRequestException($"Invalid data DMinAmbientLight value [{dto.DMinAmbientLight}] is greater than DMaxAmbientLight value [{dto.DMaxAmbientLight}]");
                }
            }

            // Reached only after every check passes, so a rejected request leaves the stored
            // settings unchanged.
            LocalStoreService.SetAmbientSensorSettings(dto);

            CmAllDataDto result = await MainExecService.GetAndSendDeviceStatus();
            // Replaces whatever Errors the status carried with an empty list.
            result.Errors = new List<string>();
            return result;
        }

        /// <summary>
        /// Apply Turn Display Off Settings
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        /// <exception cref="BadRequestException"></exception>
        public static async Task<CmAllDataDto> ApplyTurnDisplayOffSettings(TurnDisplayOffSettingsDto dto)
        {
            _log.Debug("ApplyTurnDisplayOffSettings " + JsonConvert.SerializeObject(dto, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

            // All six time fields must be empty or in "HH:mm" form; any bad field rejects the
            // whole request before anything is stored.
            if (!IsValidTimeSetting(dto.WdTimeOffFrom))
            {
                throw new BadRequestException("Invalid WdTimeOffFrom value [" + dto.WdTimeOffFrom + "]");
            }
            if (!IsValidTimeSetting(dto.WdTimeOffTo))
            {
                throw new BadRequestException("Invalid WdTimeOffTo value [" + dto.WdTimeOffTo + "]");
            }
            if (!IsValidTimeSetting(dto.WkndTimeOffFrom))
            {
                throw new BadRequestException("Invalid WkndTimeOffFrom value [" + dto.WkndTimeOffFrom + "]");
            }
            if (!IsValidTimeSetting(dto.WkndTimeOffTo))
            {
                throw new BadRequestException("Invalid WkndTimeOffTo value [" + dto.WkndTimeOffTo + "]");
            }
            if (!IsValidTimeSetting(dto.HolTimeOffFrom))
            {
                throw new BadRequestException("Invalid HolTimeOffFrom value [" + dto.HolTimeOffFrom + "]");
            }
            if (!IsValidTimeSetting(dto.HolTimeOffTo))
            {
                throw new BadRequestException("Invalid HolTimeOffTo value [" + dto.HolTimeOffTo + "]");
            }

            // Persists the schedule; this method itself sends nothing to the display.
            LocalStoreService.ApplyTurnDisplayOffSettings(dto);

            CmAllDataDto result = await MainExecService.GetAndSendDeviceStatus();
            result.Errors = new List<string>();
            return result;
        }

        /// <summary>
        /// Accepts a null or empty string, or a 24-hour time with exactly two-digit hour and minute
        /// under the invariant culture. For example, "07:30" and "23:59" pass, while "7:30",
        /// "24:00" and "07:30:00" fail.
        /// </summary>
        private static bool IsValidTimeSetting(string value)
        {
            // null OK
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }
            if (DateTime.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get Display Source
        /// </summary>
        /// <param name="displayNumber"></param>
        /// <param name="dto"></param>
        public static void GetDisplaySource(int displayNumber, CmAllDataDto dto)
        {
            // Fills only the source field for this display. Failures are logged but not added to
            // dto, so on error that field keeps whatever value it had; an unknown source code
            // still adds an error through ReadDisplaySource.
            lock (GetDisplayLock(displayNumber))
            {
                try
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = $"Display {displayNumber}";
                    AppConfig.DisplayConfig displayConfig = Program.Config.GetDisplayConfig(displayNumber);
                    _log.Info("GetDisplaySource start");

                    using (SerialPort port = new SerialPort(displayConfig.PortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits,
                        (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0)
                        {
                            port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        }
                        if (Program.Config.DisplayWriteTimeout != 0)
                        {
                            port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        }
                        // Set the read/write timeouts
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        // enable acknowledge
                        DisplayWrite(port, "c131", 1, "Enable Ack");

                        // read source
                        ReadDisplaySource(displayNumber, port, dto);

                        // close port
                        port.Close();
                        _log.Info("GetDisplaySource end");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("GetDisplaySource - error: " + ex.Message, ex is ApplicationException ? null : ex);
                }
                finally
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = "";
                }
            }
        }

        /// <summary>
        /// Read Display data
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="displayConfig"></param>
        /// <returns></returns>
        private static bool ReadCmData(CmAllDataDto dto, AppConfig.DisplayConfig displayConfig, DeviceComponentConfig component)
        {
            // Reads every value in a fixed order on one open port. Any DisplayWrite failure aborts
            // the whole read, leaving the fields set so far in dto, and the exception goes to
            // GetCmData's retry loop. The method has no path that returns false.
            using (SerialPort port = new SerialPort(displayConfig.PortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
            {
                port.Handshake = Handshake.None;
                port.ReadTimeout = Program.Config.DisplayReadTimeout;
                port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                port.Open();
                _log.Debug("Port opened");

                // enable acknowledge
                DisplayWrite(port, "c131", 1, "Enable Ack");

                // read brightness
                int resBrightness = Result2Int(DisplayWrite(port, "813F", 2, "Read brightness"));
                // Numbers 1 to 3 select the D, D2 or D3 fields; for any other number the value is
                // read and logged but not stored. The same mapping repeats for each reading below.
                switch (component.Number)
                {
                    case 1:
                        dto.DBrightness = resBrightness;
                        break;
                    case 2:
                        dto.D2Brightness = resBrightness;
                        break;
                    case 3:
                        dto.D3Brightness = resBrightness;
                        break;
                }
                _log.Debug($"Brightness read [{resBrightness}]");

                // read backlight level
                int resBacklightLevel = Result2Int(DisplayWrite(port, "E03F", 2, "Read backlight level"));
                switch (component.Number)
                {
                    case 1:
                        dto.DBacklightLevel = resBacklightLevel;
                        break;
                    case 2:
                        dto.D2BacklightLevel = resBacklightLevel;
                        break;
                    case 3:
                        dto.D3BacklightLevel = resBacklightLevel;
                        break;
                }
                _log.Debug($"BacklightLevel read [{resBacklightLevel}]");

                // read gamma
                byte[] result = DisplayWrite(port, "9D3F", 1, "Read gamma");
                // The single result byte is read as one ASCII character. A character outside the
                // five known ones leaves gamma null instead of failing the read.
                string resultGammaAscii = Encoding.ASCII.GetString(result);
                decimal? resultGamma = null;
                switch (resultGammaAscii)
                {
                    case "5":
                        resultGamma = 1.8M;
                        break;
                    case "7":
                        resultGamma = 2.0M;
                        break;
                    case "2":
                        resultGamma = 2.2M;
                        break;
                    case "A":
                        resultGamma = 2.4M;
                        break;
                    case "C":
                        resultGamma = 2.6M;
                        break;
                }
                switch (component.Number)
                {
                    case 1:
                        dto.DGammaValue = resultGamma;
                        break;
                    case 2:
                        dto.D2GammaValue = resultGamma;
                        break;
                    case 3:
                        dto.D3GammaValue = resultGamma;
                        break;
                }
                _log.Debug($"Gamma read asci: [{resultGammaAscii}], hex: [{ByteArrayToString(result)}] -> [{resultGamma}]");

                // read red color balance
                int resRedColorBalance = Result2Int(DisplayWrite(port, "B43F", 2, "Read red color balance"));
                switch (component.Number)
                {
                    case 1:
                        dto.DRedColorBalance = resRedColorBalance;
                        break;
                    case 2:
                        dto.D2RedColorBalance = resRedColorBalance;
                        break;
                    case 3:
                        dto.D3RedColorBalance = resRedColorBalance;
                        break;
                }
                _log.Debug($"RedColorBalance read [{resRedColorBalance}]");

                // read green color balance
                int resGreenColorBalance = Result2Int(DisplayWrite(port, "B53F", 2, "Read green color balance"));
                switch (component.Number)
                {
                    case 1:
                        dto.DGreenColorBalance = resGreenColorBalance;
                        break;
                    case 2:
                        dto.D2GreenColorBalance = resGreenColorBalance;
                        break;
                    case 3:
                        dto.D3GreenColorBalance = resGreenColorBalance;
                        break;
                }
                _log.Debug($"GreenColorBalance read [{resGreenColorBalance}]");

                // read blue color balance
                int resBlueColorBalance = Result2Int(DisplayWrite(port, "B63F", 2, "Read blue color balance"));
                switch (component.Number)
                {
                    case 1:
                        dto.DBlueColorBalance = resBlueColorBalance;
                        break;
                    case 2:
                        dto.D2BlueColorBalance = resBlueColorBalance;
                        break;
                    case 3:
                        dto.D3BlueColorBalance = resBlueColorBalance;
                        break;
                }
                _log.Debug($"BlueColorBalance read [{resBlueColorBalance}]");

                // read device firmware
                result = DisplayWrite(port, "CB30", 8, "Read firmware");
                // The eight result bytes become the firmware text as-is, without trimming.
                var firmware = Encoding.ASCII.GetString(result);
                switch (component.Number)
                {
                    case 1:
                        dto.DFirmware = firmware;
                        break;
                    case 2:
                        dto.D2Firmware = firmware;
                        break;
                    case 3:
                        dto.D3Firmware = firmware;
                        break;
                }
                _log.Debug($"Display Firmware read [{firmware}]");

                // read source
                ReadDisplaySource(component.Number, port, dto);

                // close port
                port.Close();

                return true;
            }
        }

        /// <summary>
        /// Expects two result bytes and compares their uppercase hex form with the known codes. An
        /// unknown code is not an exception: the raw hex becomes the source value and an error is
        /// added to dto, so the other data is still returned.
        /// </summary>
        private static void ReadDisplaySource(int displayNumber, SerialPort port, CmAllDataDto dto)
        {
            byte[] result = DisplayWrite(port, "983F", 2, "Read display source");
            var sourceHex = ByteArrayToString(result);
            string source;
            switch (sourceHex)
            {
                case "5031":
                    source = DisplayPortSource;
                    break;
                case "4831":
                    source = DisplayHdmiSource;
                    break;
                case "4832":
                    source = DisplayHdmi2Source;
                    break;
                case "4833":
                    source = DisplayHdmi3Source;
                    break;
                case "4131":
                    source = DisplayArgbSource;
                    break;
                case "4631":
                    source = DisplayDviSource;
                    break;
                case "5931":
                    source = DisplayFailoverSource;
                    break;
                default:
                    source = sourceHex;
                    dto.AddError("Display - Unknown display source [" + sourceHex + "]");
                    break;
            }
            // Same 1 to 3 mapping as ReadCmData; other display numbers drop the value.
            switch (displayNumber)
            {
                case 1:
                    dto.DSource = source;
                    break;
                case 2:
                    dto.D2Source = source;
                    break;
                case 3:
                    dto.D3Source = source;
                    break;
            }
            _log.Debug($"Display source [{sourceHex}] read [{source}]");
        }

        /// <summary>
        /// Set Display Soft-On/Soft-Off
        /// </summary>
        /// <param name="port"></param>
        /// <param name="on"></param>
        private static void SetDisplaySoftOnOff(SerialPort port, bool on)
        {
            // Works on an already open port and takes no lock, so callers must already hold the
            // display lock. DisplayWrite removes the space in the command. readAcknowledge with
            // zero result bytes means only the echo is read and checked.
            if (on)
            {
                _log.Info("LCD soft ON");
                DisplayWrite(port, "c8 31", 0, cmdDescription: "LCD soft ON", readAcknowledge: true);
            }
            else
            {
                _log.Info("LCD soft OFF");
                DisplayWrite(port, "c8 30", 0, cmdDescription: "LCD soft OFF", readAcknowledge: true);
            }
        }

        /// <summary>
        /// Set Display Soft-On/Soft-Off
        /// </summary>
        /// <param name="on"></param>
        /// <param name="displayNumber"></param>
        private static void SetDisplaySoftOnOff(bool on, int displayNumber)
        {
            // Opens its own port under the display lock, sends the acknowledge command and then
            // the soft on/off command; errors are logged only, never thrown.
            lock (GetDisplayLock(displayNumber))
            {
                try
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = $"Display {displayNumber}";
                    AppConfig.DisplayConfig displayConfig = Program.Config.GetDisplayConfig(displayNumber);

                    using (SerialPort port = new SerialPort(displayConfig.PortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits,
                        (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0)
                        {
                            port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        }
                        if (Program.Config.DisplayWriteTimeout != 0)
                        {
                            port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        }
                        // Set the read/write timeouts
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        // enable acknowledge
                        DisplayWrite(port, "c131", 1, "Enable Ack");

                        SetDisplaySoftOnOff(port, on);

                        // close port
                        port.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"SetDisplaySoftOnOff(on={on}) error: {ex.Message}", ex is ApplicationException ? null : ex);
                }
                finally
                {
                    log4net.LogicalThreadContext.Properties["componentContext"] = "";
                }
            }
        }

        /// <summary>
        /// Set Display Soft-On
        /// </summary>
        /// <param name="port"></param>
        private static void SetDisplaySoftOn(SerialPort port)
        {
            SetDisplaySoftOnOff(port, true);
        }

        /// <summary>
        /// Set Display Soft-Off
        /// </summary>
        /// <param name="port"></param>
        private static void SetDisplaySoftOff(SerialPort port)
        {
            SetDisplaySoftOnOff(port, false);
        }

        /// <summary>
        /// Returns the same object for every call with the same number, creating it on first
        /// request under _locker so two threads cannot create different locks for one display.
        /// Because C# lock is reentrant, a thread already holding a display's lock can enter
        /// another locking method for that display without deadlock.
        /// </summary>
        private static object GetDisplayLock(int displayNumber)
        {
            lock (_locker)
            {
                if (!_displayLocker.TryGetValue(displayNumber, out object displayLocker))
                {
                    displayLocker = new object();
                    _displayLocker[displayNumber] = displayLocker;
                }
                return displayLocker;
            }
        }

        /// <summary>
        /// Result to int
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static int Result2Int(byte[] result)
        {
            // Decodes the result bytes as ASCII and then parses them as hexadecimal: bytes 0x36
            // 0x34 give "64", which is 100. Non-hex characters or an empty array make int.Parse
            // throw a FormatException.
            string s = Encoding.ASCII.GetString(result);
            return int.Parse(s, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Display Write
        /// </summary>
        /// <param name="port"></param>
        /// <param name="hex"></param>
        /// <param name="readBytes"></param>
        /// <param name="cmdDescription"></param>
        /// <param name="readAcknowledge"></param>
        /// <returns></returns>
        public static byte[] DisplayWrite(SerialPort port, string hex, int readBytes = 0, string cmdDescription = "", bool readAcknowledge = false)
        {
            _log.Debug($"Display write: [{hex}] - {cmdDescription}");
            // Total tries are DisplayWriteRetryCnt + 1, because the loop test runs after tryCount
            // has been incremented. With a count of 2, tries 1, 2 and 3 run, and then the last
            // exception is thrown wrapped. Any exception counts as a failed try, including a read
            // timeout and an echo mismatch.
            int tryCount = 0;
            Exception ex = null;
            do
            {
                tryCount++;
                try
                {
                    // The pause happens before each retry, never before the first try.
                    if (tryCount > 1)
                    {
                        // sleep
                        if (Program.Config.DisplayWriteRetryTimeout > 0)
                        {
                            System.Threading.Thread.Sleep(Program.Config.DisplayWriteRetryTimeout);
                        }
                    }
                    // Spaces are removed so commands such as "c8 30" convert; letter case does not
                    // matter to the base-16 byte conversion.
                    hex = hex.Replace(" ", "");
                    byte[] writeBytes = HexStringToByteArray(hex);
                    port.Write(writeBytes, 0, writeBytes.Length);
                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"{writeBytes.Length} bytes written");
                    }
                    // With no result bytes and no acknowledge requested, nothing is read back and
                    // an empty array is returned.
                    if (readBytes == 0 && !readAcknowledge)
                    {
                        return new byte[0];
                    }
                    // The display is expected to echo the written bytes and then send the result.
                    // For "813F" with readBytes 2, two bytes are written and four are read; the
                    // first two must equal 0x81 0x3F, and the last two are returned.
                    byte[] response = new byte[writeBytes.Length + readBytes];
                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"Start reading {response.Length} bytes");
                    }
                    for (int i = 0; i < response.Length; i++)
                    {
                        // ReadByte blocks until a byte arrives or ReadTimeout passes; a timeout
                        // throws a TimeoutException, which is caught below and retried.
                        int readByte = port.ReadByte();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug($"Asci byte {i + 1}: [{readByte}]");
                        }
                        response[i] = Convert.ToByte(readByte);
                    }
                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"{response.Length} bytes read: [{ByteArrayToString(response)}]");
                    }

                    // check that first bites from response equals to input
                    bool ackOk = true;
                    // Compares byte by byte; any difference fails the try with an
                    // ApplicationException that lists both sides in hex.
                    for (int i = 0; i < writeBytes.Length; i++)
                    {
                        if (writeBytes[i] != response[i])
                        {
                            ackOk = false;
                            break;
                        }
                    }
                    if (!ackOk)
                    {
                        throw new ApplicationException($"Acknowledge not ok -> input = [{ByteArrayToString(writeBytes)}], output = [{ByteArrayToString(response)}]");
                    }
                    // then read result bytes
                    byte[] result = response.Skip(writeBytes.Length).ToArray();
                    _log.Debug($"Ack OK -> Result: [" + ByteArrayToString(result) + "]");

                    // Skip drops the echo, so the returned array holds exactly readBytes bytes, or
                    // is empty when only the acknowledge was read.
                    return result;
                }
                catch (Exception e)
                {
                    // Only the last exception is kept. It becomes the InnerException of the final
                    // error, which GetCmData inspects for a timeout.
                    ex = e;
                    _log.Warn($"DisplayWrite [{hex}] try {tryCount} Exception: {e.Message}");
                }
            } while (tryCount <= Program.Config.DisplayWriteRetryCnt);
            // Reached only when every try threw, so ex is set here; for a non-negative retry
            // count, tryCount equals DisplayWriteRetryCnt + 1.
            throw new ApplicationException($"DisplayWrite failed (try count {tryCount}), last error: {ex.Message}", ex);
        }

        /// <summary>
        /// Convert number to Display's Hex
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string LongToDeviceHex(long value)
        {
            // Formats the value as at least two uppercase hex digits, then emits each digit's
            // ASCII code as two hex digits: 40 gives "28", then "3238". Values above 255 give more
            // digits, for example 256 gives "100", then "313030", and negative values give sixteen
            // digits.
            return string.Join("", value.ToString("X2").Select(x => $"{(int)x:X2}"));
        }

        public static string StringToDisplayHex(string value)
        {
            // Each character becomes its code as two uppercase hex digits: "A" gives "41" and "5"
            // gives "35". Characters above 0xFF produce more than two digits.
            return string.Join("", value.Select(x => $"{(int)x:X2}"));
        }

        /// <summary>
        /// Convert Hex String to Byte array
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(string hex)
        {
            // Takes every even index and converts the two characters there: "9D41" becomes {0x9D,
            // 0x41}. An odd length makes the last Substring run past the end and throw, and a
            // non-hex pair throws a FormatException.
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }

        /// <summary>
        /// Convert Byte Array to Hex String
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] ba)
        {
            // BitConverter writes "9D-41"; removing the dashes gives "9D41". The output is always
            // uppercase, which is the form ReadDisplaySource's codes are compared against.
            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", "");
        }

        /// <summary>
        /// Convert Hex bytes to Ascii string (if needed)
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static string HexToAscii(string hexString)
        {
            try
            {
                // Spaces are removed before pairing, then each pair becomes one character: "41 42"
                // gives "AB". Any conversion failure, including an odd length that overruns
                // Substring, is rethrown as an ApplicationException carrying the cleaned string.
                string ascii = string.Empty;
                StringBuilder sb = new StringBuilder(hexString);
                sb.Replace(" ", "");
                sb.Replace("  ", "");

                hexString = sb.ToString();
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string hs = hexString.Substring(i, 2);
                    uint decval = Convert.ToUInt32(hs, 16);
                    char character = Convert.ToChar(decval);
                    ascii += character;
                }
                return ascii;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Invalid Hexadecimal Value [" + hexString + "]: " + ex.Message, ex);
            }
        }
    }
}
