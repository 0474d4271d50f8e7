/*
 * Checks and switches touch matrix devices by running configured shell commands over SSH and
 * reading their text output. GetCmData and IsTouchMatrixEnabled both run the status command and
 * sort the output by two fixed phrases. GetCmData stores the result in the dto slot of the display
 * that references this touch matrix, while IsTouchMatrixEnabled returns it as a nullable bool.
 * SetEnabled runs the enable or disable command and looks for a confirmation phrase. Every public
 * method tags log lines with a componentContext property and clears it in finally, and all SSH
 * work goes through ExecuteCmd, which lets only one session run at a time.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using log4net;
using Dornerex.CM.Common;
using Dornerex.CM.Common.Dto;
using Dornerex.CM.Common.Components;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace App.Services.DeviceComp
{
    internal class TouchMatrixService
    {
        private static readonly ILog _log = LogManager.GetLogger("TouchMatrix");
        /// <summary>
        /// A single static lock shared by every caller, so only one SSH session to any touch matrix
        /// is open at a time in the process.
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// Both phrases are matched as case-insensitive substrings; the enabled phrase is checked
        /// first, so output that contains both counts as enabled.
        /// </summary>
        private const string EnabledStatusText = "Driver is running";
        private const string DisabledStatusText = "Device is disabled";

        public const string TouchMatrixCategory = "TouchMatrix";

        public static void GetCmData(CmAllDataDto dto, DeviceComponentConfig component)
        {
            try
            {
                // Tags log lines written during this call; the finally block resets it so later
                // logging on the same logical thread does not carry a stale tag.
                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                var cmdConfig = GetTouchMatrixConfig(component.Number);
                // Comes after the config lookup, so a missing Ip is still reported first; in dev
                // mode the catch only logs and adds nothing to the dto.
                if (Program.Config.DevMode)
                {
                    throw new ApplicationException("Dev mode");
                }
                var result = ExecuteCmd(cmdConfig, Program.Config.TouchMatrixStatus);

                var enabled = "Unknown";
                if (result.Contains(EnabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    enabled = "Enabled";
                }
                else if (result.Contains(DisabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    enabled = "Disabled";
                }

                // Picks the first display component whose TouchMatrix equals this component's
                // Number; for example, touch matrix 2 referenced by display 1 stores its status in
                // DTouchMatrixStatus, and displayNum is null when no display references it.
                var displayNum = Program.Config.Components.Where(i => i.Category == DisplayService.DisplayCategory && i.TouchMatrix == component.Number)?.FirstOrDefault()?.Number;
                if (displayNum == null)
                {
                    throw new ApplicationException($"Display not found for TouchMatrix {component.Number}");
                }
                // Display numbers other than 1 to 3 store nothing but still reach the Unknown
                // check below.
                switch (displayNum)
                {
                    case 1:
                        dto.DTouchMatrixStatus = enabled;
                        _log.Debug("GetCmData DTouchMatrixStatus=[" + enabled + "]");
                        break;
                    case 2:
                        dto.D2TouchMatrixStatus = enabled;
                        _log.Debug("GetCmData D2TouchMatrixStatus=[" + enabled + "]");
                        break;
                    case 3:
                        dto.D3TouchMatrixStatus = enabled;
                        _log.Debug("GetCmData D3TouchMatrixStatus=[" + enabled + "]");
                        break;
                }

                // The status is stored before this check, so the dto shows "Unknown" and the raw
                // command output also becomes an error.
                if (enabled == "Unknown")
                {
                    throw new ApplicationException("Unknown: " + result);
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

        /// <summary>
        /// Runs GetCmData on a thread-pool thread; since GetCmData catches its own exceptions, the
        /// task completes normally, and the SSH steps of concurrent calls still wait on _locker.
        /// </summary>
        public static System.Threading.Tasks.Task GetCmDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                GetCmData(dto, component);
            });
        }

        /// <summary>
        /// Returns true or false only for recognised output; dev mode, config errors, SSH failures
        /// and unrecognised output all return null.
        /// </summary>
        public static bool? IsTouchMatrixEnabled(int number)
        {
            try
            {
                LogicalThreadContext.Properties["componentContext"] = TouchMatrixCategory;
                var config = GetTouchMatrixConfig(number);
                if (Program.Config.DevMode)
                {
                    throw new ApplicationException("Dev mode");
                }
                var result = ExecuteCmd(config, Program.Config.TouchMatrixStatus);
                if (result.Contains(EnabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (result.Contains(DisabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                _log.Error("GetTouchMatrixStatus - error: " + e.Message);
                return null;
            }
            finally
            {
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }

        /// <summary>
        /// Returns null on success and an error message otherwise; the same message is added to
        /// eventDto when one is given and dev mode is off.
        /// </summary>
        public static string SetEnabled(int number, bool enabled, CmAllDataDto eventDto = null)
        {
            try
            {
                LogicalThreadContext.Properties["componentContext"] = TouchMatrixCategory;
                _log.Debug($"SetEnabled = {enabled}");
                var config = GetTouchMatrixConfig(number);
                if (Program.Config.DevMode)
                {
                    throw new ApplicationException("Dev mode");
                }
                var cmd = enabled ? Program.Config.TouchMatrixEnable : Program.Config.TouchMatrixDisable;
                var result = ExecuteCmd(config, cmd);
                // The output must report exactly one device changed, so for example "0 device(s)
                // enabled" is treated as a failure.
                if (enabled && !result.Contains("1 device(s) enabled", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApplicationException("unexpected result - " + result);
                }
                else if (!enabled && !result.Contains("1 device(s) disabled", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApplicationException("unexpected result - " + result);
                }
                return null;
            }
            catch (Exception e)
            {
                // ApplicationExceptions are logged without the exception object because their
                // message already carries the cause; other exceptions keep their stack trace.
                _log.Error("SetEnabled - error: " + e.Message, e is ApplicationException ? null : e);
                if (!Program.Config.DevMode && eventDto != null)
                {
                    eventDto.AddError($"Touch matrix enable({enabled}) - {e.Message}");
                }
                return $"Touch matrix enable({enabled}) - {e.Message}";
            }
            finally
            {
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }

        /// <summary>
        /// Throws ApplicationException when no config is found or its Ip is empty, and the callers'
        /// catch blocks turn this into a logged error.
        /// </summary>
        private static AppConfig.TouchMatrixConfig GetTouchMatrixConfig(int number)
        {
            var config = Program.Config.GetTouchMatrixConfig(number);
            if (string.IsNullOrEmpty(config?.Ip))
            {
                throw new ApplicationException("TouchMatrix.Ip not configured");
            }
            return config;
        }

        private static string ExecuteCmd(AppConfig.TouchMatrixConfig touchMatrixConfig, string cmd)
        {
            var ip = touchMatrixConfig.Ip;
            var port = Program.Config.TouchMatrixPort;
            var username = Program.Config.TouchMatrixUsername;
            var password = Program.Config.TouchMatrixPassword;
            // Logs only the password length, never the password itself.
            _log.Debug($"ExecuteCmd ip=[{ip}] port=[{port}] username=[{username}] password length=[{password?.Length}] SshCmdTimeoutSeconds=[{Program.Config.SshCmdTimeoutSeconds}]: {cmd}");

            try
            {
                if (string.IsNullOrEmpty(ip))
                {
                    throw new ApplicationException("Ip not configured");
                }
                // The lock is held through connect, execute and disconnect, so one slow host
                // delays every other touch matrix call; only the command step has a configurable
                // timeout here.
                lock (_locker)
                {
                    using (var client = new SshClient(ip, port, username, password))
                    {
                        client.Connect();
                        _log.Debug($"SshClient connected");
                        try
                        {
                            var sc = client.CreateCommand(cmd);
                            // When the setting is null, the library's default command timeout is
                            // left in place.
                            if (Program.Config.SshCmdTimeoutSeconds != null)
                            {
                                sc.CommandTimeout = TimeSpan.FromSeconds((double)Program.Config.SshCmdTimeoutSeconds);
                            }
                            // Execute returns standard output only; standard error is read
                            // afterwards and only logged, and the exit status is only logged, so a
                            // non-zero exit does not fail the call.
                            var result = sc.Execute();
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(sc.ExtendedOutputStream))
                            {
                                var extendOutput = reader.ReadToEnd();
                                if (!string.IsNullOrEmpty(extendOutput))
                                {
                                    _log.Warn("ExecuteCmd [" + cmd + "] ExtendedOutputStream: " + extendOutput);
                                }
                            }
                            _log.Debug($"ExecuteCmd [{cmd}] ExitStatus: [{sc.ExitStatus}] result: {result}");
                            // On the exception paths the using block still disposes the client.
                            client.Disconnect();
                            return result;
                        }
                        catch (SshOperationTimeoutException te)
                        {
                            _log.Error("ExecuteCmd [" + cmd + "] timeout: " + te.Message);
                            // Wrapping in ApplicationException lets the outer catch skip logging
                            // it again, and callers log it without a stack trace.
                            throw new ApplicationException("Executing ssh command timeout: " + te.Message);
                        }
                        catch (Exception e)
                        {
                            _log.Error("ExecuteCmd [" + cmd + "] error: "+ e.Message, e);
                            throw new ApplicationException("Executing ssh command error: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors thrown outside the inner try, such as a failed Connect, reach here
                // unwrapped and are logged with their stack trace; the bare throw keeps the
                // original exception type for the caller.
                if (!(e is ApplicationException))
                {
                    _log.Error("ExecuteCmd exception: " + e.Message, e);
                }
                throw;
            }
        }
    }
}
