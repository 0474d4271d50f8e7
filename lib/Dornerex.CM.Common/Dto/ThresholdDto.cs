namespace Dornerex.CM.Common.Dto
{
    /// <summary>
    /// Threshold of a CmAllDataDto value
    /// </summary>
    public class ThresholdDto
    {
        /// <summary>
        /// Alert key: the name of the CmAllDataDto property it watches
        /// </summary>
        public string Key { get; set; }
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
    }

    /// <summary>
    /// A value that broke its threshold
    /// </summary>
    public class ThresholdValueViolationDto
    {
        public ThresholdDto Threshold { get; set; }
        public decimal? Value { get; set; }
    }
}
