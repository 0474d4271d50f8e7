/*
 * Holds a device's local settings: per-display backlight and ambient-light values keyed by display
 * number, plus from/to time-off strings for weekdays, weekends and holidays. The helper methods
 * read and write the Displays dictionary, so callers need not check for missing entries
 * themselves.
 */
using System.Collections.Generic;

namespace App.Dto
{
    /// <summary>
    /// Modelo del Json usado por la API local del device
    /// </summary>
    public class DeviceLocalSettingsDto
    {
        public class DisplaySettingsDto
        {
            public int Number { get; set; }

            public int? BacklightLevel { get; set; }
            public int? DMinAmbientLight { get; set; }
            public int? DMaxAmbientLight { get; set; }
            public int? DMinBacklight { get; set; }
            public int? DMaxBacklight { get; set; }
            public bool? DBacklightAutomaticStatus { get; set; }
        }

        /// <summary>
        /// Starts empty rather than null. When the helpers create an entry, they set its Number to
        /// the key it is stored under.
        /// </summary>
        public Dictionary<int, DisplaySettingsDto> Displays { get; set; } = new Dictionary<int, DisplaySettingsDto>();

        /// <summary>
        /// For an unknown number this returns a new object that is not added to Displays, so
        /// changes made to it are lost. SetDisplayBacklightLevel is the helper that creates a
        /// stored entry.
        /// </summary>
        public DisplaySettingsDto GetDisplaySettings(int displayNumber)
        {
            if (!Displays.TryGetValue(displayNumber, out var display))
                return new DisplaySettingsDto() { Number = displayNumber };

            return display;
        }

        /// <summary>
        /// Returns null both when the display is absent and when its level is unset.
        /// </summary>
        public int? GetDisplayBacklightLevel(int displayNumber)
        {
            if (!Displays.TryGetValue(displayNumber, out var display))
                return default;

            return display.BacklightLevel;
        }

        /// <summary>
        /// Creates and stores an entry on the first write. For example, setting display 2 to 80 on
        /// an empty dictionary leaves Displays[2] with Number 2 and BacklightLevel 80. Passing null
        /// clears the level but keeps the entry.
        /// </summary>
        public void SetDisplayBacklightLevel(int displayNumber, int? backlightLevel)
        {            
            if (!Displays.TryGetValue(displayNumber, out var display))
            {
                display = new DisplaySettingsDto() { Number = displayNumber };
                Displays[displayNumber] = display;
            }
            display.BacklightLevel = backlightLevel;
        }

        public string? WdTimeOffFrom { get; set; }

        public string? WdTimeOffTo { get; set; }

        public string? WkndTimeOffFrom { get; set; }

        public string? WkndTimeOffTo { get; set; }

        public string? HolTimeOffFrom { get; set; }

        public string? HolTimeOffTo { get; set; }
    }
}
