/*
 * Reads Yoctopuce sensors through YAPI and copies their values into a shared CmAllDataDto. Each
 * reader checks configuration, takes the lock from GetHubLock, and registers the hub URL. It then
 * looks up the device, requires it to be online, stores the reading, and unregisters the hub in a
 * finally block. Failures are logged, and unless DevMode is on they are added to the dto as
 * errors, so callers get partial data plus error text instead of an exception. The Async variants
 * run the same work on the thread pool, and the shared lock makes their hub access happen one at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App;
using App.Base;
using Dornerex.CM.Common.Components;
using Dornerex.CM.Common.Dto;
using log4net;

namespace App.Services.DeviceComp
{
    internal class YoctoService
    {
        private static readonly ILog _log = LogManager.GetLogger("Yocto");
        /// <summary>
        /// GetHubLock returns this one object for every URL, so all three readers in this class
        /// serialize. No reader can unregister a hub while another is between its RegisterHub and
        /// UnregisterHub calls.
        /// </summary>
        private static readonly object _locker = new object();
        private static readonly ConcurrentDictionary<string, object> _hubLocker = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Stores the humidity reading of the button configured as YoctoButtonId in dto.EHumidity.
        /// </summary>
        public static void GetCmLiquidSensorData(CmAllDataDto dto, DeviceComponentConfig component)
        {
            try
            {
                // Tags the log lines written during this read with the component; the outer
                // finally clears it again.
                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                string errmsg = "";
                if (string.IsNullOrEmpty(Program.Config.YoctoButtonUrl))
                    throw new ApplicationException("YoctoButtonUrl not configured");
                // In dev mode this throw is caught below and only logged, because AddError is
                // skipped when DevMode is set, so no hardware is touched and no error reaches the
                // dto.
                if (Program.Config.DevMode)
                    throw new ApplicationException("Dev mode");

                lock (GetHubLock(Program.Config.YoctoButtonUrl))
                {
                    // errmsg is filled by RegisterHub through ref and is only meaningful when the
                    // call fails.
                    if (YAPI.RegisterHub(Program.Config.YoctoButtonUrl, ref errmsg) != YAPI.SUCCESS)
                        throw new ApplicationException($"RegisterHub [{Program.Config.YoctoButtonUrl}] error: {errmsg}");

                    // The try starts after a successful registration, so UnregisterHub runs only
                    // for a hub that was actually registered, even when the lookup below throws.
                    try
                    {
                        if (Program.Config.DebugMode)
                            _log.Debug($"YAPI.RegisterHub([{Program.Config.YoctoButtonUrl}])");

                        YAnButton button = YAnButton.FindAnButton(Program.Config.YoctoButtonId);
                        if (button == null)
                            throw new ApplicationException($"AnButton [{Program.Config.YoctoButtonId}] not found, check identification");
                        if (!button.isOnline())
                            throw new ApplicationException("AnButton not online, check USB cable");

                        // On any failure above, EHumidity keeps whatever value the dto already
                        // had.
                        dto.EHumidity = button.calibratedValue;
                        _log.Debug($"GetCmLiquidSensorData - EHumidity=[{dto.EHumidity}]");
                    }
                    finally
                    {
                        YAPI.UnregisterHub(Program.Config.YoctoButtonUrl);
                        if (Program.Config.DebugMode)
                            _log.Debug("YAPI.UnregisterHub([" + Program.Config.YoctoButtonUrl + "])");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("GetCmLiquidSensorData - error: " + ex.Message);
                // The error text is prefixed with the component key and number, so several failed
                // components can be told apart in the dto.
                if (!Program.Config.DevMode)
                    dto.AddError($"{component.Key} - {component.Number} - {ex.Message}");
            }
            finally
            {
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }

        /// <summary>
        /// Exceptions are handled inside GetCmLiquidSensorData, so awaiting this task normally
        /// reports failures through dto errors rather than a faulted task.
        /// </summary>
        public static Task GetCmLiquidSensorDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
        {
            return Task.Run(() => { GetCmLiquidSensorData(dto, component); });
        }


        /// <summary>
        /// Reads up to five buttons over a single hub registration, finding each by its configured
        /// LogicalName.
        /// </summary>
        public static void GetYocto5ButtonsData(CmAllDataDto dto, List<DeviceComponentConfig> components)
        {
            try
            {
                if (string.IsNullOrEmpty(Program.Config.YoctoButtonUrl))
                    throw new ApplicationException("YoctoButtonUrl not configured");
                if (Program.Config.DevMode)
                    throw new ApplicationException("Dev mode");

                lock (GetHubLock(Program.Config.YoctoButtonUrl))
                {
                    string errmsg = "";
                    if (YAPI.RegisterHub(Program.Config.YoctoButtonUrl, ref errmsg) != YAPI.SUCCESS)
                        throw new ApplicationException($"RegisterHub [{Program.Config.YoctoButtonUrl}] error: {errmsg}");
                    try
                    {
                        if (Program.Config.DebugMode)
                            _log.Debug("YAPI.RegisterHub([" + Program.Config.YoctoButtonUrl + "])");

                        // Each component has its own try, so one missing or offline button adds
                        // its own error and the loop continues with the rest.
                        for (int i = 0; i < components.Count; i++)
                        {
                            var component = components[i];
                            try
                            {
                                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                                if (string.IsNullOrEmpty(component.LogicalName))
                                    throw new ApplicationException($"Missing LogicalName component config");

                                YAnButton button = YAnButton.FindAnButton(component.LogicalName);
                                if (button == null)
                                    throw new ApplicationException($"AnButton [{component.LogicalName}] not found, check identification");
                                if (!button.isOnline())
                                    throw new ApplicationException("AnButton not online, check USB cable");

                                int value = button.calibratedValue;
                                // Numbers 1 to 5 map to Yocto1 to Yocto5. Any other number, for
                                // example 7, is still read and logged, but no dto field receives
                                // it.
                                switch (component.Number)
                                {
                                    case 1:
                                        dto.Yocto1 = value;
                                        break;
                                    case 2:
                                        dto.Yocto2 = value;
                                        break;
                                    case 3:
                                        dto.Yocto3 = value;
                                        break;
                                    case 4:
                                        dto.Yocto4 = value;
                                        break;
                                    case 5:
                                        dto.Yocto5 = value;
                                        break;
                                }
                                _log.Debug($"GetYoctoButtonValue - Yocto{component.Number}=[{value}]");
                            }
                            catch (Exception ex)
                            {
                                _log.Error("GetYoctoButtonValue - error: " + ex.Message);
                                if (!Program.Config.DevMode)
                                    dto.AddError($"{component.Key} - {component.Number} - {ex.Message}");
                            }
                            finally
                            {
                                LogicalThreadContext.Properties["componentContext"] = "";
                            }
                        }
                    }
                    finally
                    {
                        YAPI.UnregisterHub(Program.Config.YoctoButtonUrl);
                        if (Program.Config.DebugMode)
                            _log.Debug("YAPI.UnregisterHub([" + Program.Config.YoctoButtonUrl + "])");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the per-component loop land here, such as a missing URL or
                // a failed RegisterHub, and they produce one error for the whole group.
                _log.Error("GetYoctoButtonValue - error: " + ex.Message);
                if (!Program.Config.DevMode)
                    dto.AddError("GetYoctoButtonValue - error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs GetYocto5ButtonsData on the thread pool; with the shared lock it waits for any
        /// other hub read in progress.
        /// </summary>
        public static Task GetYocto5ButtonsDataAsync(CmAllDataDto dto, List<DeviceComponentConfig> components)
        {
            return Task.Run(() => { GetYocto5ButtonsData(dto, components); });
        }


        /// <summary>
        /// Reads one light sensor and copies the rounded value to every display whose Als setting
        /// names this sensor's number.
        /// </summary>
        public static void GetYoctoLightSensorData(CmAllDataDto dto, DeviceComponentConfig component)
        {
            // Declared outside the try so the catch can log it; it stays 0 when the failure
            // happens before the sensor is read.
            double rawval = 0;

            try
            {
                LogicalThreadContext.Properties["componentContext"] = $"{component.Key} - {component.Number}";

                string errmsg = "";
                // URL and sensor id come from a per-component configuration rather than the global
                // YoctoButtonUrl.
                var config = Program.Config.GetYoctoLightV3Config(component);
                if (string.IsNullOrEmpty(config.Url))
                    throw new ApplicationException("YoctoLight Url not configured");
                if (Program.Config.DevMode)
                    throw new ApplicationException("Dev mode");

                lock (GetHubLock(config.Url))
                {
                    if (YAPI.RegisterHub(config.Url, ref errmsg) != YAPI.SUCCESS)
                        throw new ApplicationException($"RegisterHub [{config.Url}] error: {errmsg}");

                    try
                    {
                        if (Program.Config.DebugMode)
                            _log.Debug($"YAPI.RegisterHub([{config.Url}])");

                        YLightSensor sensor = YLightSensor.FindLightSensor(config.Id);
                        if (sensor == null)
                            throw new ApplicationException($"Sensor [{config.Id}] not found, check identification");
                        if (!sensor.isOnline())
                            throw new ApplicationException("Sensor not online, check USB cable");

                        rawval = sensor.currentValue;

                        // Selects display components whose Als matches this sensor's Number, so
                        // one sensor can feed several displays.
                        var alsDisplays = Program.Config.Components.Where(i => i.Category == DisplayService.DisplayCategory && i.Als == component.Number).ToList();
                        if (alsDisplays == null || alsDisplays.Count == 0)
                        {
                            // Only logged, not added to the dto, so an unused ALS reading is not
                            // reported as a component error.
                            _log.Error($"No display configured to use ALS {component.Number}");
                        }
                        else
                        {
                            // Math.Round with no mode uses banker's rounding, for example 12.5
                            // becomes 12 and 13.5 becomes 14. A value outside the int range makes
                            // Convert.ToInt32 throw, which the catch below reports.
                            int ambientLight = Convert.ToInt32(Math.Round(rawval, 0));

                            for (int i = 0; i < alsDisplays.Count; i++)
                            {
                                var comp = alsDisplays[i];
                                // Display numbers 1 to 3 map to DAmbientLight, D2AmbientLight and
                                // D3AmbientLight; other display numbers are skipped without a log
                                // line.
                                switch (comp.Number)
                                {
                                    case 1:
                                        dto.DAmbientLight = ambientLight;
                                        _log.Debug($"GetCmAmbientSensorData - DAmbientLight=[{ambientLight}]");
                                        break;
                                    case 2:
                                        dto.D2AmbientLight = ambientLight;
                                        _log.Debug($"GetCmAmbientSensorData - D2AmbientLight=[{ambientLight}]");
                                        break;
                                    case 3:
                                        dto.D3AmbientLight = ambientLight;
                                        _log.Debug($"GetCmAmbientSensorData - D3AmbientLight=[{ambientLight}]");
                                        break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Unregistering inside the lock lets the next reader register the hub
                        // again from a clean state.
                        YAPI.UnregisterHub(config.Url);
                        if (Program.Config.DebugMode)
                            _log.Debug("YAPI.UnregisterHub([" + config.Url + "])");
                    }
                }
            }
            catch (Exception ex)
            {
                // Including the raw value helps tell a hardware failure from a conversion failure.
                _log.Error($"GetCmAmbientSensorData (raw value=[{rawval}]) - error: {ex.Message}");
                if (!Program.Config.DevMode)
                    dto.AddError($"{component.Key} - {component.Number} - {ex.Message}");
            }
            finally
            {
                LogicalThreadContext.Properties["componentContext"] = "";
            }
        }

        /// <summary>
        /// Runs GetYoctoLightSensorData on the thread pool and returns that task.
        /// </summary>
        public static Task GetYoctoLightSensorDataAsync(CmAllDataDto dto, DeviceComponentConfig component)
        {
            return Task.Run(() => { GetYoctoLightSensorData(dto, component); });
        }


        /// <summary>
        /// Ignores hubUrl and returns the shared _locker, so every caller gets the same lock
        /// whatever the URL.
        /// </summary>
        private static object GetHubLock(string hubUrl)
        {
            return _locker;
        }
    }
}
