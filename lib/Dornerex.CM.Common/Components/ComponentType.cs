/*
 * Names the kinds of component a device can hold, such as displays, an ECU, a UPS, relays, a
 * camera and sensors.
 */
namespace Dornerex.CM.Common.Components
{
    /// <summary>
    /// Component keys
    /// </summary>
    public enum ComponentType
    {
        Display,
        Ecu,
        Ups,
        TouchMatrix,
        NetworkRelay,
        NetworkRouterWithRelay,
        HikVisionCamera,
        YoctoLightV3,
        YoctoLiquidSensor,
        Yocto5Buttons
    }
}
