/*
 * Data shapes for plans and their related requests and responses, held as plain properties with no
 * behavior of their own. SmartPlan gathers one typed section per task (TPE installation, software
 * upgrade, configuration, cloud service, Linux command, security) under a plan id and name.
 * SmartPlanReceived carries those sections, plus plan protection, as plain strings alongside
 * optional uploaded files. Several types wrap a payload in a data property, sometimes with a count
 * beside it, and GetSNMPRoot and GetMdnsRoot wrap protocol settings that mirror Snmp and Mdns.
 */
using Selmeria.Device.TPEInformation;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.AspNetCore.Http;

namespace Selmeria.Device.Job
{
    /// <summary>
    /// IFormFile is ASP.NET Core's type for a file sent with an HTTP request, so this pairs an
    /// uploaded file with a password.
    /// </summary>
    public class VerifyPlan
    {
        public string password { get; set; }
        public IFormFile file { get; set; }
    }

    /// <summary>
    /// Device addresses are kept as plain strings, and nothing in this type checks their format.
    /// </summary>
    public class LoadPlan
    {
        public List<string> deviceIpList { get; set; }
    }

    /// <summary>
    /// Each task section carries its own enable flag, so a plan can hold settings for a task that
    /// is switched off.
    /// </summary>
    public class TPEInstallation
    {
        public bool enable { get; set; }
        public string installationVersion { get; set; }
        public string tpeLocalFileName { get; set; }
    }

    /// <summary>
    /// Holds both a url and a local file name next to isLocal; this type does not decide which of
    /// them applies.
    /// </summary>
    public class SoftwareUpgrade
    {
        public bool enable { get; set; }
        public bool auto { get; set; }
        public bool isLocal { get; set; }
        public string url { get; set; }
        public string softwareUpgradeFileName { get; set; }
    }

    public class Configuration
    {
        public bool enable { get; set; }
        public string password { get; set; }
        public string configurationFileName { get; set; }
    }

    /// <summary>
    /// Carries a single serviceType and post as well as a list of items with the same two fields.
    /// post is typed object, so any value can be assigned and its shape is not fixed here.
    /// </summary>
    public class CloudService
    {
        public bool enable { get; set; }
        public string serviceType { get; set; }
        public object post { get; set; }
        public List<CloudServiceListItem> cloudServiceList { get; set; }
    }

    public class CloudServiceListItem
    {
        public string serviceType { get; set; }
        public object post { get; set; }
    }

    public class LinuxCommand
    {
        public bool enable { get; set; }
        public int timeout { get; set; }
        public string linuxCommandFileName { get; set; }
    }

    public class Security
    {
        public bool disableProvisionService { get; set; }
        public string newPassword { get; set; }
    }

    public class Ethernet
    {
        public string networkInterface { get; set; }
        public bool wan { get; set; }
        public bool enableDhcp { get; set; }
        public string startAddress { get; set; }
        public int increment { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
    }

    public class BackupInfo
    {
        public string backupFileName { get; set; }
    }

    public class ScriptInfo
    {
        public string scriptFileName { get; set; }
    }

    /// <summary>
    /// Carries the same planName and password pair that SelectLoadPlan also holds, where they sit
    /// beside planFileName and planId.
    /// </summary>
    public class PlanProtection
    {
        public string planName { get; set; }
        public string password { get; set; }
    }

    public class SupportModel
    {
        public string supportMode { get; set; }
        public string model { get; set; }
    }

    /// <summary>
    /// Every section is a reference type with no initializer, so each one is null until it is set
    /// and must be checked before use.
    /// </summary>
    public class SmartPlan
    {
        public SupportModel supportModel { get; set; }
        public TPEInstallation tpeInstallation { get; set; }
        public SoftwareUpgrade softwareUpgrade { get; set; }
        public Configuration configuration { get; set; }
        public CloudService cloudService { get; set; }
        public LinuxCommand linuxCommand { get; set; }
        public Security security { get; set; }
        public string planId {  get; set; }
        public string planName { get; set; }
    }

    /// <summary>
    /// Wraps a SmartPlan under data, the same envelope that GetSNMPRoot and GetMdnsRoot use.
    /// </summary>
    public class PlanContent
    {
        public SmartPlan data { get; set; }
    }

    /// <summary>
    /// count is a separate stored value and is not computed from data.Count.
    /// </summary>
    public class PlanList
    {
        public int count { get; set; }
        public List<string> data { get; set; }
    }

    public class LoadPlanList
    {
        public int count { get; set; }
        public List<loadPlanFileData> data { get; set; }
    }

    /// <summary>
    /// latestUsedTime is a string, so no date parsing or ordering happens in this type.
    /// </summary>
    public class loadPlanFileData
    {
        public string planFileName { get; set; }
        public string latestUsedTime { get; set; }
    }

    public class SelectLoadPlan
    {
        public string planFileName { get; set; }
        public string password { get; set; }
        public string planId { get; set; }
        public string planName { get; set; }
    }


    public class LoadPlanInfo
    {
        public string planFileName { get; set; }
    }

    /// <summary>
    /// The IFormFile properties are nullable, so every upload is optional. The section properties
    /// are plain strings, unlike the typed sections on SmartPlan.
    /// </summary>
    public class SmartPlanReceived
    {
        public string supportModel { get; set; }
        public string tpeInstallation { get; set; }
        public string softwareUpgrade { get; set; }
        public string configuration { get; set; }
        public string cloudService { get; set; }
        public string linuxCommand { get; set; }
        public string security { get; set; }
        public string planProtection { get; set; }
        public IFormFile? softwareUpgradeFile { get; set; }
        public IFormFile? configurationFile { get; set; }
        public IFormFile? linuxCommandFile { get; set; }
        public IFormFile? tpeLocalFile { get; set; }
        public IFormFile? cloudCaCertFile { get; set; }
        public IFormFile? cloudCaPkFile { get; set; }
        public IFormFile? cloudrootCaCertFile { get; set; }
    }

    /// <summary>
    /// Holds two PlatformAccount values and the provisioning devices as a list of strings.
    /// </summary>
    public class ApplyPlanData
    {
        public Selmeria.Utility.PlatformAccount tpeDeviceAccount { get; set; }
        public Selmeria.Utility.PlatformAccount platformAccount { get; set; }
        public List<string> provisioningDevices { get; set; }
    }

    public class DebPoolList
    {
        public int count { get; set; }
        public List<DebPoolFileData> data { get; set; }
    }

    public class DebPoolFileData
    {
        public int fileUseCount { get; set; }
        public string debFileName { get; set; }
    }

    /// <summary>
    /// Holds both the community strings and the user, authentication and encryption fields; nothing
    /// here ties a field to a given version.
    /// </summary>
    public class Snmp
    {
        public bool enable { get; set; }
        public string version { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
        public string writeCommunity { get; set; }
        public string readCommunity { get; set; }
        public string encryptionMode { get; set; }
        public string authentication { get; set; }
        public string encryptProtocol { get; set; }
        public string encryptPassword { get; set; }
    }

    public class Mdns
    {
        public bool enable { get; set; }
    }

    /// <summary>
    /// Has the same ten fields as Snmp in a different order. JSON members are matched by name, so
    /// the order carries no meaning.
    /// </summary>
    public class GetSNMPData
    {
        public bool enable { get; set; }
        public string version { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
        public string encryptionMode { get; set; }
        public string authentication { get; set; }
        public string writeCommunity { get; set; }
        public string readCommunity { get; set; }
        public string encryptProtocol { get; set; }
        public string encryptPassword { get; set; }
    }

    public class GetSNMPRoot
    {
        public GetSNMPData data { get; set; }
    }

    public class GetMdnsData
    {
        public bool enable { get; set; }
    }

    public class GetMdnsRoot
    {
        public GetMdnsData data { get; set; }
    }

    /// <summary>
    /// Groups the SNMP and mDNS settings; either one is null until it is set.
    /// </summary>
    public class ProtocolItem
    {
        public Snmp snmp { get; set; }
        public Mdns mdns { get; set; }
    }
}
