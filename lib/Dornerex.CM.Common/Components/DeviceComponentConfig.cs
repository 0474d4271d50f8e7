namespace Dornerex.CM.Common.Components
{
    /// <summary>
    /// A component of the device, bound from the AppConfig:Components list
    /// </summary>
    public class DeviceComponentConfig
    {
        /// <summary>
        /// Component type, a name of ComponentType
        /// </summary>
        public string Key { get; set; }
        public string Category { get; set; }
        public int Number { get; set; }
        /// <summary>
        /// Display: number of its TouchMatrix component
        /// </summary>
        public int? TouchMatrix { get; set; }
        /// <summary>
        /// Display: number of the YoctoLightV3 ambient light sensor it uses
        /// </summary>
        public int? Als { get; set; }
        /// <summary>
        /// Yocto5Buttons: logical name of the Yoctopuce function
        /// </summary>
        public string LogicalName { get; set; }
    }
}
