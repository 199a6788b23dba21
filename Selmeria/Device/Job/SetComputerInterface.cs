/*
 * Read and write shapes for a device's computer interfaces. ComputerInterfaceItem uses the fuller
 * DioData with both input and output lists. SetComputerInterfaceItem, carried by
 * ComputerInterfaceOfJobs, uses SetDioData with inputs only, and its SetDioItem leaves out
 * displayName, channel and status.
 */
using System.Collections.Generic;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;

namespace Selmeria.Device.Job
{
    public class ComputerInterfaceItem
    {
        public List<SerialPortDataItem> serialPort { get; set; }
        public DioData dio { get; set; }
        /// <summary>
        /// Buttons are a single ButtonsDataItem in both shapes, not a list.
        /// </summary>
        public ButtonsDataItem buttons { get; set; }
    }

    public class SetComputerInterfaceItem
    {
        public List<SetSerialPortDataItem> serialPort { get; set; }
        public SetDioData dio { get; set; }
        public ButtonsDataItem buttons { get; set; }
    }

    public class SetSerialPortDataItem
    {
        public int id { get; set; }
        public string mode { get; set; }
        public string device { get; set; }
        public int baudRate { get; set; }
        public string parity { get; set; }
        public int dataBits { get; set; }
        public int stopBits { get; set; }
    }

    public class SetDioData
    {
        public List<SetDioItem> di { get; set; }
    }

    /// <summary>
    /// Has the same shape as SetDioData: a single di list of SetDioItem.
    /// </summary>
    public class SetDiData
    {
        public List<SetDioItem> di { get; set; }
    }

    public class SetDioItem
    {
        public int id { get; set; }
        public string mode { get; set; }
        public string edge { get; set; }
        public string autoSampling { get; set; }
        public int pollingIntervalSec { get; set; }
        public string hookFileName { get; set; }
        public string hookFileContent { get; set; }
    }
}
