/*
 * Holds one numbered display's backlight and ambient-light limits plus the automatic-backlight
 * flag, all non-nullable, so unset values read as zero or false.
 */
using Dornerex.CM.Common.Dto;

namespace App.Dto
{
    public class AmbientSensorSettingsDto
    {
        public int Number { get; set; }

        #region fields used on D
        public int DMinBacklight { get; set; }
        public int DMaxBacklight { get; set; }
        public int DMinAmbientLight { get; set; }
        public int DMaxAmbientLight { get; set; }
        #endregion

        #region fields used on C
        public bool DBacklightAutomaticStatus { get; set; }
        #endregion
    }
}
