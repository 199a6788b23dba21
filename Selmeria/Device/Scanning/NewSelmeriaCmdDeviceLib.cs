/*
 * Declares the native scan entry points and the struct layout they return, with the Cdecl calling
 * convention. ScanDevice fills in a count and a pointer to an array of Device structs, and that
 * pointer has to be passed to Device_FreeData once the structs have been copied out.
 */
using System;
using System.Runtime.InteropServices;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;

namespace Selmeria.Device.Scanning
{
    public class NewSelmeriaCmdDeviceLib
    {
        [DllImport("DeviceProvisionToolLib.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ScanDevice(ref int newlength, ref IntPtr ptr, int timeout);

        [DllImport("DeviceProvisionToolLib.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Device_FreeData(IntPtr ptr);

        /// <summary>
        /// Field order and sizes must match the native layout, because entries are read at fixed
        /// offsets of Marshal.SizeOf(Device); each ByValTStr SizeConst is an inline buffer length
        /// that includes the terminating null.
        /// </summary>
        public struct Device
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string firmwarVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string ip;
            public int port;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string mac;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
            public string model;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string sn;
        }
    }
}
