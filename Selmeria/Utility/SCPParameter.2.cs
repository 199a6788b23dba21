/*
 * Groups an IPv6 address, credentials, local and remote paths and a file name as strings, each
 * null until assigned.
 */
namespace Selmeria.Utility
{
    public class SCPParameter
    {
        public string ipv6Address { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string localFilePath { get; set; }
        public string remoteFilePath { get; set; }
        public string fileName { get; set; }

        public SCPParameter()
        { }
    }
}
