/*
 * Carries the address, login, and local and remote paths that CopyPackageToDevice needs for one
 * upload.
 */
namespace Selmeria.Utility
{
    public class SCPParameter
    {
        public string? ipv6Address { get; set; }
        public string? ipAddress { get; set; }
        public int interfaceIndex { get; set; }
        public string? username { get; set; }
        public string? password { get; set; }
        public string? localFilePath { get; set; }
        public string? remoteFilePath { get; set; }
        public string? fileName { get; set; }
    }
}
