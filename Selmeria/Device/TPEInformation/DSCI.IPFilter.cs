/*
 * Wraps the raw entry points _dsc_GetIPFilter_ex, _dsc_GetMGate_IPFilter and
 * _dsc_SetMGate_IPFilter. Each one allocates an HGlobal buffer sized with Marshal.SizeOf, runs the
 * library call, and frees the buffer in a finally block, so the buffer is released even if
 * marshaling throws. The getters return the library's return code unchanged and copy the buffer
 * back whatever that code is.
 */
using System;
using System.Runtime.InteropServices;

namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    /// Accessible-IP (allow list) calls with managed arrays and structures: each marshals its
    /// buffer to unmanaged memory for the library entry point and copies the result back.
    /// </summary>
    public partial class DSCI
    {
        /// <summary>
        /// The length of info sets how many ACCESSIPINFO slots the buffer has. For example, 16
        /// entries give 16 * SizeOf bytes. The library must not write more entries than that.
        /// </summary>
        public unsafe static int dsc_GetIPFilter(int dshandle, int idx, int* enable_filter, ACCESSIPINFO[] info, int* max_ip_num)
        {
            int size = Marshal.SizeOf<ACCESSIPINFO>();
            IntPtr buffer = Marshal.AllocHGlobal(size * info.Length);
            try
            {
                // Zeroing the buffer means that slots the library leaves unfilled come back as
                // all-zero structures, not as leftover memory.
                Memset(buffer, 0, size * info.Length);
                int ret = _dsc_GetIPFilter_ex(dshandle, idx, enable_filter, buffer, max_ip_num);
                for (int i = 0; i < info.Length; i++)
                {
                    // Each element is read at offset i * size, so the unmanaged layout must be a
                    // packed array of ACCESSIPINFO.
                    info[i] = Marshal.PtrToStructure<ACCESSIPINFO>(buffer + i * size);
                }
                return ret;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static int dsc_GetMGate_IPFilter(int dshandle, ref MGATE_ACCESSIP_RET ipFilter)
        {
            int size = Marshal.SizeOf<MGATE_ACCESSIP_RET>();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Memset(buffer, 0, size);
                int ret = _dsc_GetMGate_IPFilter(dshandle, buffer);
                // The structure is copied back even when ret reports an error, so callers must
                // check ret before trusting ipFilter.
                ipFilter = Marshal.PtrToStructure<MGATE_ACCESSIP_RET>(buffer);
                return ret;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static int dsc_SetMGate_IPFilter(int dshandle, MGATE_ACCESSIP_RET ipFilter)
        {
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf<MGATE_ACCESSIP_RET>());
            try
            {
                // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(ipFilter, buffer, false);
                return _dsc_SetMGate_IPFilter(dshandle, buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
