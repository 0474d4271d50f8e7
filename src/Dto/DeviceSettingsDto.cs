/*
 * Flat record of one device's reported status and settings, with enclosure, display, power supply,
 * relay and router readings in a single object. Every property is nullable, so a value that was
 * not supplied stays null and can be told apart from zero, false or an empty string.
 */
using System;
using System.Collections.Generic;

namespace App.Dto
{
    /// <summary>
    /// Modelo del Json usado por la API externa REST de cmdevices
    /// </summary>
    public class DeviceSettingsDto
    {
        /// <summary>
        /// There are three identifiers: a message id string, a numeric device id and a separate IoT
        /// device id string. None of them is required.
        /// </summary>
        public string? MsgId { get; set; }
        public int? DeviceId { get; set; }
        public string? IotDeviceId { get; set; }
        public int? StatusId { get; set; }
        public string? EHaterStatus { get; set; }
        public string? EAirFilters { get; set; }
        public string? EEnclosureStatus { get; set; }
        /// <summary>
        /// Fans one to four each have a speed and a target stored as separate properties rather
        /// than a collection, so adding a fan means adding a new pair of properties.
        /// </summary>
        public int? EFan1Speed { get; set; }
        public int? EFan1Target { get; set; }
        public int? EFan2Speed { get; set; }
        public int? EFan2Target { get; set; }
        public int? EFan3Speed { get; set; }
        public int? EFan3Target { get; set; }
        public int? EFan4Speed { get; set; }
        public int? EFan4Target { get; set; }
        public double? EInternalTemp { get; set; }
        public double? EIntakeTemp { get; set; }
        public string? EFirmwareVer { get; set; }
        public int? EHumidity { get; set; }
        public int? EUptime { get; set; }
        public string? ETempProtection { get; set; }
        public string? DDisplayStatus { get; set; }
        public string? DOutOfOrderStatus { get; set; }
        public string? DTouchScreenStatus { get; set; }
        public string? DSourceSearchStatus { get; set; }
        public string? DSource { get; set; }
        public int? DBrightness { get; set; }
        public int? DContrast { get; set; }
        public int? DBacklightLevel { get; set; }
        /// <summary>
        /// Gamma uses decimal, unlike the integer display adjustments around it, so fractional
        /// values keep their exact decimal digits.
        /// </summary>
        public decimal? DGammaValue { get; set; }
        public int? DRedColorBalance { get; set; }
        public int? DGreenColorBalance { get; set; }
        public int? DBlueColorBalance { get; set; }
        public int? DAmbientLight { get; set; }
        /// <summary>
        /// These four limits and DBacklightAutomaticStatus share names with fields in
        /// AmbientSensorSettingsDto and DeviceLocalSettingsDto.DisplaySettingsDto. Those types hold
        /// the same values as non-nullable and nullable fields respectively.
        /// </summary>
        public int? DMinAmbientLight { get; set; }
        public int? DMaxAmbientLight { get; set; }
        public int? DMinBacklight { get; set; }
        public int? DMaxBacklight { get; set; }
        public string? DTouchMatrixStatus { get; set; }
        public string? DFirmware { get; set; }
        public bool? DBacklightAutomaticStatus { get; set; }
        public string? UStatus { get; set; }
        public int? UInputVoltage { get; set; }
        public int? UOuputPower { get; set; }
        public string? UBatteryStatus { get; set; }
        public int? UBatteryRemaining { get; set; }
        public int? UChargingRemaining { get; set; }
        public int? UUptime { get; set; }
        /// <summary>
        /// The last-reboot and last-safe-off times are the only DateTime values here, which is why
        /// System is imported.
        /// </summary>
        public DateTime? ULastReboot { get; set; }
        public DateTime? ULastSafeOff { get; set; }
        public string? RReley1Status { get; set; }
        public string? RReley2Status { get; set; }
        public string? RtRouter1Status { get; set; }
        public string? RtRouter2Status { get; set; }
        public int? DisplayNumber { get; set; }
        /// <summary>
        /// Errors is nullable, so an absent list is null rather than empty, and callers must check
        /// for null before iterating.
        /// </summary>
        public List<string>? Errors { get; set; }

    }
}
