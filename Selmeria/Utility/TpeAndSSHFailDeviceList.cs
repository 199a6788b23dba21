/*
 * Holds two lists of DeviceInfo, the TPE group devices and the SSH-failure devices, nested under
 * one data property.
 */
using System.Collections.Generic;

namespace Selmeria.Utility
{
    public class TpeAndSSHFailDeviceList
    {
        /// <summary>
        /// Stays null until assigned, as do both lists inside it.
        /// </summary>
        public TpeAndSSHFailDeviceListData data { get; set; }
    }
    public class TpeAndSSHFailDeviceListData
    {
        //存放TPE群組的設備 
        public List<DeviceInfo> tpeDevices { get; set; }
        //存放SSH認證失敗的設備 
        public List<DeviceInfo> sshFailDevices { get; set; }
    }
}
