/*
 * Checks thresholds against device reports. A threshold's Key names a CmAllDataDto property, found
 * through reflection and accepted only if its type is int, double or decimal or a nullable form of
 * one. ValidateThreshold rejects a threshold that could never be checked, and
 * GetThresholdViolations reads each watched value, converts it to decimal and reports those
 * outside the bounds.
 */
using System.Reflection;
using Dornerex.CM.Common.Dto;

namespace Dornerex.CM.Common.Services
{
    /// <summary>
    /// Threshold rules shared by the device client and the server
    /// </summary>
    public static class BaseThresholdService
    {
        /// <summary>
        /// The match is on the exact type, so a property of type float, long or bool? never counts
        /// as numeric.
        /// </summary>
        private static readonly Type[] NumericTypes = { typeof(int?), typeof(int), typeof(double?), typeof(double), typeof(decimal?), typeof(decimal) };

        /// <summary>
        /// Throws ApplicationException with the reason when the threshold can't be checked
        /// </summary>
        public static void ValidateThreshold(ThresholdDto threshold)
        {
            if (threshold == null)
            {
                throw new ApplicationException("Threshold is null");
            }
            if (string.IsNullOrEmpty(threshold.Key))
            {
                throw new ApplicationException("Key is missing");
            }
            if (GetNumericProperty(threshold.Key) == null)
            {
                throw new ApplicationException($"Key [{threshold.Key}] is not a numeric value of the device data");
            }
            if (threshold.MinValue == null && threshold.MaxValue == null)
            {
                throw new ApplicationException("MinValue and MaxValue are missing");
            }
            // The check is skipped when either bound is null, because the lifted comparison is
            // then false, so a threshold with only one bound passes.
            if (threshold.MinValue > threshold.MaxValue)
            {
                throw new ApplicationException($"MinValue [{threshold.MinValue}] is greater than MaxValue [{threshold.MaxValue}]");
            }
        }

        /// <summary>
        /// Returns a violation for each threshold whose value is below its MinValue or above its MaxValue
        /// </summary>
        public static List<ThresholdValueViolationDto> GetThresholdViolations(CmAllDataDto data, List<ThresholdDto> thresholds)
        {
            var violations = new List<ThresholdValueViolationDto>();
            // A null list gives an empty result instead of an exception.
            foreach (var threshold in thresholds ?? new List<ThresholdDto>())
            {
                var property = string.IsNullOrEmpty(threshold?.Key) ? null : GetNumericProperty(threshold.Key);
                var rawValue = property?.GetValue(data);
                // A null threshold, an empty, unknown or non-numeric key, and a value the report
                // left null are all skipped, so none of them yields a violation.
                if (rawValue == null)
                {
                    continue;
                }
                var value = Convert.ToDecimal(rawValue);
                // The bounds are inclusive, and a null bound makes its comparison false: with
                // MinValue 10 and MaxValue null, a value of 12 passes, 10 passes and 8 is a
                // violation.
                if (value < threshold.MinValue || value > threshold.MaxValue)
                {
                    violations.Add(new ThresholdValueViolationDto { Threshold = threshold, Value = value });
                }
            }
            return violations;
        }

        private static PropertyInfo GetNumericProperty(string key)
        {
            // The lookup is case-sensitive, so the key "eintaketemp" does not find EIntakeTemp.
            var property = typeof(CmAllDataDto).GetProperty(key);
            return property != null && NumericTypes.Contains(property.PropertyType) ? property : null;
        }
    }
}
