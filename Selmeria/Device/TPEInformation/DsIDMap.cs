/*
 * Maps a device's pair of identifiers, a 32-bit apid and a 16-bit hwid, to one row of a fixed
 * table holding capability bits, a port count, a display name and two upgrade timeout values.
 * Every public lookup goes through GetModelIdx, which scans the table top to bottom and returns
 * the first row whose apid and hwid both match, or whose hwid matches and whose own apid is zero.
 * Each getter then reads one column of that row, or returns its own default when the index is -1.
 * Only GetModelFlag takes a lock, and on a miss it asks DSCI.GetDSBuffCap for a value instead of
 * using a constant default. The table is built once in a static initializer, and none of the code
 * here changes it afterwards.
 */
using System.Collections.Generic;

namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    /// Every member here is const or static, so the lookups need no instance. Callers pass the apid
    /// and hwid they already hold to each getter, and each call repeats the table scan.
    /// </summary>
    public class DsIDMap
    {
        /// <summary>
        /// Single-bit flags combined into model_flag. Each one takes its own bit, so a row can OR
        /// several together and a caller can test one with a bitwise AND, as in (flag &amp;
        /// MF_RS232) != 0.
        /// </summary>
        public const uint MF_RS232 = 0x0001;
        /// <summary>
        /// Bit 0x0002. A row may set it alone or alongside MF_RS232, as several rows do (0x0001 |
        /// 0x0002 = 0x0003).
        /// </summary>
        public const uint MF_RS422485 = 0x0002;
        public const uint MF_MIX_312 = 0x0004; // for backward compati. for 3111/3112 
        /// <summary>
        /// Bit 0x0008, the highest of the four bits that MF_IF covers.
        /// </summary>
        public const uint MF_RSMIX = 0x0008;
        /// <summary>
        /// A mask, not a flag: 0x000F spans exactly MF_RS232, MF_RS422485, MF_MIX_312 and MF_RSMIX.
        /// A row flagged MF_RSMIX | MF_KERNEL | MF_LCM holds 0x8 | 0x2000 | 0x8000 = 0xA008, and
        /// 0xA008 &amp; MF_IF gives 0x8.
        /// </summary>
        public const uint MF_IF = 0x000F;
        /// <summary>
        /// First bit above the MF_IF nibble. It lies inside MF_HW, so masking with MF_IF never
        /// reports it.
        /// </summary>
        public const uint MF_NORTC = 0x0010;

        /// <summary>
        /// These three group bits, together with MF_NORTC at 0x0010, fill the nibble that MF_HW
        /// covers.
        /// </summary>
        public const uint MF_E1_GROUP = 0x0020;
        public const uint MF_E2_GROUP = 0x0040;
        public const uint MF_E3_GROUP = 0x0080;

        /// <summary>
        /// Mask 0x00F0 covering MF_NORTC, MF_E1_GROUP, MF_E2_GROUP and MF_E3_GROUP. A row flagged
        /// MF_RS232 | MF_E2_GROUP holds 0x41, and 0x41 &amp; MF_HW gives 0x40.
        /// </summary>
        public const uint MF_HW = 0x00F0;
        /// <summary>
        /// Start of the 0x0F00 nibble that MF_OPMODE covers. Rows in the table set this bit
        /// together with MF_OPETHM, and some of them also set MF_OP2217.
        /// </summary>
        public const uint MF_OPPAIR = 0x0100;
        public const uint MF_OPETHM = 0x0200;
        public const uint MF_OP2217 = 0x0400;
        /// <summary>
        /// Mask 0x0F00 covering MF_OPPAIR, MF_OPETHM and MF_OP2217, plus bit 0x0800, which no
        /// constant here defines. A row with all three bits set masks to 0x0700.
        /// </summary>
        public const uint MF_OPMODE = 0x0F00;

        /// <summary>
        /// From here each constant takes the next higher single bit, up to 0x08000000. No two
        /// single-bit constants in the class overlap, so any OR of them can be split back into its
        /// parts.
        /// </summary>
        public const uint MF_NO5075 = 0x1000;
        public const uint MF_KERNEL = 0x2000;
        public const uint MF_FIBER = 0x4000;
        public const uint MF_LCM = 0x8000;
        /// <summary>
        /// Values from here on need more than 16 bits. They still fit the 32-bit uint used for
        /// model_flag, the masks and GetModelFlag's result.
        /// </summary>
        public const uint MF_SSL = 0x00010000;
        public const uint MF_NODSCI = 0x00020000;

        /* for n-compo product line */
        public const uint MF_NP_1G = 0x00040000;
        /// <summary>
        /// Rows mix these bits freely with the lower ones. For example MF_RSMIX | MF_SSL | MF_NP_3G
        /// | MF_NP_NOACL = 0x8 | 0x10000 | 0x100000 | 0x200000 = 0x00310008.
        /// </summary>
        public const uint MF_NP_ASYNC = 0x00080000;
        public const uint MF_NP_3G = 0x00100000;
        public const uint MF_NP_NOACL = 0x00200000;
        public const uint MF_NP_DUAL = 0x00400000;
        public const uint MF_NP_S8000 = 0x00800000;
        public const uint MF_NP_MGATE = 0x01000000;
        public const uint MF_NP_MGATE_MOS = 0x02000000;
        public const uint MF_SECURITY = 0x04000000;
        /// <summary>
        /// The highest bit defined here. Bits 0x10000000 through 0x80000000 belong to no constant,
        /// but GetModelFlag's fallback path can still return them set, because it converts an
        /// arbitrary int.
        /// </summary>
        public const uint MF_UPGRADE_DSCI05 = 0x08000000;

        /// <summary>
        /// Row order matters: GetModelIdx stops at the first row that qualifies, so a later row
        /// with the same apid and hwid is never reached. Some hwids appear more than once under
        /// different apids (0x4109 under 0x80004100 and under 0x80004110), and then the apid picks
        /// the row. Rows whose apid is 0 match their hwid under any apid. Some rows have model_flag
        /// 0, and some model names repeat across different hwids, so neither the flags nor the name
        /// identifies a row.
        /// </summary>
        private static readonly List<IDMap> GIdMap_Table = new List<IDMap>
        {
            new IDMap {apid = 0x80005110, hwid = 0x5110, model_flag = (MF_RS232), ports = 1, modelname = "NPort 5110", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005100, hwid = 0x5130, model_flag = (MF_RS422485), ports = 1, modelname = "NPort 5130", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005100, hwid = 0x5150, model_flag = (MF_RSMIX), ports = 1, modelname = "NPort 5150", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80000312, hwid = 0x0322, model_flag = (MF_RS232), ports = 2, modelname = "NPort 5210", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80000312, hwid = 0x0312, model_flag = (MF_MIX_312), ports = 2, modelname = "NPort 5230", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80000312, hwid = 0x0332, model_flag = (MF_RS422485), ports = 2, modelname = "NPort 5232", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80000312, hwid = 0x1332, model_flag = (MF_RS422485), ports = 2, modelname = "NPort 5232I", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005000, hwid = 0x0504, model_flag = (MF_RS232), ports = 4, modelname = "NPort 5410", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005400, hwid = 0x5401, model_flag = (MF_RS232 | MF_LCM), ports = 4, modelname = "NPort 5410 V3", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005000, hwid = 0x0534, model_flag = (MF_RS422485), ports = 4, modelname = "NPort 5430", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005400, hwid = 0x5402, model_flag = (MF_RS422485 | MF_LCM), ports = 4, modelname = "NPort 5430 V3", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005000, hwid = 0x1534, model_flag = (MF_RS422485), ports = 4, modelname = "NPort 5430I", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005400, hwid = 0x5403, model_flag = (MF_RS422485 | MF_LCM), ports = 4, modelname = "NPort 5430I V3", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005400, hwid = 0x5404, model_flag = (MF_RSMIX | MF_LCM), ports = 4, modelname = "NPort 5450", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005400, hwid = 0x5405, model_flag = (MF_RSMIX | MF_LCM), ports = 4, modelname = "NPort 5450I", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005610, hwid = 0x5618, model_flag = (MF_RS232), ports = 8, modelname = "NPort 5610-8", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5613, model_flag = (MF_RS232), ports = 16, modelname = "NPort 5610-16", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5612, model_flag = (MF_RS232), ports = 16, modelname = "NPort 5612-16", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5638, model_flag = (MF_RS422485), ports = 8, modelname = "NPort 5630-8", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5633, model_flag = (MF_RS422485), ports = 16, modelname = "NPort 5630-16", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5658, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5650-8", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5653, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 16, modelname = "NPort 5650-16", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5659, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5650-8-M-SC", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5654, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 16, modelname = "NPort 5650-16-M-SC", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x565a, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5650-8-S-SC", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80005610, hwid = 0x5655, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 16, modelname = "NPort 5650-16-S-SC", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80015610, hwid = 0x5700, model_flag = (MF_RS232 | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5610-8-DT", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80015610, hwid = 0x5704, model_flag = (MF_RS232 | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5610-8-DT-J", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80015610, hwid = 0x5702, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5650-8-DT", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80015610, hwid = 0x5703, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5650I-8-DT", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80015610, hwid = 0x5706, model_flag = (MF_RSMIX | MF_KERNEL | MF_LCM), ports = 8, modelname = "NPort 5650-8-DT-J", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80025610, hwid = 0x5710, model_flag = (MF_RS232 | MF_KERNEL), ports = 8, modelname = "NPort 5610-8-DTL", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80025610, hwid = 0x5711, model_flag = (MF_RSMIX | MF_KERNEL), ports = 8, modelname = "NPort 5650-8-DTL", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80025610, hwid = 0x5712, model_flag = (MF_RSMIX | MF_KERNEL), ports = 8, modelname = "NPort 5650I-8-DTL", k_upgtout = 10000, f_upgtout = 8000},
            new IDMap {apid = 0x80015101, hwid = 0x515b, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM), ports = 1, modelname = "NPort 5150AI-M12", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015201, hwid = 0x525b, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM), ports = 2, modelname = "NPort 5250AI-M12", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015401, hwid = 0x545b, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM), ports = 4, modelname = "NPort 5450AI-M12", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005004, hwid = 0x2004, model_flag = (MF_RS232 | MF_SSL | MF_NODSCI), ports = 4, modelname = "NPort W2004-US", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005004, hwid = 0x2014, model_flag = (MF_RS232 | MF_SSL | MF_NODSCI), ports = 4, modelname = "NPort W2004-EU", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005004, hwid = 0x2024, model_flag = (MF_RS232 | MF_SSL | MF_NODSCI), ports = 4, modelname = "NPort W2004-JP", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80002250, hwid = 0x2151, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_NOACL), ports = 1, modelname = "NPort W2150-US", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002250, hwid = 0x2152, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_NOACL), ports = 1, modelname = "NPort W2150-EU", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002250, hwid = 0x2153, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_NOACL), ports = 1, modelname = "NPort W2150-JP", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002250, hwid = 0x2251, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_NOACL), ports = 2, modelname = "NPort W2250-US", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002250, hwid = 0x2252, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_NOACL), ports = 2, modelname = "NPort W2250-EU", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002250, hwid = 0x2253, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_NOACL), ports = 2, modelname = "NPort W2250-JP", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004100, hwid = 0x4109, model_flag = (MF_RS232), ports = 1, modelname = "NE-4100T", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004110, hwid = 0x4109, model_flag = (MF_RS232), ports = 1, modelname = "NE-4100T-CMD", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004100, hwid = 0x4118, model_flag = (MF_RS232), ports = 1, modelname = "NE-4110A", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004110, hwid = 0x4118, model_flag = (MF_RS232), ports = 1, modelname = "NE-4110A-CMD", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004100, hwid = 0x4119, model_flag = (MF_RS232), ports = 1, modelname = "NE-4110S", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004110, hwid = 0x4119, model_flag = (MF_RS232), ports = 1, modelname = "NE-4110S-CMD", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004100, hwid = 0x4128, model_flag = (MF_RS232), ports = 1, modelname = "NE-4120A", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004110, hwid = 0x4128, model_flag = (MF_RS232), ports = 1, modelname = "NE-4120A-CMD", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004100, hwid = 0x4129, model_flag = (MF_RS232), ports = 1, modelname = "NE-4120S", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80004110, hwid = 0x4129, model_flag = (MF_RS232), ports = 1, modelname = "NE-4120S-CMD", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002100, hwid = 0x2100, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "WE-2100T-US", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002100, hwid = 0x2101, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "WE-2100T-EU", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002100, hwid = 0x2102, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "WE-2100T-JP", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0211, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_1G), ports = 1, modelname = "DE-211", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0301, model_flag = (MF_RS232 | MF_NP_1G), ports = 1, modelname = "DE-301", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0302, model_flag = (MF_RS232 | MF_NP_1G), ports = 2, modelname = "DE-302", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0303, model_flag = (MF_RS232 | MF_NP_1G), ports = 16, modelname = "DE-303", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0304, model_flag = (MF_RS232 | MF_NP_1G), ports = 4, modelname = "DE-304", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0308, model_flag = (MF_RS232 | MF_NP_1G), ports = 8, modelname = "DE-308", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0311, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_1G), ports = 1, modelname = "DE-311", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x8311, model_flag = (MF_RS232 | MF_RS422485 | MF_NP_1G), ports = 1, modelname = "DE-311M", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x0334, model_flag = (MF_RS422485 | MF_NP_1G), ports = 4, modelname = "DE-334", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x2518, model_flag = (MF_RS232 | MF_NP_1G | MF_NP_ASYNC), ports = 8, modelname = "CN2510-8", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x2513, model_flag = (MF_RS232 | MF_NP_1G | MF_NP_ASYNC), ports = 16, modelname = "CN2510-16", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x2618, model_flag = (MF_RS232 | MF_NP_1G | MF_NP_ASYNC | MF_NP_DUAL), ports = 8, modelname = "CN2610-8", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x00000000, hwid = 0x2613, model_flag = (MF_RS232 | MF_NP_1G | MF_NP_ASYNC | MF_NP_DUAL), ports = 16, modelname = "CN2610-16", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2653, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 8, modelname = "CN2650-8", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2654, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 16, modelname = "CN2650-16", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2657, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 8, modelname = "CN2650I-8", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2658, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 16, modelname = "CN2650I-16", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2659, model_flag = (MF_RS232 | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 8, modelname = "CN2610-8-2AC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x265a, model_flag = (MF_RS232 | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 16, modelname = "CN2610-16-2AC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2651, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 8, modelname = "CN2650-8-2AC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2652, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 16, modelname = "CN2650-16-2AC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2655, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_DUAL), ports = 8, modelname = "CN2650I-8-2AC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x2656, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 16, modelname = "CN2650I-16-2AC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x265b, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 8, modelname = "CN2650I-8-HV", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002600, hwid = 0x265c, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL | MF_NP_DUAL), ports = 16, modelname = "CN2650I-16-HV", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80005250, hwid = 0x5151, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075), ports = 1, modelname = "NPort IA-5150", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005250, hwid = 0x5152, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075), ports = 1, modelname = "NPort IA-5150I", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005250, hwid = 0x5153, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075 | MF_FIBER), ports = 1, modelname = "NPort IA-5150-S-SC", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005250, hwid = 0x5154, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075 | MF_FIBER), ports = 1, modelname = "NPort IA-5150I-S-SC", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005250, hwid = 0x5155, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075 | MF_FIBER), ports = 1, modelname = "NPort IA-5150-M-SC", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005250, hwid = 0x5156, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075 | MF_FIBER), ports = 1, modelname = "NPort IA-5150I-M-SC", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80005250, hwid = 0x5251, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075), ports = 2, modelname = "NPort IA-5250", k_upgtout = 80000, f_upgtout = 40000},
            new IDMap {apid = 0x80006000, hwid = 0x6150, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "NPort 6150", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6250, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 2, modelname = "NPort 6250", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6251, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 2, modelname = "NPort 6250-S-SC", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6252, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 2, modelname = "NPort 6250-M-SC", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6450, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 4, modelname = "NPort 6450", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6658, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 8, modelname = "NPort 6650-8", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6653, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 16, modelname = "NPort 6650-16", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6654, model_flag = (MF_RS232 | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 8, modelname = "NPort 6610-8", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6655, model_flag = (MF_RS232 | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 16, modelname = "NPort 6610-16", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6656, model_flag = (MF_RS232 | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 32, modelname = "NPort 6610-32", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80006000, hwid = 0x6657, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 32, modelname = "NPort 6650-32", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80002350, hwid = 0x2351, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "NPort W2150Plus-US", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002350, hwid = 0x2352, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "NPort W2150Plus-EU", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002350, hwid = 0x2353, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "NPort W2150Plus-JP", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002350, hwid = 0x2354, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 2, modelname = "NPort W2250Plus-US", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002350, hwid = 0x2355, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 2, modelname = "NPort W2250Plus-EU", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002350, hwid = 0x2356, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 2, modelname = "NPort W2250Plus-JP", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80002450, hwid = 0x2451, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "NPort W2150A", k_upgtout = 80000, f_upgtout = 50000},
            new IDMap {apid = 0x80002450, hwid = 0x2452, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 2, modelname = "NPort W2250A", k_upgtout = 80000, f_upgtout = 50000},
            new IDMap {apid = 0x80008455, hwid = 0x8401, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_S8000), ports = 4, modelname = "NPort S8455I-MM-SC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80008455, hwid = 0x8402, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_S8000), ports = 4, modelname = "NPort S8455I-SS-SC", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80008455, hwid = 0x8403, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_S8000), ports = 4, modelname = "NPort S8455I", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80008455, hwid = 0x8404, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_S8000), ports = 4, modelname = "NPort S8458-4S-SC-T", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80005250, hwid = 0x5250, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_NO5075), ports = 2, modelname = "NPort IA-5250I", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005400, hwid = 0x5406, model_flag = (MF_RSMIX | MF_LCM), ports = 4, modelname = "NPort 5450", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005400, hwid = 0x5407, model_flag = (MF_RSMIX | MF_LCM), ports = 4, modelname = "NPort 5450I", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015100, hwid = 0x511a, model_flag = (MF_RS232 | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 1, modelname = "NPort 5110A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015100, hwid = 0x513a, model_flag = (MF_RS422485 | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 1, modelname = "NPort 5130A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015100, hwid = 0x515a, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 1, modelname = "NPort 5150A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015100, hwid = 0x5157, model_flag = (MF_RS232 | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 1, modelname = "NPort P5150A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015400, hwid = 0x540a, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217 | MF_LCM), ports = 4, modelname = "NPort IA5450A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015400, hwid = 0x541a, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217 | MF_LCM), ports = 4, modelname = "NPort IA5450AI", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005201, hwid = 0x527a, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 1, modelname = "NPort IA5150A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005201, hwid = 0x528a, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 1, modelname = "NPort IA5150AI", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005201, hwid = 0x529a, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 2, modelname = "NPort IA5250A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80005201, hwid = 0x52aa, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 2, modelname = "NPort IA5250AI", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015200, hwid = 0x521a, model_flag = (MF_RS232 | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 2, modelname = "NPort 5210A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015200, hwid = 0x523a, model_flag = (MF_RS422485 | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 2, modelname = "NPort 5230A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80015200, hwid = 0x525a, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 2, modelname = "NPort 5250A", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80007100, hwid = 0x7100, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a0, hwid = 0x71a0, model_flag = (MF_RS232), ports = 1, modelname = "MiiNePort E1-P", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80007100, hwid = 0x7101, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a1, hwid = 0x71a2, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a1, hwid = 0x71a1, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a3, hwid = 0x71a4, model_flag = (MF_RS232), ports = 1, modelname = "MiiNePort E3-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a3, hwid = 0x71a3, model_flag = (MF_RS232), ports = 1, modelname = "MiiNePort E3", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80003150, hwid = 0x3150, model_flag = (MF_RSMIX | MF_OPPAIR | MF_OPETHM | MF_OP2217), ports = 2, modelname = "NPort Z3150", k_upgtout = 40000, f_upgtout = 20000},
            new IDMap {apid = 0x80007200, hwid = 0x7200, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "MiiNePort W1-US", k_upgtout = 80000, f_upgtout = 50000},
            new IDMap {apid = 0x80007200, hwid = 0x7201, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "MiiNePort W1-EU", k_upgtout = 80000, f_upgtout = 50000},
            new IDMap {apid = 0x80007200, hwid = 0x7202, model_flag = (MF_RSMIX | MF_SSL | MF_NP_3G | MF_NP_NOACL), ports = 1, modelname = "MiiNePort W1-JP", k_upgtout = 80000, f_upgtout = 50000},
            new IDMap {apid = 0x800071a5, hwid = 0x71a5, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1-SDK", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a5, hwid = 0x71a6, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1-SDK-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a7, hwid = 0x71a7, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2-SDK", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a7, hwid = 0x71a8, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2-SDK-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80007100, hwid = 0x71a5, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80007100, hwid = 0x71a6, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a1, hwid = 0x71a7, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a1, hwid = 0x71a8, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a5, hwid = 0x7100, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1-SDK", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a5, hwid = 0x7101, model_flag = (MF_RS232 | MF_E1_GROUP), ports = 1, modelname = "MiiNePort E1-SDK-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a7, hwid = 0x71a1, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2-SDK", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x800071a7, hwid = 0x71a2, model_flag = (MF_RS232 | MF_E2_GROUP), ports = 1, modelname = "MiiNePort E2-SDK-H", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80003110, hwid = 0x3110, model_flag = 0, ports = 1, modelname = "MGate MB3170", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003110, hwid = 0x3118, model_flag = 0, ports = 1, modelname = "MGate MB3170I", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003210, hwid = 0x3210, model_flag = 0, ports = 1, modelname = "MGate MB3270", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003210, hwid = 0x3218, model_flag = 0, ports = 1, modelname = "MGate MB3270I", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003100, hwid = 0x3100, model_flag = 0, ports = 1, modelname = "MGate MB3180", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003200, hwid = 0x3200, model_flag = 0, ports = 1, modelname = "MGate MB3280", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003400, hwid = 0x3400, model_flag = 0, ports = 1, modelname = "MGate MB3480", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003110, hwid = 0x3121, model_flag = 0, ports = 1, modelname = "MGate MB3170-M-SC", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003110, hwid = 0x3122, model_flag = 0, ports = 1, modelname = "MGate MB3170-M-ST", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003110, hwid = 0x3123, model_flag = 0, ports = 1, modelname = "MGate MB3170-S-SC", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003110, hwid = 0x3124, model_flag = 0, ports = 1, modelname = "MGate MB3170I-M-SC", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003110, hwid = 0x3125, model_flag = 0, ports = 1, modelname = "MGate MB3170I-S-SC", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80005101, hwid = 0x5101, model_flag = (MF_NP_MGATE | MF_SSL), ports = 1, modelname = "MGate 5101-PBM-MN", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80005102, hwid = 0x5102, model_flag = (MF_NP_MGATE | MF_NP_NOACL | MF_SSL), ports = 1, modelname = "MGate 5102-PBM-PN", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80005105, hwid = 0x5105, model_flag = (MF_NP_MGATE | MF_SSL), ports = 1, modelname = "MGate 5105-MB-EIP", k_upgtout = 50000, f_upgtout = 30000},
            new IDMap {apid = 0x80003130, hwid = 0x3130, model_flag = (MF_NP_NOACL), ports = 1, modelname = "MGate EIP3170", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003130, hwid = 0x3138, model_flag = (MF_NP_NOACL), ports = 1, modelname = "MGate EIP3170I", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003230, hwid = 0x3230, model_flag = (MF_NP_NOACL), ports = 2, modelname = "MGate EIP3270", k_upgtout = 15000, f_upgtout = 15000},
            new IDMap {apid = 0x80003230, hwid = 0x3238, model_flag = (MF_NP_NOACL), ports = 2, modelname = "MGate EIP3270I", k_upgtout = 15000, f_upgtout = 15000}
        };

        /// <summary>
        /// Only GetModelFlag takes this lock, and GetModelIdx and the other getters read the table
        /// without it. Because the lock also covers the fallback DSCI.GetDSBuffCap call, concurrent
        /// GetModelFlag callers make that call one at a time.
        /// </summary>
        private static readonly object _modelFlagLock = new object();

        /// <summary>
        /// Returns the zero-based index of the first row that matches, or -1. A row matches when
        /// both its apid and hwid equal the arguments, or when its hwid equals hwid and its own
        /// apid is 0. Example: apid 0x80005100, hwid 0x5130. Row 0 has apid 0x80005110 and hwid
        /// 0x5110, so neither test passes. Row 1 has both values, so the result is 1.
        /// </summary>
        public static int GetModelIdx(uint apid, ushort hwid)
        {
            int i;
            // Stays -1 when the loop runs off the end. Every getter below checks for exactly -1 as
            // the sign of an unknown pair.
            int idx = -1;

            // Linear scan with no index. An unknown pair reads every row before -1 comes back, and
            // each getter call repeats the whole scan.
            for (i = 0; i < GIdMap_Table.Count; i++)
            {
                // Exact match on both identifiers. If the caller passes apid 0, this test and the
                // one below accept the same rows.
                if (GIdMap_Table[i].apid == apid && GIdMap_Table[i].hwid == hwid)
                {
                    idx = i;
                    // Leaving at the first hit is what makes row order decide between rows that
                    // would both qualify.
                    break;
                }

                // Hwid-only match. A row whose apid is 0 accepts its hwid whatever apid the caller
                // supplied, so apid 0x12345678 with hwid 0x0301 lands on the zero-apid row for
                // 0x0301. Because the scan stops at the first hit, a zero-apid row placed above an
                // exact row for the same hwid would always win over it.
                if (GIdMap_Table[i].hwid == hwid && GIdMap_Table[i].apid == 0)
                {
                    idx = i;
                    break;
                }
            }

            return idx;
        }

        /// <summary>
        /// Returns the matched row's model_flag. For an unknown pair it returns whatever
        /// DSCI.GetDSBuffCap leaves in buffCap, converted to uint. The info argument is used only
        /// on that unknown path. A known row whose model_flag is 0 returns 0 without consulting
        /// info. The whole method, including the external call, runs inside _modelFlagLock, so a
        /// slow GetDSBuffCap holds up every other GetModelFlag caller.
        /// </summary>
        public static uint GetModelFlag(DSCI.DSINFO info, uint apid, ushort hwid)
        {
            // The lock is taken before the table lookup, so the lookup is serialized too, even
            // though the other getters read the same table unlocked.
            lock (_modelFlagLock)
            {
                uint re;
                int n;

                // Same matching rules as the other getters. A pair that resolves through a
                // zero-apid row counts as known here as well.
                n = GetModelIdx(apid, hwid);
                // Any matched row's value is returned as is, even 0, so the fallback runs only on
                // -1, never on a zero flag word.
                if (n != -1)
                    re = GIdMap_Table[n].model_flag;
                else
                {
                    // Starts at 0. If GetDSBuffCap leaves buffCap unchanged, the method returns 0,
                    // the same result as a known row with no flags set.
                    int buffCap = 0;
                    // buffCap is passed by reference, and the result is whatever value it holds
                    // after the call.
                    DSCI.GetDSBuffCap(info, ref buffCap);
                    // Conversion from int. In the default unchecked context a negative value
                    // wraps, for example -1 becomes 0xFFFFFFFF, and every flag test with a bitwise
                    // AND would then report the bit as set.
                    re = (uint)buffCap;
                }
                // Returning from inside the lock block still releases _modelFlagLock, even though
                // the return happens inside it.
                return re;
            }
        }

        /// <summary>
        /// Port count of the matched row, or 0 when no row matches. Counts in the table are 1, 2,
        /// 4, 8, 16 or 32, so 0 can only mean an unknown pair. Example: apid 0x80006000 with hwid
        /// 0x6656 gives 32.
        /// </summary>
        public static int GetModelPorts(uint apid, ushort hwid)
        {
            // 0 is the unknown-pair default, kept when GetModelIdx returns -1.
            int re = 0;
            int n;

            n = GetModelIdx(apid, hwid);
            if (n != -1)
                re = GIdMap_Table[n].ports;

            return re;
        }

        /// <summary>
        /// Reads k_upgtout from the matched row, or 30000 when no row matches. Known rows hold
        /// values from 10000 to 80000, so the default falls between them rather than at either end.
        /// Example: apid 0x80005610 with hwid 0x5618 gives 10000.
        /// </summary>
        public static int GetModelKernelUpgTout(uint apid, ushort hwid)
        {
            // Unknown-pair default. It is the same number GetModelFileUpgTout uses, so for an
            // unknown pair the two timeouts are equal.
            int re = 30000;
            int n;

            n = GetModelIdx(apid, hwid);
            // No range check is applied, and the stored value is returned unchanged.
            if (n != -1)
                re = GIdMap_Table[n].k_upgtout;

            return re;
        }

        /// <summary>
        /// Reads f_upgtout from the matched row, or 30000 when no row matches. In every row
        /// f_upgtout is at most k_upgtout: equal at 15000 where both are 15000, otherwise smaller,
        /// as in 80000 against 40000. Example: apid 0x80005610 with hwid 0x5618 gives 8000.
        /// </summary>
        public static int GetModelFileUpgTout(uint apid, ushort hwid)
        {
            // Unknown-pair default. Known rows range from 8000 to 50000, so 30000 can also be a
            // real table value and does not by itself signal an unknown pair.
            int re = 30000;
            int n;

            n = GetModelIdx(apid, hwid);
            // The row is found by the same first-match scan, so a zero-apid row can supply this
            // value under any apid.
            if (n != -1)
                re = GIdMap_Table[n].f_upgtout;

            return re;
        }
        /// <summary>
        /// Display name of the matched row, or "Unknown Device" when no row matches. Names repeat
        /// across rows, and zero-apid rows accept any apid, so the returned string cannot be mapped
        /// back to one apid and hwid pair.
        /// </summary>
        public static string GetModelString(uint apid, ushort hwid)
        {
            // Fallback text, returned as is whenever GetModelIdx gives -1.
            string re = "Unknown Device";
            int n = GetModelIdx(apid, hwid);
            // A matched row's modelname is returned without any further check.
            if (n != -1)
                re = GIdMap_Table[n].modelname;

            return re;
        }
    }
}
