/*
 * Reads one comma-separated status line from the climate ECU over a serial port and copies its
 * fields by position into a CmAllDataDto. GetCmData, or GetCmDataAsync on the thread pool, calls
 * ReadEcuLine and then parses each field on its own, so a missing or unparsable field leaves its
 * dto property unchanged instead of failing the whole read. Failures are caught, and outside dev
 * mode their message is added to the dto's error list rather than thrown. The port is opened, read
 * and closed under a static lock, so concurrent callers read one after another.
 */
using System.Globalization;
using System.IO.Ports;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using log4net;

namespace App.Services.DeviceComp;

/// <summary>
/// A klíma leolvasását végzi, a statikus osztályokat összegyűjti és a CmAllDataDto objektumba adja 
/// </summary>
internal class EcuService
{
    private static readonly ILog _log = LogManager.GetLogger("Ecu");

    /// <summary>
    /// Shared by every caller, so only one ReadEcuLine opens and reads the port at a time.
    /// </summary>
    private static readonly object _locker = new object();

    public static void GetCmData(CmAllDataDto dto, DeviceComponentConfig component)
    {
        try
        {
            // Tags every log entry written during this call with the component key and number; the
            // finally block clears it again.
            LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

            // In dev mode no hardware is read: the catch below neither logs an
            // ApplicationException nor records errors in dev mode, so the dto comes back
            // unchanged.
            if (Program.Config.DevMode)
            {
                throw new ApplicationException("Dev mode");
            }

            string ecuLine = ReadEcuLine(component);
            _log.Debug("GetCmData - ReadEcuLine: [" + ecuLine + "]");

            //  6,0,4,0,6,0,4,0,33.31,34.69,EMPTY,CLOSED,_,_2_,_,_,240s 
            string[] ecuValues = ecuLine.Split(",");

            // Fields 0 to 7 are speed and target pairs for fans 1 to 4; in the sample line, field
            // 0 "6" gives EFan1Speed 6, and a non-numeric token leaves the property as it was.
            if (ecuValues.Length > 0 && int.TryParse(ecuValues[0].Trim(), out int val))
            {
                dto.EFan1Speed = val;
            }

            if (ecuValues.Length > 1 && int.TryParse(ecuValues[1].Trim(), out val))
            {
                dto.EFan1Target = val;
            }

            if (ecuValues.Length > 2 && int.TryParse(ecuValues[2].Trim(), out val))
            {
                dto.EFan2Speed = val;
            }

            if (ecuValues.Length > 3 && int.TryParse(ecuValues[3].Trim(), out val))
            {
                dto.EFan2Target = val;
            }

            if (ecuValues.Length > 4 && int.TryParse(ecuValues[4].Trim(), out val))
            {
                dto.EFan3Speed = val;
            }

            if (ecuValues.Length > 5 && int.TryParse(ecuValues[5].Trim(), out val))
            {
                dto.EFan3Target = val;
            }

            if (ecuValues.Length > 6 && int.TryParse(ecuValues[6].Trim(), out val))
            {
                dto.EFan4Speed = val;
            }

            if (ecuValues.Length > 7 && int.TryParse(ecuValues[7].Trim(), out val))
            {
                dto.EFan4Target = val;
            }

            // Invariant culture makes "33.31" parse with a dot decimal separator whatever the
            // server locale is.
            if (ecuValues.Length > 8 && double.TryParse(ecuValues[8].Trim(), System.Globalization.NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var dVal))
            {
                dto.EInternalTemp = dVal;
            }

            if (ecuValues.Length > 9 && double.TryParse(ecuValues[9].Trim(), System.Globalization.NumberStyles.Any,
                    CultureInfo.InvariantCulture, out dVal))
            {
                dto.EIntakeTemp = dVal;
            }

            if (ecuValues.Length > 10)
            {
                dto.EAirFilters = ecuValues[10].Trim();
            }

            if (ecuValues.Length > 11)
            {
                dto.EEnclosureStatus = ecuValues[11].Trim();
            }

            // _, _2_, _, _,    --> NORMAL, HEATER OFF
            // 2_, _2_, _4, _   --> ACTIVATED, HEATER OFF
            // 2_, __, _4-, _   --> ACTIVATED, HEATER ON
            // 2_, __, __, _    --> ACTIVATED, HEATER OFF
            // 1: temp. protection, 3: heater status
            if (ecuValues.Length > 12)
            {
                // Fields 12 to 15 are trimmed and joined; the sample "_", "_2_", "_", "_" gives
                // "__2___", where index 1 '_' means NORMAL and index 3 '_' means HEATER OFF. Other
                // characters at those positions leave the property unset.
                string heaterString = string.Concat(ecuValues.Skip(12).Take(4).Select(i => i.Trim()));
                // Fewer than four characters means positions 1 and 3 cannot both be read; this is
                // reported as a dto error, not an exception.
                if (heaterString.Length < 4)
                {
                    dto.AddError($"{component.Key} - {component.Number} - " +
                                 $"e_heater_status and e_temp_protection not set, fields (index 12-15) value [" + heaterString + "] length < 4");
                }
                else
                {

                    if (heaterString[1] == '_') dto.ETempProtection = "NORMAL";
                    else if (heaterString[1] == '2') dto.ETempProtection = "ACTIVATED";

                    if (heaterString[3] == '_') dto.EHaterStatus = "HEATER OFF";
                    else if (heaterString[3] == '4') dto.EHaterStatus = "HEATER ON";
                }
            }

            // The uptime has a seconds suffix: " 240s " is trimmed, the 's' is stripped, and the
            // value 240 is parsed.
            if (ecuValues.Length > 16 && int.TryParse(ecuValues[16].Trim().Replace("s", ""), out val))
            {
                dto.EUptime = val;
            }
        }
        catch (Exception e)
        {
            // ApplicationExceptions come from ReadEcuLine, which has already logged them, or from
            // the dev-mode marker, so only other exceptions are logged here with their stack
            // trace.
            if (e is not ApplicationException)
            {
                _log.Error("GetCmData Ecu error: " + e.Message, e);
            }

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
        // Because GetCmData catches its own exceptions, the returned task normally completes
        // without fault.
        return Task.Run(() => GetCmData(dto, component));
    }

    private static string ReadEcuLine(DeviceComponentConfig component)
    {
        lock (_locker)
        {
            var portName = Program.Config.EcuPortName;
            string readLine = "";
            int haltCounter = 0;

            try
            {
                if (string.IsNullOrEmpty(portName))
                {
                    throw new ApplicationException("EcuPortName not configured");
                }

                _log.Debug($"ReadEcuLine [" + portName + "]");

                // 9600 baud, no parity, 8 data bits, one stop bit; the using block disposes the
                // port even when a read throws.
                using (SerialPort port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One))
                {
                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"ReadEcuLine [" + portName + "] - port created");
                    }

                    // If no byte arrives within this timeout, ReadByte throws TimeoutException,
                    // which the catch below wraps as an ApplicationException.
                    port.ReadTimeout = Program.Config.EcuReadTimeout;
                    port.Open();
                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"ReadEcuLine [" + portName + "] - port opened");
                    }

                    List<byte> data = new List<byte>();
                    bool lineStarted = false;

                    // haltCounter counts every byte read, including NULs and the bytes discarded
                    // before the first CR, so about 1000 bytes without a complete line ends the
                    // loop.
                    while (string.IsNullOrEmpty(readLine) && haltCounter < 1000)
                    {
                        haltCounter++;

                        int c = port.ReadByte();
                        if (c == 0)
                        {
                            _log.Debug($"ReadEcuLine skipping NUL char");
                            continue;
                        }

                        // Reading may start mid-line, so everything up to the first CR is dropped
                        // and only the bytes up to the next CR form the line; "x,y\r6,0\r" yields
                        // "6,0". Line feeds are kept, which is one reason GetCmData trims each
                        // field.
                        if (!lineStarted)
                        {
                            if (c == 13)
                            {
                                lineStarted = true;
                            }
                        }
                        else
                        {
                            if (c == 13)
                            {
                                readLine =
                                    System.Text.Encoding.ASCII.GetString(
                                        data.ToArray());
                                break;
                            }

                            data.Add(Convert.ToByte(c));
                        }
                    }

                    port.Close();

                    // Also reached when two CRs arrive back to back, because the collected line is
                    // then empty.
                    if (string.IsNullOrEmpty(readLine))
                    {
                        throw new ApplicationException($"Read line failed, try count {haltCounter}");
                    }

                    _log.Debug($"ReadEcuLine [{portName}] success (try count {haltCounter}): {readLine}");
                    return readLine;
                }
            }
            catch (Exception e)
            {
                // ApplicationExceptions are logged without a stack trace and rethrown as they are.
                // Others, such as timeouts, are logged with their stack and wrapped with the same
                // message, so GetCmData records them without logging them again.
                _log.Error($"ReadEcuLine [" + portName + "] error: " + e.Message,
                    e is ApplicationException ? null : e);
                if (e is ApplicationException)
                {
                    throw;
                }
                else
                {
                    throw new ApplicationException(e.Message);
                }
            }
        }
    }
}
