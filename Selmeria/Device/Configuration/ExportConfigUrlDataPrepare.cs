/*
 * Plain property holders shaped as a root object whose data member carries a single url string.
 */
namespace Selmeria.Device.Configuration
{
    public class ExportConfigUrlData
    {
        public ExportConfigUrlData()
        {

        }

        public string url { get; set; }
    }

    public class ExportConfigUrlRoot
    {
        public ExportConfigUrlRoot()
        {

        }

        public ExportConfigUrlData data { get; set; }
    }
}
