/*
 * Wrappers that return a licence text and a list of supported software versions, each under a data
 * property.
 */
namespace Selmeria.Utility
{
    public class EULA
    {
        public EULA() { }
        public string? eula { get; set; }
    }
    public class EULAData
    {
        public EULAData() { }
        public EULA? data { get; set; }
    }
    public class TPESupportVersion
    {
        public TPESupportVersion() { }
        public List<string>? data { get; set; }
    }
}
