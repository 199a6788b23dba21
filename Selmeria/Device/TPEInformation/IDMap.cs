namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    /// Apollo AP100 system ID definition
    /// </summary> 
    public class IDMap
    {
        public uint apid; 	// 12 bits AP100 ID consisted of 9 bits HWID +3 bits model flag. 
        public ushort hwid; // 9 bits HWID field in AP100 system ID
        public uint model_flag; // idicate AP platform detail HW feature or SW configuration supported
        public int ports; // number of ports
        public string modelname; // TPE model name of the apid
        public int k_upgtout; // Kernel upgrade timeout
        public int f_upgtout; // Firmware upgrde timeout
        public IDMap()
        {
        }
    }
}
