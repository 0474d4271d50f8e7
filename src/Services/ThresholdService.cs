/*
 * Holds thresholds and active alert keys in static state that all callers share, guarded by one
 * lock. SetThresholds validates a whole list, persists it and swaps it in. GetThresholdViolations
 * loads thresholds from the local store on first use and delegates evaluation, returning an empty
 * list on failure. UpdateActiveAlerts reports only violations whose key is not yet active, while
 * ResetActiveAlerts replaces the active set with the current violation keys. Used together, each
 * alert is reported once and can fire again after it clears.
 */
using App.Base;
using Dornerex.CM.Common.Dto;
using Dornerex.CM.Common.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Services
{
    /// <summary>
    /// Sets thresholds and checks threshold violations
    /// </summary>
    public class ThresholdService
    {
        /// <summary>
        /// Current thresholds
        /// </summary>
        private static List<ThresholdDto> _thresholds = null;
        /// <summary>
        /// Active alert threshold keys
        /// </summary>
        private static HashSet<string> _activeAlerts = new HashSet<string>();
        /// <summary>
        /// Object locker
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// Set new thresholds
        /// </summary>
        /// <param name="thresholds"></param>
        public static void SetThresholds(List<ThresholdDto> thresholds)
        {
            // A null list is treated as empty, which clears all thresholds.
            if (thresholds == null)
            {
                thresholds = new List<ThresholdDto>();
            }
            // Validation runs before the lock, so one invalid entry rejects the whole list and
            // nothing is stored or swapped.
            foreach (var i in thresholds)
            {
                try
                {
                    BaseThresholdService.ValidateThreshold(i);
                }
                catch (Exception e)
                {
                    // Rethrown as a bad-request error carrying the offending threshold as JSON.
                    throw new BadRequestException($"Invalid threshold [{JsonConvert.SerializeObject(i)}] -> {e.Message}");
                }
            }
            lock (_locker)
            {
                // Persisting first means that if the store throws, the in-memory list stays
                // unchanged.
                LocalStoreService.SetThresholds(thresholds);
                _thresholds = thresholds;
            }
        }

        /// <summary>
        /// Returns current threshold violations. If device is offline, returns empty list
        /// </summary>
        /// <param name="data">Device data</param>
        /// <returns>threshold violation list (empty list if device is offline)</returns>
        public static List<ThresholdValueViolationDto> GetThresholdViolations(CmAllDataDto data)
        {
            List<ThresholdValueViolationDto> violations = null;
            try
            {
                lock (_locker)
                {
                    // Null means not loaded yet; if the store also yields null, loading is retried
                    // on the next call.
                    if (_thresholds == null)
                    {
                        _thresholds = LocalStoreService.GetLocalStore().Thresholds; // reload
                    }
                    // Evaluated inside the lock, so a concurrent SetThresholds cannot swap the
                    // list mid-evaluation.
                    violations = BaseThresholdService.GetThresholdViolations(data, _thresholds);
                }
            }
            catch (Exception e)
            {
                // ApplicationException is logged without its stack trace; other exceptions are
                // logged with it.
                _log.Error($"Error in GetThresholdViolations: {e.Message}", (e is ApplicationException ? null : e));
            }

            // Covers both a caught exception and a null result from the evaluation, so callers
            // never get null.
            if (violations == null)
            {
                violations = new List<ThresholdValueViolationDto>();
            }

            _log.Debug($"GetThresholdViolations returned: {JsonConvert.SerializeObject(violations)}");

            return violations;
        }

        /// <summary>
        /// Update active alerts
        /// </summary>
        /// <param name="currentViolations">Current violations</param>
        /// 
        /// <returns>New alerts</returns>
        public static List<ThresholdValueViolationDto> UpdateActiveAlerts(List<ThresholdValueViolationDto> currentViolations)
        {
            var result = new List<ThresholdValueViolationDto>();
            try
            {
                lock (_locker)
                {
                    // Duplicate keys in one call are reported once. For example, with active {A}
                    // and current [A, B, B], the result is [B].
                    foreach (var i in currentViolations)
                    {
                        if (!_activeAlerts.Contains(i.Threshold.Key))
                        {
                            _activeAlerts.Add(i.Threshold.Key);
                            result.Add(i);
                        }
                    }
                    if (result.Count > 0)
                    {
                        _log.Info($"UpdateActiveAlerts -> activeAlerts=[{string.Join(",", _activeAlerts)}] -> newViolations=" + JsonConvert.SerializeObject(result));
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, whatever was collected before the failure is returned.
                _log.Error($"UpdateActiveAlerts exception: {e.Message}", (e is ApplicationException ? null : e));
            }
            return result;
        }

        /// <summary>
        /// Reset active alerts that are not violated anymore
        /// </summary>
        /// <param name="currentViolations">Current violations</param>
        /// 
        public static void ResetActiveAlerts(List<ThresholdValueViolationDto> currentViolations)
        {
            try
            {
                lock (_locker)
                {
                    var prev = string.Join(",", _activeAlerts);
                    // Keys missing from the current violations are dropped. For example, active
                    // {A, B} with current [B] becomes {B}, so A alerts again when next violated.
                    // If the projection throws, the old set is kept.
                    _activeAlerts = currentViolations.Select(i => i.Threshold.Key).ToHashSet<string>();
                    var curr = string.Join(",", _activeAlerts);
                    // Logs only when the joined key list changed.
                    if (prev != curr) _log.Info($"ResetActiveAlerts -> activeAlerts=[{curr}]");
                }
            }
            catch (Exception e)
            {
                _log.Error($"ResetActiveAlerts exception: {e.Message}", (e is ApplicationException ? null : e));
            }
        }

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("Threshold");
    }

}
