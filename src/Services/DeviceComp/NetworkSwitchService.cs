/*
 * Restarts one of two configured network switches by opening an SSH session and running "/system
 * reboot". The numbered entry points look up settings by the number as a string key and pass them
 * to the worker, which returns "OK" or throws an ApplicationException naming the switch.
 */
using Dornerex.CM.Common.Dto;
using log4net;
using log4net.Util;
using Renci.SshNet;

namespace App.Services.DeviceComp;

internal class NetworkSwitchService
{
    private static readonly ILog _log = LogManager.GetLogger("NetworkSwitch");

    public static string NetworkSwitch1Reset()
    {
        return NetworkSwitchReset(1);
    }

    public static string NetworkSwitch2Reset()
    {
        return NetworkSwitchReset(2);
    }

    private static string NetworkSwitchReset(int number)
    {
        // A null NetworkSwitch dictionary and a missing key both end here, e.g. number 2 with only
        // a "1" entry.
        if (Program.Config.NetworkSwitch == null ||
            !Program.Config.NetworkSwitch.TryGetValue(number.ToString(), out var networkSwitchConfig))
        {
            throw new ApplicationException($"Missing configuration for NetworkSwitch {number}");
        }

        return NetworkSwitchReset(networkSwitchConfig, number);
    }

    private static string NetworkSwitchReset(AppConfig.NetworkSwitchConfig config, int number)
    {
        _log.Debug($"NetworkSwitchReset ip=[{config.Ip}] port=[{config.Port}] username=[{config.Username}] password length=[{config.Password?.Length}]");

        try
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = $"NetworkSwitch {number}";

            if (string.IsNullOrEmpty(config.Ip))
                throw new ApplicationException("Ip not configured");

            using (SshClient client = new SshClient(config.Ip, config.Port, config.Username, config.Password))
            {
                client.Connect();

                _log.Debug($"SshClient connected");

                // Any exception from RunCommand is discarded and the command is logged as executed
                // either way, so the method still disconnects and returns "OK".
                try
                {
                    client.RunCommand($"/system reboot");
                }
                catch (Exception)
                {
                    // ignored
                }
                finally
                {
                    _log.Debug("Executed: /system reboot");
                }

                client.Disconnect();
            }

            return "OK";
        }
        catch (Exception ex)
        {
            // Failures such as "Ip not configured" or a failed Connect become "Network switch N
            // reset error: ..."; stack traces are logged only for types other than
            // ApplicationException.
            _log.Error($"NetworkSwitchReset error: {ex.Message}", ex is ApplicationException ? null : ex);

            throw new ApplicationException($"Network switch {number} reset error: {ex.Message}");
        }
        finally
        {
            // log4net log context
            LogicalThreadContext.Properties["componentContext"] = "";
        }
    }
}
