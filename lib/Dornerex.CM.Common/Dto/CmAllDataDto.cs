/*
 * Holds one device report as flat nullable properties grouped by prefix (D, D2, D3, E, U, R, R2,
 * Rt, Rt2, C, C2, Yocto), so a value nobody filled in stays null rather than looking like a
 * reading of zero. BaseThresholdService looks up the numeric properties (int?, double?, decimal?)
 * by their exact names through reflection, so renaming one, or changing its type to a non-numeric
 * one, silently breaks every threshold whose Key names it. Errors gathers problem texts through
 * AddError, which locks so that several threads filling one report can add errors together.
 */
namespace Dornerex.CM.Common.Dto
{
    /// <summary>
    /// Device report: data of all components, sent as telemetry
    /// </summary>
    public class CmAllDataDto
    {
        /// <summary>
        /// The lock object is private, so no outside code can take the same lock; it guards only
        /// AddError, and assigning Errors through its public setter bypasses it.
        /// </summary>
        private readonly object _errorsLocker = new object();

        public string IotDeviceId { get; set; }
        public int? StatusId { get; set; }

        /// <summary>
        /// An int? value like this one can be named as a ThresholdDto Key; it is converted to
        /// decimal when it is checked.
        /// </summary>
        public int? DBrightness { get; set; }
        public int? DBacklightLevel { get; set; }
        public decimal? DGammaValue { get; set; }
        public int? DRedColorBalance { get; set; }
        public int? DGreenColorBalance { get; set; }
        public int? DBlueColorBalance { get; set; }
        public string DFirmware { get; set; }
        public string DSource { get; set; }
        /// <summary>
        /// String properties such as this one can't be threshold keys, because the threshold rules
        /// accept only int, double and decimal property types.
        /// </summary>
        public string DTouchMatrixStatus { get; set; }
        public int? DAmbientLight { get; set; }
        public int? DMinAmbientLight { get; set; }
        public int? DMaxAmbientLight { get; set; }
        public int? DMinBacklight { get; set; }
        public int? DMaxBacklight { get; set; }
        /// <summary>
        /// A bool? is not among the numeric types either, so no threshold can watch this value.
        /// </summary>
        public bool? DBacklightAutomaticStatus { get; set; }

        public int? D2Brightness { get; set; }
        public int? D2BacklightLevel { get; set; }
        public decimal? D2GammaValue { get; set; }
        public int? D2RedColorBalance { get; set; }
        public int? D2GreenColorBalance { get; set; }
        public int? D2BlueColorBalance { get; set; }
        public string D2Firmware { get; set; }
        public string D2Source { get; set; }
        public string D2TouchMatrixStatus { get; set; }
        public int? D2AmbientLight { get; set; }
        public int? D2MinAmbientLight { get; set; }
        public int? D2MaxAmbientLight { get; set; }
        public int? D2MinBacklight { get; set; }
        public int? D2MaxBacklight { get; set; }
        public bool? D2BacklightAutomaticStatus { get; set; }

        public int? D3Brightness { get; set; }
        public int? D3BacklightLevel { get; set; }
        public decimal? D3GammaValue { get; set; }
        public int? D3RedColorBalance { get; set; }
        public int? D3GreenColorBalance { get; set; }
        public int? D3BlueColorBalance { get; set; }
        public string D3Firmware { get; set; }
        public string D3Source { get; set; }
        public string D3TouchMatrixStatus { get; set; }
        public int? D3AmbientLight { get; set; }
        public int? D3MinAmbientLight { get; set; }
        public int? D3MaxAmbientLight { get; set; }
        public int? D3MinBacklight { get; set; }
        public int? D3MaxBacklight { get; set; }
        public bool? D3BacklightAutomaticStatus { get; set; }

        public int? EFan1Speed { get; set; }
        public int? EFan1Target { get; set; }
        public int? EFan2Speed { get; set; }
        public int? EFan2Target { get; set; }
        public int? EFan3Speed { get; set; }
        public int? EFan3Target { get; set; }
        public int? EFan4Speed { get; set; }
        public int? EFan4Target { get; set; }
        /// <summary>
        /// Double values are converted to decimal when checked, so a threshold on 21.5 compares
        /// against 21.5m.
        /// </summary>
        public double? EInternalTemp { get; set; }
        public double? EIntakeTemp { get; set; }
        public string EAirFilters { get; set; }
        public string EEnclosureStatus { get; set; }
        public string ETempProtection { get; set; }
        public string EHaterStatus { get; set; }
        public int? EUptime { get; set; }
        public int? EHumidity { get; set; }

        public string UStatus { get; set; }
        public int? UOuputPower { get; set; }
        public int? UInputVoltage { get; set; }
        public string UBatteryStatus { get; set; }
        public int? UBatteryRemaining { get; set; }

        /// <summary>
        /// These relay statuses are text, so thresholds can't watch them.
        /// </summary>
        public string RReley1Status { get; set; }
        public string RReley2Status { get; set; }
        public string R2Reley1Status { get; set; }
        public string R2Reley2Status { get; set; }
        public string RtRelayStatus { get; set; }
        public string Rt2RelayStatus { get; set; }

        public string CStatus { get; set; }
        public int? CLineCrossingCnt1 { get; set; }
        public int? CLineCrossingCnt2 { get; set; }
        public int? CLineCrossingCnt3 { get; set; }
        public int? CLineCrossingCnt4 { get; set; }
        public string C2Status { get; set; }
        public int? C2LineCrossingCnt1 { get; set; }
        public int? C2LineCrossingCnt2 { get; set; }
        public int? C2LineCrossingCnt3 { get; set; }
        public int? C2LineCrossingCnt4 { get; set; }

        /// <summary>
        /// The Yocto values are int?, so each of them can be watched by a threshold.
        /// </summary>
        public int? Yocto1 { get; set; }
        public int? Yocto2 { get; set; }
        public int? Yocto3 { get; set; }
        public int? Yocto4 { get; set; }
        public int? Yocto5 { get; set; }

        /// <summary>
        /// Errors stays null until the first AddError, so a report without errors carries null
        /// rather than an empty list.
        /// </summary>
        public List<string> Errors { get; set; }

        /// <summary>
        /// Appends the error under the lock, creating the list on the first call; duplicates are
        /// kept in the order they were added.
        /// </summary>
        public void AddError(string error)
        {
            lock (_errorsLocker)
            {
                // The null check and the creation must happen under one lock: otherwise two
                // callers could both see null, each create a list, and the error added to the list
                // that is overwritten would be lost.
                if (Errors == null)
                {
                    Errors = new List<string>();
                }
                Errors.Add(error);
            }
        }
    }
}
