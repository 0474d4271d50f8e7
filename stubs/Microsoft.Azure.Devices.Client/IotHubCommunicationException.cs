// Replacement for the Azure IoT device SDK's IotHubCommunicationException (the SDK is not served here).
namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class IotHubCommunicationException : Exception
    {
        public IotHubCommunicationException(string message, bool isTransient, Exception innerException = null)
            : base(message, innerException)
        {
            IsTransient = isTransient;
        }

        public bool IsTransient { get; }
    }
}
