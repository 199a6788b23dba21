/*
 * Plain data holders pairing an IP and MAC address, the second adding a message and numeric code.
 */
namespace Swift.ApiSchema
{
    public class DeviceAddress
    {
        public string? ipAddress {get; set;}
        public string? macAddress {get; set;}
    }

    public class ResultSchema
    {
        public string? ipAddress {get; set;}
        public string? macAddress {get; set;}
        public string? message {get; set;}
        /// <summary>
        /// Non-nullable, so it reads 0 when never set.
        /// </summary>
        public int code {get; set;}
    }
}
