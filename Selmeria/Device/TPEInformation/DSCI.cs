/*
 * Wraps the native DSCI.dll device-server library for .NET. Constants mirror its limits, error
 * codes and progress stages, structs mirror its native records, and extern declarations expose its
 * functions. A caller initialises the library through dsc_init, which guards the native init with
 * a lock and a static flag. The caller then searches for devices, passes the handle that
 * dsc_Attach writes to the per-device calls, and releases it with dsc_Detach. Static helpers
 * convert between IP strings, uint addresses, MAC bytes and firmware numbers, and pull text out of
 * the capability buffer in DSINFO and the IPv6 slots in DS_INFO.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;
using System.Linq;

namespace Selmeria.Device.TPEInformation
{
	public partial class DSCI
	{

		/// <summary>
		/// Serialises dsc_init so that two threads cannot both see _AlreadyInit as false and run
		/// the native init at the same time.
		/// </summary>
		private static readonly object _LockInit = new object();

		#region Constant and Structure Definitions

		/// <summary>
		/// Every import below binds to this library name, so renaming or relocating the DLL affects
		/// all of them at once.
		/// </summary>
		public const string dsci = "DSCI.dll";

		public const int MAXDS = 512;			// maximum number of device servers
		public const int SVR_NAME_LEN = 40;		// length of the Server Name
		public const int MAC_LEN = 6;			// 6 byte MAC address
		/// <summary>
		/// Together with MAXIPLEN this sizes the IPv6 text arrays in DS_INFO: 32 slots × 40 chars =
		/// 1280 chars each.
		/// </summary>
		public const int MAXIPNUM = 32;         // maximum number of accessible IP
		public const int MAXIPLEN = 40;         // IP string length
		public const int FSNAME = 32;           // Length of webpage (HTML) file
		public const int FULL_SERIAL_NO_LEN = 12;

		// Error code
		public const int DSC_OK = 1;			// successful
		/// <summary>
		/// Success is the positive value 1, not 0, and every failure code is negative. A result
		/// must be compared with DSC_OK rather than tested against zero.
		/// </summary>
		public const int DSC_FAIL = -1;			// general error
		public const int DSC_TOUT = -2;			// timeout
		public const int DSC_SOCKET = -3;			// socket function fail
		public const int DSC_USER_BREAK = -4;			// break by user
		public const int DSC_PARAM = -5;			// invalid function parameter
		public const int DSC_FOPEN_FAIL = -6;			// fopen fail
		public const int DSC_FLASH_LEN = -7;			// data length too large
		public const int DSC_FIRM_FORMAT = -9;			// firmware format error
		public const int DSC_MAX_LIMIT = -10;			// exceed Max. limit
		public const int DSC_MEM_ALLOC = -11;			// memory allocation failed
		public const int DSC_NOT_LOGIN = -12;			// authentication required
		public const int DSC_PASS_FAIL = -13;			// incorrect password
		public const int DSC_DEFAULT_FAIL = -14;			// change to factory default failed

		// progress stage
		public const int DW_WAIT = 0;
		public const int DW_CONNECT = 10;
		public const int DW_SEND_DATA = 20;
		public const int DW_UPDATE = 30;
		public const int DW_WAIT_FINISH = 40;
		public const int DW_SEND_EXT_DATA = 50;
		public const int DW_WAIT_FINISH2 = 60;


		// Login constant definitions

		public const int USRNAMELEN = 32;
		public const int SVRPASSWDLEN = 16;
		public const int TIMESTAMP_LEN = 32;
		public const int FAIL_LOGIN_TIME_NUM = 3;
		public const int GROUP_NAME_LEN = 32;
		public const int HOSTNAME_LEN = 40;
		public const int MAX_LOGIN_MSG = 256;
		public const int RESPONSE_MSG = 256;
		public const int MAX_NETWORK_SETTING = 2;
		public const int MAX_DNS_NUM = 2;
		public const int MAX_DNS_LEN = 255;


		// IPv6 constant define
		// Address family
		public const int AF_UNSPEC = 0;
		public const int AF_INET = 2;
		public const int AF_INET6 = 23;
		public const int IP_SPECIFIED = 1;

		//get kernel flag define
		public const int F_NP1G = 0x0010;

		public const int MAXACCESSIP = 16;

		/// <summary>
		/// Matches the 24-element info array in MGATE_ACCESSIP_RET.
		/// </summary>
		public const int MAXACCESSIP_MB3000 = 24;

		public const int FROM_LAN1 = 1;
		public const int FROM_LAN2 = 2;

		/// <summary>
		/// Three uints with no explicit packing. The native record is therefore 12 bytes either
		/// way, and arrays of it go to dsc_SetIPFilter and dsc_SetIPFilter_ex.
		/// </summary>
		public struct ACCESSIPINFO
		{
			public uint mode;
			public uint ip_addr;
			public uint mask;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ACCESSIPINFO_MGATE
		{
			public uint mode;		// disable (0), lowest(1), host(2), subnet(3), defailt(4)
			public uint ip_addr;	//IP address for host or subnet
			public uint mask;		//netmask for subnet
		}

		/// <summary>
		/// Default sequential layout: a 2-byte total length, a 1-byte capability length, then 512
		/// inline bytes. After marshalling, capa_resv_data always holds exactly 512 elements,
		/// whatever capa_len says.
		/// </summary>
		public struct DSINFO
		{
			public ushort tot_len;			// Length of total buffer
			public Byte capa_len;              // Length of buffer
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public Byte[] capa_resv_data;
		}

		/// <summary>
		/// Pack = 1 removes all padding, so each field starts right after the previous one. For
		/// example, host_ip_addr begins immediately after the single from_ip_flag byte. Adding,
		/// removing or resizing any field shifts every later offset and breaks the match with the
		/// native record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct DS_INFO
		{
			public uint apid;				// Taiwan (8), Hsinchu(9)
			public ushort hwid;				// Just for MGate using. Used to distinguish 485 to models
			public ushort flag;				// KERFLAG
			public uint real_ip_addr;		// rarp ip address
			public uint pseudo_ip_addr;		// pseudo ip address for Neport
			public uint real_ip_addr2;		// rarp ip address
			public uint pseudo_ip_addr2;	// pseudo ip address for Neport

			public Byte from_ip_flag;       //  1 (from LAN1) or 2 (from LAN2)
			public uint host_ip_addr;		// 10/100 IP (for 1Port Serail) address
			public uint scope_id;			// IPv6 RFC-2553 Scope identifier

			/// <summary>
			/// Marshalled as a fixed block of 1280 one-byte chars, because the struct has the
			/// default Ansi charset. It is split into 40-char slots by GetIPv6ListFromDs_Info.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32 * 40)]
			public char[] real_ip_addr_v6;		// IPv6 RARP IP addr

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32 * 40)]
			public char[] pseudo_ip_addr_v6;		// IPv6 pseudo IP addr

			/// <summary>
			/// An inline 40-char string field; on the way back, marshalling stops it at the first
			/// NUL.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
			public string host_ip_addr_v6;		// IPv6 address for MGate DE-1120

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAC_LEN)]
			public Byte[] mac;

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAC_LEN)]
			public Byte[] mac2;

			//for reserved used.
			public ushort reserved1;

			public uint serial_no_1g;

			/// <summary>
			/// Without a MarshalAs attribute, a bool field marshals as a 4-byte Win32 BOOL, not as
			/// a single byte.
			/// </summary>
			public bool socket_v4;			// true : socket_v4, false : socket_v6
		}

		public struct DsSuppInfo
		{
			public int supp_stat;
			public int dsci_type;
			public DSINFO dsinfo;
		}

		/// <summary>
		/// The name field is an inline FSNAME-length string, and the three reserved bytes keep ver,
		/// time and size 4-byte aligned after the one-byte havefs flag.
		/// </summary>
		public struct FSINFO
		{
			// if 'havefs' is 1, 'name', 'ver', 'time', 'size' are valid
			private Byte havefs;            //has filesystem or not, 0 => no valid fs data, <>0 => got valid fs data
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public Byte[] reserved;           //reserved for 4 byte alignment
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = FSNAME)]
			public string name;             // fs name
			public uint ver;              // version number
			public uint time;             // finish time
			public uint size;             // total file size
		}

		public struct IFCONFIGINFO
		{
			public ushort ifid;
			public ushort flag;

			public uint ipaddr;
			public uint netmask;
			public uint gateway;
		}

		public struct KERNELINFO
		{
			public uint firm_version;         // IDX
			public uint bios_version;			// IDX
			public uint serial_no;			// IDX
			public ushort flag;				// IDX
			public ushort DSCI_Ver;			// IDX
		}

		/// <summary>
		/// With Pack = 1 this is 4 bytes for enable plus 24 × 12 bytes of entries, so
		/// Marshal.SizeOf reports 292 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MGATE_ACCESSIP_RET
		{
			public uint enable;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
			public ACCESSIPINFO_MGATE[] info;
		}
		#endregion

		#region Class Methods

		/// <summary>
		/// Imported under a private name so that the public dsc_init below can wrap it with
		/// once-only logic.
		/// </summary>
		[DllImport(dsci, EntryPoint = "dsc_init", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		static extern bool _dsc_init();

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern void dsc_SetSearchOpt(int timeout, int retrycnt);

		/// <summary>
		/// The delegate is turned into a native function pointer. The caller must keep the delegate
		/// instance referenced for as long as the library may call it, or the garbage collector can
		/// reclaim it.
		/// </summary>
		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_EnumSearch(short family, string server_ip, [MarshalAs(UnmanagedType.FunctionPtr)] WNDENUMSEARCHPROC lpenumsearchproc);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_EnumSearch_list(uint[] server_ip, [MarshalAs(UnmanagedType.FunctionPtr)] WNDENUMSEARCHPROC lpenumsearchproc, int count);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_EnumSearch_ex(int server_ip, [MarshalAs(UnmanagedType.FunctionPtr)] WNDENUMSEARCHPROC lpenumsearchproc, DS_INFO ds_info, int max);

		/// <summary>
		/// The native side writes the device handle through dshandle. That int is the first
		/// argument of the per-device calls that follow.
		/// </summary>
		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_Attach(ref DS_INFO info, int* dshandle);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_Detach(int dshandle);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_Login(int dshandle, string password);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_Login_Express(int dshandle, string uid, string password);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_Logout(int dshandle);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetPassword_Express(int dshandle, string uid, string old_password, string new_password);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_Locate(int dshandle, int sw);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern void DoSetIpNetEntry(uint dwInetAddr, Byte[] bPhysAddr, uint dwIfIpAddr);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern void DoDeleteIpNetEntry(uint dwInetAddr, uint dwIfIpAddr, Byte[] bPhysAddr);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern void DoSetIpForwardEntry(uint Dest, uint NetMask, uint Gateway, uint dwIfIpAddr, uint dwMetric);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern void DoDeleteIpForwardEntry(uint dwForwardDest);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_GetKernelInfo(int dshandle, ref KERNELINFO info);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetBuildDate(int dshandle, uint* build_date);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetMGate_System_VersionBuildDate(int dshandle, uint* build_date);

		/// <summary>
		/// Raw-pointer overload bound to the same native entry point as the IntPtr overload further
		/// down; both pass just an address to the buffer.
		/// </summary>
		[DllImport(dsci, EntryPoint = "dsc_GetMGate_IPFilter", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int _dsc_GetMGate_IPFilter(int dshandle, void* buf);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_GetName(int dshandle, Byte[] name);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_GetDSInfo_op3(int dshandle, ref DSINFO dsinfo);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_LibSetTimeout(int dshandle, int timeout, int retrycnt);

		/// <summary>
		/// The same delegate lifetime rule applies here: the WNDLIBPROC instance must stay
		/// referenced while the library may report through it.
		/// </summary>
		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_LibSetProc(int dshandle, WNDLIBPROC lplibproc, IntPtr dsOneInfo);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetDNS(int dshandle, int ifid, uint* dns1, uint* dns2);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetNetmask(int dshandle, int ifid, uint* netmask);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetGateway(int dshandle, int ifid, uint* gateway);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetPrefix_V6(int dshandle, int ifid, UInt16* prefix);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_GetGateway_V6(int dshandle, int ifid, Byte[] gateway);

		/// <summary>
		/// maxif gives the number of IFCONFIGINFO slots the caller's buffer holds, and the count
		/// actually filled comes back through retcnt.
		/// </summary>
		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetIfConfig(int dshandle, int maxif, int* retcnt, IFCONFIGINFO* info);

		[DllImport(dsci, EntryPoint = "dsc_GetMGate_IPFilter", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int _dsc_GetMGate_IPFilter(int dshandle, IntPtr buf);

		[DllImport(dsci, EntryPoint = "dsc_GetIPFilter", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int _dsc_GetIPFilter(int dshandle, int idx, int* enable_filter, IntPtr info);

		[DllImport(dsci, EntryPoint = "dsc_GetIPFilter_ex", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int _dsc_GetIPFilter_ex(int dshandle, int idx, int* enable_filter, IntPtr info, int* max_ip_num);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetDNS(int dshandle, int ifid, uint dns1, uint dns2);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetIP(int dshandle, int ifid, uint newip);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetNetmask(int dshandle, int ifid, uint netmask);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetGateway(int dshandle, int ifid, uint gateway);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetIP_V6(int dshandle, int ifid, Byte[] newip);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetPrefix_V6(int dshandle, int ifid, UInt16 prefix);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetGateway_V6(int dshandle, int ifid, Byte[] gateway);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetIPConfig(int dshandle, int ifid, int setting);

		[DllImport(dsci, EntryPoint = "dsc_SetMGate_IPFilter", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int _dsc_SetMGate_IPFilter(int dshandle, IntPtr buffer);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetIPFilter(int dshandle, int enable_filter, ACCESSIPINFO[] info);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetIPFilter_ex(int dshandle, int enable_filter, ACCESSIPINFO[] info, int max_ip_num);

		/// <summary>
		/// Pointer overload of the IntPtr setter above, bound to the same entry point.
		/// </summary>
		[DllImport(dsci, EntryPoint = "dsc_SetMGate_IPFilter", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int _dsc_SetMGate_IPFilter(int dshandle, void* buffer);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_ReadConfig(int dshandle, int* config_len);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_UpdateConfig(int dshandle, string file_path);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_receive_data(int dshandle, Byte[] buffer, int len);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_MGate_PutFile(int dshandle, string file_path);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_MGate_GetFile(int dshandle, int type, int* config_len);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_Upgrade(int dshandle, string filename);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_GetFsInfo(int dshandle, ref FSINFO fsinfo);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_GetFsInfo_V6(int dshandle, int ifid, ref FSINFO fsinfo, ref DS_INFO pinfo);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_Upgrade_WebKernel(int dshandle, string filename, ref FSINFO fsinfo);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_LibSetUpgTimeout(int dshandle, int timeout);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public unsafe static extern int dsc_GetConsole(int dshandle, int* settings);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SaveAndRestart(int dshandle);

		[DllImport(dsci, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public static extern int dsc_SetToFactoryDefault(int dshandle);

		public static string IPAddressToString(uint ip)
		{
			IPAddress ip_addr = new IPAddress(ip);
			return ip_addr.ToString();
		}

		public static uint IPStringToInt(string addr)
		{
			uint lAddr = 0;
			if (addr == "")
				addr = "0.0.0.0";
			foreach (string item in addr.Split('.'))
			{
				lAddr = (lAddr << 8) ^ uint.Parse(item);
			}
			// Reverses to network byte order on a little-endian host: 0xC0A8010A becomes
			// 0x0A01A8C0, the form IPAddressToString and IPAddress expect.
			return (uint)IPAddress.HostToNetworkOrder((int)lAddr);
		}

		/// <summary>
		/// Reads exactly the first six bytes, each as two uppercase hex digits, joined by colons.
		/// {0x0A,0x1B,0x2C,0x3D,0x4E,0x5F} gives "0A:1B:2C:3D:4E:5F".
		/// </summary>
		public static string BYTEtoMAC(Byte[] mac)
		{
			string MAC = "";
			for (int i = 0; i < 6; i++)
			{
				if (i != 0)
				{
					MAC += ":";
				}

				MAC += String.Format("{0:X2}", mac[i]);
			}
			return MAC;
		}


		/// <summary>
		/// Looks up name in the capability text and returns what follows it, up to the end of that
		/// line. On every miss it returns without touching str_buf, so the caller's earlier value
		/// stays.
		/// </summary>
		public static void GetDSBuff(DSINFO dsinfo, string name, ref string str_buf)
		{
			string capa = "";

			if (dsinfo.capa_len == 0 || dsinfo.tot_len == 0 || dsinfo.capa_resv_data == null)
				return;

			// Decodes all 512 bytes, not just capa_len, so the search can reach past capa_len and
			// the text normally ends in NUL padding.
			capa = Encoding.ASCII.GetString(dsinfo.capa_resv_data);

			int start_amp = capa.IndexOf(name);
			if (start_amp == -1)
				return;

			int start_index = start_amp + name.Length;
			// A newline ends the value. Without one, the first NUL after the name ends it, and
			// failing that the end of the buffer does.
			int end_amp = capa.IndexOf("\n", start_index, capa.Length - start_index);
			if (end_amp == -1)
				end_amp = capa.IndexOf('\0', start_index);
			if (end_amp == -1)
				end_amp = capa.Length;

			// The +1 skips the single character right after the name, so for the text "key=abc\n"
			// and name "key", the result is "abc".
			str_buf = capa.Substring(start_index + 1, end_amp - start_index - 1);
		}

		/// <summary>
		/// Copies the first capa_len bytes and reads the first four of them as an int in the
		/// machine's byte order. On little-endian, bytes 01 00 00 00 give 1. With a zero length or
		/// a null buffer, capbuf is left unchanged.
		/// </summary>
		public static void GetDSBuffCap(DSINFO dsinfo, ref int capbuf)
		{
			byte[] capa_byte = new byte[dsinfo.capa_len];

			if (dsinfo.capa_len == 0 || dsinfo.tot_len == 0 || dsinfo.capa_resv_data == null)
				return;

			string capa = "";

			capa = Encoding.ASCII.GetString(dsinfo.capa_resv_data);

			for (int i = 0; i < dsinfo.capa_len; i++)
			{
				capa_byte[i] = dsinfo.capa_resv_data[i];
				string s = String.Format("{0}", dsinfo.capa_resv_data[i]);
			}
			int ccapa = BitConverter.ToInt32(capa_byte);
			capbuf = ccapa;
		}

		/// <summary>
		/// Reads the top three bytes of firm_version as BCD digits and ignores the lowest byte.
		/// </summary>
		public static string GetStringFWVersion(KERNELINFO kernelInfo)
		{
			uint tmpNum1, tmpNum2, tmpNum3;
			string strINFOFWHint = "";

			// To change the version which is from Hex to BCD.

			//Major
			tmpNum1 = (kernelInfo.firm_version & 0xff000000) >> 24;
			// Turns a BCD byte into its decimal value: 0x12 becomes 1 × 10 + 2 = 12.
			tmpNum1 = (tmpNum1 / 16) * 10 + tmpNum1 % 16;

			// Minor
			tmpNum2 = (kernelInfo.firm_version & 0x00ff0000) >> 16;
			tmpNum2 = (tmpNum2 / 16) * 10 + tmpNum2 % 16;

			//Release
			tmpNum3 = (kernelInfo.firm_version & 0x0000ff00) >> 8;
			tmpNum3 = (tmpNum3 / 16) * 10 + tmpNum3 % 16;

			// A zero release byte is omitted. 0x01120300 gives "1.12.3", while 0x01120000 gives
			// "1.12".
			if (tmpNum3 == 0)
				strINFOFWHint = tmpNum1.ToString() + "." + tmpNum2.ToString();
			else
				strINFOFWHint = tmpNum1.ToString() + "." + tmpNum2.ToString() + "." + tmpNum3.ToString();

			return strINFOFWHint;
		}

		#region external function
		/// <summary>
		/// Splits pseudo_ip_addr_v6 into 32 fixed 40-char slots and cuts each slot at its first
		/// NUL. Unused slots become empty strings, so the list keeps one entry per slot. A null or
		/// empty array gives an empty list.
		/// </summary>
		public static List<string> GetIPv6ListFromDs_Info(DS_INFO ds_info)
		{
			List<string> ipv6_list = new List<string>();

			if (ds_info.pseudo_ip_addr_v6 == null)
				return ipv6_list;
			if (ds_info.pseudo_ip_addr_v6.Length == 0)
				return ipv6_list;

			int i;

			for (i = 0; i < 32; i++)
			{
				int j;
				// If a slot has no NUL, j reaches 40 and the whole slot is taken.
				for (j = 0; j < 40; j++)
				{
					if (ds_info.pseudo_ip_addr_v6[(i * 40) + j] == 0)
					{
						break;
					}
				}
				ipv6_list.Add(new string(ds_info.pseudo_ip_addr_v6, i * 40, j));
			}

			return ipv6_list;

		}

		#endregion

		/// <summary>
		/// Returns true once the native init has succeeded in this process. A failed init leaves
		/// the flag false, so the next call tries the native init again.
		/// </summary>
		public static bool dsc_init()
		{
			bool bRet;
			lock (_LockInit)
			{
				{
					bRet = _AlreadyInit;
					// The check and the set of _AlreadyInit both happen inside the lock, which
					// keeps the native init from running twice concurrently.
					if (!_AlreadyInit)
					{
						bRet = _dsc_init();
						if (bRet)
							_AlreadyInit = true;
					}
				}
			}
			return bRet;
		}

		/// <summary>
		/// Reverses the four bytes of a uint, turning 0x0A01A8C0 into 0xC0A8010A, and so converts
		/// between host and network order on a little-endian machine.
		/// </summary>
		protected static uint reverseBytesArray(uint ip)
		{
			var buffer = BitConverter.GetBytes(ip).Reverse().ToArray();
			return (uint)BitConverter.ToInt32(buffer, 0);
		}

		/// <summary>
		/// Fills count bytes at ptr with value through a managed staging array. ptr must point to
		/// at least count writable bytes, since Marshal.Copy does not check the target size.
		/// </summary>
		private static void Memset(IntPtr ptr, byte value, int count)
		{
			byte[] buffer = new byte[count];
			for (int index = 0; index < count; index++)
			{
				buffer[index] = value;
			}
			Marshal.Copy(buffer, 0, ptr, count);
		}

		#endregion
		/// <summary>
		/// Read and written only under _LockInit in dsc_init; true after the first successful
		/// native init.
		/// </summary>
		private static bool _AlreadyInit = false;

		#region Callback Functions

		/// <summary>
		/// Signature the native search calls back with a pointer to its data. Marshalled as a
		/// StdCall function pointer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int WNDENUMSEARCHPROC(IntPtr intPtr);

		/// <summary>
		/// Progress callback registered with dsc_LibSetProc. The library passes a function code, a
		/// stage, a value and the dsOneInfo pointer given at registration.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int WNDLIBPROC(int func, int step, int value, IntPtr dsOneInfo);

		#endregion
	}
}
