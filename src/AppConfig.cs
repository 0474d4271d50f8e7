/*
 * Holds the settings bound from the "AppConfig" configuration section, plus lookup helpers that
 * turn a component or its number into that device's settings. The per-device dictionaries are
 * keyed by the number's decimal string, so number 3 looks up key "3", and each helper builds that
 * key with string interpolation and throws when the entry is missing. Display and component
 * lookups throw BadRequestException, while the other device lookups throw ApplicationException.
 * GetComponentConfig and GetHikVisionCameraComponents scan the Components list instead of a
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Base;
using Dornerex.CM.Common.Components;

namespace App
{
    public class AppConfig
    {
        public string DeviceId { get; set; }
        public string DeviceType { get; set; }
        public string ConnectionString { get; set; }

        /// <summary>
        /// Initializers act as defaults: configuration binding only overwrites properties whose
        /// keys appear in the section, so an absent key keeps the value set here.
        /// </summary>
        public int MaxMsgSendIntervalSec { get; set; } = 300; // 5 min
        public int MaxMsgSendCountPerInterval { get; set; } = 5;
        /// <summary>
        /// No default, so an absent key leaves 0; Program.Main rejects values below 10 in local
        /// mode and below 30 otherwise, so this key must be set for startup to succeed.
        /// </summary>
        public int SendIntervalSec { get; set; }
        public int ExecLoopSleepSec { get; set; }

        public bool DebugMode { get; set; }
        public string DebugFolder { get; set; }

        public bool DevMode { get; set; }
        public bool LocalMode { get; set; }
        public string LocalStoreFilePath { get; set; } = "localstore.json";

        public bool ShowDevApi { get; set; }
        public bool EnableSwaggerUI { get; set; } = true;

        public bool EnableApiKeyAuthorization { get; set; } = true;
        /// <summary>
        /// Starts as an empty set rather than null, so the property is usable even when the section
        /// lists no keys.
        /// </summary>
        public HashSet<string> ApiKeys { get; set; } = new HashSet<string>();

        public bool EnableCors { get; set; }

        public class ClientUpdateConfig
        {
            public string ExePath { get; set; }
            public int UpdateTimeoutSeconds { get; set; } = 1800;
        }
        /// <summary>
        /// Stays null when the section is absent; StartClientUpdate reads ExePath through ?. so
        /// that case ends in its "not configured" error instead of a null dereference.
        /// </summary>
        public ClientUpdateConfig ClientUpdate { get; set; }

        public int DisplayReadTimeout { get; set; } = 1000;
        public int DisplayWriteTimeout { get; set; } = 1000;
        public int DisplayWriteRetryCnt { get; set; } = 3;
        public int DisplayWriteRetryTimeout { get; set; } = 2000;
        public int DisplayBaudRate { get; set; } = 2400;
        public int DisplayDataBits { get; set; } = 8;
        public int DisplayStopBits { get; set; } = 1;
        public int DisplayGetCmDataRetryCnt { get; set; } = 5;
        public int DisplayGetCmDataRetrySleep { get; set; } = 1000;
        public class DisplayConfig
        {
            public string PortName { get; set; }
            public string OutOfOrderDisplaySource { get; set; }
            public string NormalDisplaySource { get; set; }
        }
        /// <summary>
        /// Keyed by the display number as a decimal string, e.g. "1" for display 1, matching the
        /// key GetDisplayConfig builds.
        /// </summary>
        public Dictionary<string, DisplayConfig> Display { get; set; }

        public int DisplayParity { get; set; } // Default 0

        public class YoctoLightV3Config
        {
            public string Url { get; set; }
            public string Id { get; set; }
        }
        public Dictionary<string, YoctoLightV3Config> YoctoLightV3 { get; set; }

        public class TouchMatrixConfig 
        {
            public string Ip { get; set; }
        }
        public Dictionary<string, TouchMatrixConfig> TouchMatrix { get; set; }
        public int TouchMatrixPort { get; set; }
        public string TouchMatrixUsername { get; set; }
        public string TouchMatrixPassword { get; set; }
        public string TouchMatrixStatus { get; set; }
        public string TouchMatrixEnable { get; set; }
        public string TouchMatrixDisable { get; set; }

        public string EcuPortName { get; set; }
        public int EcuReadTimeout { get; set; } = 1000; //ReadTimeout ecu

        public string YoctoButtonUrl { get; set; }
        public string YoctoButtonId { get; set; }

        public class NetworkSwitchConfig 
        {
            public string Ip { get; set; }
            public int Port { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }
        public Dictionary<string, NetworkSwitchConfig> NetworkSwitch { get; set; }

        public class NetworkRelayConfig 
        {
            public string StatusUrl { get; set; }
        }
        public Dictionary<string, NetworkRelayConfig> NetworkRelay { get; set; }

        public int NetworkRelayTimeoutSec { get; set; } = 30; //default seconds

        public class NetworkRouterWithRelayConfig
        {
            public string GetStatusUrl { get; set; }
            public string SetStatusUrl { get; set; }
            public string ResetStatusUrl { get; set; }
            public string JsonRpcUrl { get; set; }
        }
        public Dictionary<string, NetworkRouterWithRelayConfig> NetworkRouterWithRelay { get; set; }

        public string NetworkRouterWithRelayAuthCmd { get; set; }

        public string NetworkRouterWithRelayResetCmd { get; set; }

        public class CameraConfig
        {
            public string CameraIp { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string CallbackIp { get; set; }
            public int CallbackPort { get; set; }
            public bool LogCallback { get; set; }
        }

        public Dictionary<string, CameraConfig> Camera { get; set; }

        public string UpsUsername { get; set; }
        public string UpsPassword { get; set; }
        public string UpsAuthUrl { get; set; }
        public string UpsStatusUrl { get; set; }
        public string UpsOutputUrl { get; set; }
        public string UpsPowerBankUrl { get; set; }
        public string UpsPowerService { get; set; }
        public string UpsGroup1SupplierName { get; set; }
        public string UpsGroup2SupplierName { get; set; }

        /// <summary>
        /// Nullable with a default of 60, so configuration can clear it explicitly while an absent
        /// key still gives 60.
        /// </summary>
        public int? SshCmdTimeoutSeconds { get; set; } = 60;

        public string Holidays { get; set; }

        /// <summary>
        /// Starts empty so the LINQ scans in GetComponentConfig and GetHikVisionCameraComponents
        /// have a list to run over when no components are configured.
        /// </summary>
        public List<DeviceComponentConfig> Components { get; set; } = new List<DeviceComponentConfig>();

        public class AppConfigDisplayCmd
        {
            public string HexCmd { get; set; }
            public int ReadBytes { get; set; }
            public int Sleep { get; set; }
            /// <summary>
            /// Defaults to true, so a command entry that omits this key still has it enabled.
            /// </summary>
            public bool ReadAcknowledge { get; set; } = true;
            public string Description { get; set; }
        }
        public List<AppConfigDisplayCmd> ExecOutOfOrderDisplayCommand { get; set; }
        public List<AppConfigDisplayCmd> ExecNormalStatusDisplayCommand { get; set; }

        public DisplayConfig GetDisplayConfig(DeviceComponentConfig component)
        {
            // Forwards the component's Number, so the number checks and error messages below apply
            // unchanged.
            return GetDisplayConfig(component.Number);
        }

        /// <summary>
        /// Checks run in order: null gives "Display number is null", values below 1 give "Invalid
        /// display number 0" for 0, and a valid number with no entry, e.g. 2 when only "1" is
        /// configured, gives "Display 2 not configured"; all three throw BadRequestException.
        /// </summary>
        public DisplayConfig GetDisplayConfig(int? number)
        {
            if (number == null)
            {
                throw new BadRequestException($"Display number is null");
            }
            if (number < 1)
            {
                throw new BadRequestException($"Invalid display number {number}");
            }
            if (!Display.TryGetValue($"{number}", out DisplayConfig displayConfig))
            {
                throw new BadRequestException($"Display {number} not configured");
            }
            return displayConfig;
        }

        public YoctoLightV3Config GetYoctoLightV3Config(DeviceComponentConfig component)
        {
            // Unlike the display lookup there is no range check; any number without a matching key
            // throws ApplicationException naming it.
            if (!YoctoLightV3.TryGetValue($"{component.Number}", out YoctoLightV3Config yoctoLightV3Config))
            {
                throw new ApplicationException($"YoctoLightV3 {component.Number} not configured");
            }
            return yoctoLightV3Config;
        }

        public List<DeviceComponentConfig> GetHikVisionCameraComponents()
        {
            // Enum.TryParse is case-sensitive by default and non-matching keys are skipped rather
            // than thrown on; the result is a new list that may be empty.
            return Components.Where(i =>
            { return Enum.TryParse<ComponentType>(i.Key, out var type) && type == ComponentType.HikVisionCamera; }).ToList();
        }

        public NetworkRelayConfig GetNetworkRelayConfig(DeviceComponentConfig component)
        {
            return GetNetworkRelayConfig(component.Number);
        }

        public NetworkRelayConfig GetNetworkRelayConfig(int number)
        {
            // The key is the number's decimal string, so 4 must appear as "4" in configuration;
            // otherwise ApplicationException is thrown.
            if (!NetworkRelay.TryGetValue($"{number}", out NetworkRelayConfig networkRelayConfig))
            {
                throw new ApplicationException($"NetworkRelay {number} not configured");
            }
            return networkRelayConfig;
        }

        public NetworkRouterWithRelayConfig GetNetworkRouterWithRelayConfig(DeviceComponentConfig component)
        {
            return GetNetworkRouterWithRelayConfig(component.Number);
        }

        public NetworkRouterWithRelayConfig GetNetworkRouterWithRelayConfig(int number)
        {
            if (!NetworkRouterWithRelay.TryGetValue($"{number}", out NetworkRouterWithRelayConfig networkRouterWithRelayConfig))
            {
                throw new ApplicationException($"NetworkRouterWithRelay {number} not configured");
            }
            return networkRouterWithRelayConfig;
        }

        public CameraConfig GetCameraConfig(DeviceComponentConfig component)
        {
            return GetCameraConfig(component.Number);
        }

        public CameraConfig GetCameraConfig(int number)
        {
            // A missing Camera section and a missing entry both end in the same "not configured"
            // ApplicationException.
            if (Camera == null || !Camera.TryGetValue($"{number}", out CameraConfig cameraConfig))
            {
                throw new ApplicationException($"Camera {number} not configured");
            }
            return cameraConfig;
        }

        public TouchMatrixConfig GetTouchMatrixConfig(int number)
        {
            // Same pattern as the camera lookup: a null dictionary is treated as "not configured".
            if (TouchMatrix == null || !TouchMatrix.TryGetValue($"{number}", out TouchMatrixConfig touchMatrixConfig))
            {
                throw new ApplicationException($"TouchMatrix {number} not configured");
            }
            return touchMatrixConfig;
        }

        /// <summary>
        /// Number null returns the first component of the category; a non-null number must be
        /// positive and match exactly. Category comparison uses ==, so it is ordinal and
        /// case-sensitive. With duplicates, FirstOrDefault makes the earliest in list order win.
        /// Example: ("Display", 0) throws "Invalid Display number 0"; ("Display", 2) with no such
        /// entry throws "Display number 2 not configured".
        /// </summary>
        public DeviceComponentConfig GetComponentConfig(string category, int? number = null)
        {
            if (number != null && number <= 0)
            {
                throw new BadRequestException($"Invalid {category} number {number}");
            }
            var component = Components.Where(i =>
            {
                return i.Category == category && (number == null || i.Number == number);
            }).FirstOrDefault();
            if (component == null)
            {
                if (number == null)
                {
                    throw new BadRequestException($"{category} not configured");
                }
                else
                {
                    throw new BadRequestException($"{category} number {number} not configured");
                }
            }
            return component;
        }

        public void ValidateComponentNumber(string category, int? number = null)
        {
            // The result is discarded; the call exists only for the BadRequestException it throws
            // when the component is missing or the number is invalid.
            GetComponentConfig(category, number);
        }
    }
}
