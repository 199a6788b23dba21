using System.Collections.Generic;

namespace Selmeria.Utility;

public class AbstractDeviceInfo
{
    public AbstractDeviceInfo()
    {
    }	
}

public class DeviceInfo : AbstractDeviceInfo
{
    public string modelName { get; set; }
    public bool lockStatus { get; set; }

    public string ipv4Address { get; set; }
    public string ipv6Address { get; set; }
    public string macAddress { get; set; }
    public string serialNumber { get; set; }
    public string softwareVersion { get; set; }
    public string firmwareVersion { get; set; }
    public string imageVersion { get; set; }
    public string information { get; set; }
    public bool pwdMustChange { get; set; }
    public int scanType { get; set; }

    public string hostName { get; set; }

    public string ethernetConnect { get; set; }

    public ushort port { get; set; }

    public string target { get; set; }

    public bool update { get; set; }

    public string biosVersion { get; set; }

    public string cpu { get; set; }

    public long memorySize { get; set; }

    public string secureType { get; set; }

    public string MIL { get; set; }

    public string availableSpace { get; set; }

    public string estimatedSpaceRequired { get; set; }

    public bool snapshotAvailable { get; set; }

    public string snapshotSize { get; set; }

    public string snapshotCreateTime { get; set; }

    public bool backupAvailable { get; set; }

    public string backupSize { get; set; }
    public string backupCreateTime { get; set; }


    public string tunnelIP { get; set; }
    public Renci.SshNet.ForwardedPortLocal tunnelport { get; set; }
    public Renci.SshNet.SshClient tunnelSshClient { get; set; }

    public ParameterForDeviceScanning parameterForDeviceScanning { get; set; }
}


public class PlatformDevicesItem : AbstractDeviceInfo
{

    public string modelName { get; set; }

    public string ipv6Address { get; set; }

    public string ipv4Address { get; set; }

    public string macAddress { get; set; }

    public bool lockStatus { get; set; }

    public string firmwareVersion { get; set; }

    public string serialNumber { get; set; }

    public string thingsProVersion { get; set; }

    public string biosVersion { get; set; }

    public string mp_flag { get; set; }

    public string mm_flags { get; set; }

    public string security { get; set; }
    
    public string MIL { get; set; }

    public string hostName { get; set; }

    public string ethernetConnect { get; set; }

    public string availableSpace { get; set; }

    public string estimatedSpaceRequired { get; set; }

    public bool snapshotAvailable { get; set; }

    public string snapshotSize { get; set; }

    public string snapshotCreateTime { get; set; }

    public bool backupAvailable { get; set; }

    public string backupSize { get; set; }
    public string backupCreateTime { get; set; }

    public bool changePassword { get; set; }

    public PlatformAccount platformAccount { get; set; }

    public List<BackupFileData> backupList{ get; set; }
}


public class ParameterForDeviceScanning
{
    public string userName { get; set; }
    public string password { get; set; }
    public int timeout { get; set; }

    public string newPassword { get; set; }
    public string token { get; set; }

}

public class DeviceMacAddress
{

   public string macAddress{ get;set; } 

}

public class PlatformAccount
{  
    public string userName { get; set; }

    public string password { get; set; }

}

public abstract class AbstractDeviceScanning
{

   public ParameterForDeviceScanning tpeDeviceAccount{ get;set; } 

   public PlatformAccount platformAccount{ get;set; } 
}
    
public class ParameterForPlatformAndDeviceScanningWithIP: AbstractDeviceScanning
{
  
    public List<string> deviceIpList { get; set; }
}

public class ParameterForPlatformAndDeviceScanning: AbstractDeviceScanning
{
}

public class ReviewDeviceData
{
   public ReviewDeviceListData data{ get;set; } 
}

public class ReviewDeviceListData
{
   public List<ReviewDeviceInfo> IneligibleDevices{ get;set; } 

   public  List<ReviewDeviceInfo> EligibleDevices{ get;set; } 
}



public class ReviewDeviceInfo
{
   public string modelName{ get;set; } 

   public string ipv6Address{ get;set; } 

   public string serialNumber{ get;set; } 

   public bool tpeInstalled{ get;set; } 

   public string softwareVersion{ get;set; } 

   public string firmwareVersion{ get;set; } 

   public string ExpectedSoftwareVersion{ get;set; } 

   public bool lockStatus{ get;set; } 

   public Message message{ get;set; } 
}
    
public class Message
{
   public  string key{ get;set; } 

   public  string value{ get;set; } 
  
   public ErrorData data{ get;set; } 

}

public class ErrorData
{
   public string key{ get;set; } 

   public string value{ get;set; } 

   public string exception{ get;set; } 
}  

public class DeviceInfoList
{
   public int count{ get;set; } 

   public List<DeviceInfo> data{ get;set; } 
}

public class TpeAndPlatformListData
{
    public List<DeviceInfo> tpeDevices { get; set; }
    public List<PlatformDevicesItem> platformDevices { get; set; }
}

public class TpeAndPlatformList
{
    public TpeAndPlatformListData data { get; set; }

}
public class IDDConsoleSupport
{
    /// <summary>
    /// http port number, value is 0 for this device not supporting http service
    /// </summary>
    public int http { get; set; }

    /// <summary>
    /// https port number, value is 0 for this device not supporting https service
    /// </summary>
    public int https { get; set; }

    /// <summary>
    /// https_ipv6 port number, value is 0 for this device not supporting https_ipv6 service
    /// </summary>
    public int https_ipv6 { get; set; }

    /// <summary>
    /// ssh port number, value is 0 for this device not supporting ssh service
    /// </summary>
    public int ssh { get; set; }

    /// <summary>
    /// ssh_ipv6 port number, value is 0 for this device not supporting ssh_ipv6 service
    /// </summary>
    public int ssh_ipv6 { get; set; }

    /// <summary>
    /// telnet port number, value is 0 for this device not supporting telnet service
    /// </summary>
    public int telnet { get; set; }
}

public class IDDLocateSupport
{
    /// <summary>
    /// Indicates whether this device supports IPv4
    /// </summary>
    public bool ipv4Support { get; set; }

    /// <summary>
    /// Indicates whether this device supports IPv6
    /// </summary>
    public bool ipv6Support { get; set; }
}

public class IDDAssignIPSupport
{
    /// <summary>
    /// Indicates whether this device supports IPv6
    /// </summary>
    public bool ipv6Support { get; set; }
}

public class IDDAllowListSupport
{
    /// <summary>
    /// Indicates whether this device supports allow list
    /// </summary>
    public bool allowListSupport { get; set; }

    /// <summary>
    /// Maximum number of rules supported by this device
    /// </summary>
    public int maxRulesNumber { get; set; }
}

public class IDDConfigurationSupport
{
    /// <summary>
    /// Indicates whether this device supports post configuration
    /// </summary>
    public bool configurationSupport { get; set; }

    /// <summary>
    /// Indicates whether this device supports upload GSD file
    /// </summary>
    public bool gsdFileSupport { get; set; }
}

public class IDDCertificateSupport
{
    /// <summary>
    /// Indicates whether this device supports upload certificate
    /// </summary>
    public bool certificateSupport { get; set; }
}

public class IDDSupportInfo
{
    /// <summary>
    /// Console support information
    /// </summary>
    public IDDConsoleSupport console { get; set; }

    /// <summary>
    /// Locator support information
    /// </summary>
    public IDDLocateSupport locate { get; set; }
    
    /// <summary>
    /// Assign Ip support information
    /// </summary>
    public IDDAssignIPSupport assignIp { get; set; }

    /// <summary>
    /// Allow list support information
    /// </summary>
    public IDDAllowListSupport allowList { get; set; }

    /// <summary>
    /// Configuration support information
    /// </summary>
    public IDDConfigurationSupport configuration { get; set; }

    /// <summary>
    /// Certificate support information
    /// </summary>
    public IDDCertificateSupport certificate { get; set; }
}

public class IDDDeviceInfo
{
    /// <summary>
    /// model name of device
    /// </summary>
    public string modelName { get; set; }

    /// <summary>
    /// server name assigned to device
    /// </summary>
    public string serverName { get; set; }

    /// <summary>
    /// first IPv4 address of device
    /// </summary>
    public string ipv4Address1 { get; set; }

    /// <summary>
    /// second IPv4 address of device
    /// </summary>
    public string ipv4Address2 { get; set; }

    /// <summary>
    /// first IPv6 link-local address of device
    /// </summary>
    public string ipv6Address1 { get; set; }

    /// <summary>
    /// last IPv6 link-local address of device
    /// </summary>
    public string ipv6Address2 { get; set; }

    /// <summary>
    /// first MAC address of device
    /// </summary>
    public string macAddress1 { get; set; }

    /// <summary>
    /// last MAC address of device
    /// </summary>
    public string macAddress2 { get; set; }

    /// <summary>
    /// serial number of device
    /// </summary>
    public string serialNo { get; set; }

    /// <summary>
    /// firmware version of device
    /// </summary>
    public string firmwareVersion { get; set; }

    /// <summary>
    /// Indicates access level, there are 3 different values:
    /// -1: Not Available (Not logged in yet)
    ///  0: Resident User (Can view but cannot do changes)
    ///  1: System Admin (Logged in and can do changes)
    /// </summary>
    public int loginPermission { get; set; }

    /// <summary>
    /// Indictaces the status of the locator
    /// "true" means lock is ON
    /// "false" means lock is OFF
    /// </summary>
    public bool lockStatus { get; set; }

    /// <summary>
    /// feature support information
    /// </summary>
    public IDDSupportInfo support { get; set; }
}

public class IDDDeviceAddress
{
    /// <summary>
    /// IP address of device
    /// </summary>
    public string ipAddress { get; set; }

    /// <summary>
    /// MAC address of device
    /// </summary>
    public string macAddress { get; set; }
}

public class IDDScanIpRange
{
    /// <summary>
    /// Range start
    /// </summary>
    public string startIpAddress { get; set; }

    /// <summary>
    /// Range end
    /// </summary>
    public string endIpAddress { get; set; }
}

public abstract class AbstractIDDDeviceScanning
{
    public ParameterForDeviceScanning iddAccount { get; set; }
}

public class ParameterForIDDDeviceScanning : AbstractIDDDeviceScanning
{
    /// <summary>
    /// Device IP List
    /// </summary>
    public List<IDDDeviceAddress> deviceAddressList { get; set; }

    /// <summary>
    /// Search IP List
    /// </summary>
    public List<string> searchIpList { get; set; }

    /// <summary>
    /// Search IP Range
    /// </summary>
    public IDDScanIpRange searchIpRange { get; set; }
}


public class IDDDeviceListData
{
    /// <summary>
    /// List of device information
    /// </summary>
    public List<IDDDeviceInfo> deviceList { get; set; }
}

public class IDDDeviceListResponse
{
    /// <summary>
    /// List of device information
    /// </summary>
    public IDDDeviceListData data { get; set; }
}

public class IDDResultSchema
{
    /// <summary>
    /// IP address of device
    /// </summary>
    public string ipAddress { get; set; }

    /// <summary>
    /// MAC address of device
    /// </summary>
    public string macAddress { get; set; }

    /// <summary>
    /// result message
    /// </summary>
    public string message { get; set; }

    /// <summary>
    /// result code
    /// </summary>
    public int code { get; set; }
}

public class IDDResponseResult
{
    /// <summary>
    /// Unclaim device information
    /// </summary>
    public List<IDDResultSchema> result { get; set; }
}

public class IDDResponse
{
    public IDDResponseResult data { get; set; }
}


public class IDDUnlockResponse
{
    public IDDUnlockResponseResult data { get; set; }
}
public class IDDUnlockResponseResult
{
    /// <summary>
    /// Unclaim device information
    /// </summary>
    public List<IDDUnlockResultSchema> result { get; set; }
}

public class IDDUnlockResultSchema : IDDResultSchema
{
    public IDDDeviceInfo deviceInformation { get; set; }
}

public class IDDDeviceOperationStatus
{
    /// <summary>
    /// IP address of device
    /// </summary>
    public string ipAddress { get; set; }

    /// <summary>
    /// MAC address of device
    /// </summary>
    public string macAddress { get; set; }

    /// <summary>
    /// model name of device
    /// </summary>
    public string modelName { get; set; }

    /// <summary>
    /// server name assigned to device
    /// </summary>
    public string serverName { get; set; }

    /// <summary>
    /// operation status
    /// </summary>
    public string status { get; set; }

    /// <summary>
    /// last updated time
    /// </summary>
    public string lastUpdatedTime { get; set; }

    public IDDDeviceOperationStatusMessage message { get; set; }

}
public class IDDDeviceOperationStatusMessage
{
    /// <summary>
    /// status type
    /// </summary>
    public string key { get; set; }

    /// <summary>
    /// value
    /// </summary>
    public string value { get; set; }
}

public class BackupFileData
{  
    public string name { get; set; }

   public string createTime{ get;set; } 

   public string size{ get;set; } 

   public string filePath{ get;set; } 

}

public class ModelsItem
{
    public string modelGroup { get; set; }

   public List<string> modelName{ get;set; } 

}

public class EligibleDeviceData
{

   public List<string> categories{ get;set; } 

   public List<ModelsItem> models{ get;set; } 

   public List<string> thingsproVersion{ get;set; } 

   public string tppVersion{ get;set; } 

   public bool ScanAllDevices{ get;set; } 

   public string newPackageVersion{ get;set; } 

   public bool autoCheckSetting{ get;set; } 

   public string lastCheckedTime{ get;set; } 

   public bool closeStatus{ get;set; } 

   public string downloadUrl{ get;set; } 

   public Repo.ReleaseNote releaseNote{ get;set; } 

   public string releasenoteUrl{ get;set; } 

   public string DLM{ get;set; } 

   public bool showTutorial{ get;set; } 
}

    public class EligibleDeviceRoot
    {
       public EligibleDeviceData data{ get;set; } 
    }
