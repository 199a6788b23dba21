/*
 * Holds digital input and output channel settings as plain properties. DiItem and DoItem each
 * describe one channel, DioData groups both lists, and DioRoot and DiRoot wrap them under a data
 * member, with DiRoot adding a count.
 */
using System.Collections.Generic;
using Selmeria.Utility;

namespace Selmeria.Device.Job
{
    public class DiItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string autoSampling { get; set; }
        public int pollingIntervalSec { get; set; }
        public string mode { get; set; }
        public int channel { get; set; }
        public string status { get; set; }
        public string edge { get; set; }
        public string hookFileName { get; set; }
        public string hookFileContent { get; set; }
    }

    public class DoItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string mode { get; set; }
        public int channel { get; set; }
        public string status { get; set; }
        public string initStatus { get; set; }
        public string edge { get; set; }
        public string hookFileName { get; set; }
        public string hookFileContent { get; set; }
    }

    public class DioData
    {
        public List<DiItem> di { get; set; }
        /// <summary>
        /// The @ prefix is needed because do is a C# keyword; the property's name is still do.
        /// </summary>
        public List<DoItem> @do { get; set; }
    }

    public class DioRoot
    {
        public DioData data { get; set; }
    }

    public class DiRoot
    {
        public int count { get; set; }
        public List<DiItem> data { get; set; }
    }
}
