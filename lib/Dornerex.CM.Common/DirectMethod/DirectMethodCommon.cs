/*
 * Collects the direct method names as values of the nested DirectMethod enum, together with the
 * payload shapes of two of them. SetNetworkRelayOnOffDto and ResetNetworkRelayDto both name a
 * relay by Number and Port, and the first adds On, the state to set.
 */
namespace Dornerex.CM.Common.DirectMethod
{
    /// <summary>
    /// Direct methods sent by the IoT Hub and their data
    /// </summary>
    public class DirectMethodCommon
    {
        public enum DirectMethod
        {
            Network1RouterWithRelayOff,
            Network1RouterWithRelayOn,
            Network2RouterWithRelayOff,
            Network2RouterWithRelayOn,
            Network1CommBtn,
            Network2CommBtn,
            UpsShutdown,
            UpsRelayG1,
            UpsRelayG2,
            NetworkSwitch1Reset,
            NetworkSwitch2Reset,
            DisplaySettings,
            DisplayAmbientSensorSettings,
            DisplayTurnDisplayOffSettings,
            SetNetworkRouterWithRelayOnOff,
            ResetNetworkRouterWithRelay,
            ResetNetworkRouterWithRelayPort,
            SetNetworkRelayOnOff,
            ResetNetworkRelay,
            SetDeviceStatus,
            SetThresholds,
            ClientUpdate
        }

        /// <summary>
        /// Number and Port pick the relay and its port; On is true to switch that port on and false
        /// to switch it off.
        /// </summary>
        public class SetNetworkRelayOnOffDto
        {
            public int Number { get; set; }
            public int Port { get; set; }
            public bool On { get; set; }
        }

        public class ResetNetworkRelayDto
        {
            public int Number { get; set; }
            public int Port { get; set; }
        }
    }
}
