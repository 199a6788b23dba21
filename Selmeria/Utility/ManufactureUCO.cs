/*
 * Plain data classes with public get/set properties and parameterless constructors. They hold
 * device configuration, disk usage, supported-model, version and EULA values.
 * GeneralConfigurationData, GeneralData, SupportModelData and EULAData each wrap one payload
 * object in a property named data, while TPESupportVersion puts a list of strings there directly.
 * None of them has logic or validation, so whatever fills them decides every value.
 */
using System;
using System.Collections.Generic;


namespace Selmeria.Utility
{
    public class DiscoveryServiceConfiguration
    {
        public bool enable { get; set; }

        public DiscoveryServiceConfiguration()
        {
        }
    }
    /// <summary>
    /// Holds used, free and percent as strings, apart from the numeric fields of the same names on
    /// DiskItem; nothing here keeps the two in step.
    /// </summary>
    public class Tags
    {
        public string used { get; set; }
        public string free { get; set; }
        public string percent { get; set; }

        public Tags()
        {
        }
    }

    public class DiskItem
    {
        public string name { get; set; }
        public string mount { get; set; }
        public string device { get; set; }
        /// <summary>
        /// Nothing checks that used plus free equals total, or that percent agrees with them.
        /// </summary>
        public long total { get; set; }
        public long free { get; set; }
        public long used { get; set; }
        public double percent { get; set; }
        public Tags tags { get; set; }

        public DiskItem()
        {
        }
    }

    public class GeneralConfiguration
    {
        public string type { get; set; }
        public string description { get; set; }
        public string hostName { get; set; }
        public string modelName { get; set; }
        public string deviceType { get; set; }
        public string serialNumber { get; set; }
        public string firmwareVersion { get; set; }
        public string thingsproVersion { get; set; }
        public string softwareVersion { get; set; }
        public string biosVersion { get; set; }
        public string cpu { get; set; }
        public long memorySize { get; set; }
        /// <summary>
        /// Stays null until assigned, because the constructor creates no list, so code reading disk
        /// must handle null.
        /// </summary>
        public List<DiskItem> disk { get; set; }
        public string lastBootTime { get; set; }
        public GeneralConfiguration()
        {
        }
    }

    public class GeneralConfigurationData
    {
        public GeneralConfiguration data { get; set; }
        public GeneralConfigurationData()
        {

        }
    }
    public class GeneralData
    {
        public General data { get; set; }
        public GeneralData()
        { }
    }

    public class General
    {
        /// <summary>
        /// Like the other lists in these classes, null rather than empty until set.
        /// </summary>
        public List<ModelsItem> supportedModels { get; set; }
        public List<string> supportedVersion { get; set; }
        public string packageVersion { get; set; }
        public string newPackageVersion { get; set; }
        /// <summary>
        /// False unless set, because the constructor leaves the default.
        /// </summary>
        public bool autoCheckSetting { get; set; }
        public string lastCheckedTime { get; set; }
        public General()
        { }
    }

    public class SupportModelData
    {
        public SupportModels data { get; set; }

        public SupportModelData()
        { }
    }

    public class SupportModels
    {
        public List<string> modelGroupList { get; set; }
        public List<string> awsRegion { get; set; }
        public SupportModels()
        { }
    }

    public class EULA
    {
        public string eula { get; set; }

        public EULA()
        { }
    }

    public class EULAData
    {
        public EULA data { get; set; }

        public EULAData()
        { }
    }
    public class TPESupportVersion
    {
        public List<String> data { get; set; }

        public TPESupportVersion()
        { }
    }
}
