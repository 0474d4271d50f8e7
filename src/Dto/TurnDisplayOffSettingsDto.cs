/*
 * Carries from/to time-off strings for weekdays, weekends and holidays, the same six properties
 * DeviceLocalSettingsDto holds, with no format checks.
 */
namespace App.Dto
{
    public class TurnDisplayOffSettingsDto
    {
        public string? WdTimeOffFrom { get; set; }

        public string? WdTimeOffTo { get; set; }

        public string? WkndTimeOffFrom { get; set; }

        public string? WkndTimeOffTo { get; set; }

        public string? HolTimeOffFrom { get; set; }

        public string? HolTimeOffTo { get; set; }
    }
}
