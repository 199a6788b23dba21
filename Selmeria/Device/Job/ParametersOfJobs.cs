/*
 * Base and payload types for job requests. AbstractJobs, despite its name a concrete class, adds
 * the deviceIpList that every job type inherits. Subclasses here each attach one settings object,
 * such as EthernetConfig, SetComputerInterfaceItem or AssignIPItem. ParametersOfJobs is a separate
 * envelope pairing a device list with an operation type name and an untyped payload.
 */
using System.Collections.Generic;
using Selmeria.Device.MemPlatformInfo;

namespace Selmeria.Device.Job
{
    public class ParametersOfJobs
    {
        public IList<string> deviceIpList { get; set; }
        public string operationType { get; set; }
        /// <summary>
        /// Typed as object, so any value fits and a reader must cast or convert it before use.
        /// </summary>
        public object payload { get; set; }
    }

    public abstract class AbstractIP
    {
        protected AbstractIP()
        {
        }
    }

    public class AbstractJobs : AbstractIP
    {
        public List<string> deviceIpList { get; set; }
    }

    public class LoadDeviceIPList : AbstractJobs
    {
    }

    public class EthernetOfJobs : AbstractJobs
    {
    }

    /// <summary>
    /// Both Ethernet job classes name their member ethernet but give it different types, Ethernet
    /// here and EthernetConfig below.
    /// </summary>
    public class EthernetAIGOfJobs : EthernetOfJobs
    {
        public Ethernet ethernet { get; set; }
    }

    public class EthernetConfigOfJobs : EthernetOfJobs
    {
        public EthernetConfig ethernet { get; set; }
    }
    
    public class AgentEthernetConfigOfJobs : EthernetOfJobs
    {
        public bool enableMCM { get; set; }
        public NetworkRelatedConfigurations  networkRelatedConfigurations { get; set; }
        public LogLevelOfMCM logLevelOfMCM { get; set; }
    }

    public class SnapshotOfJobs : AbstractJobs
    {
    }

    public class CreateSnapshotOfJobs : SnapshotOfJobs
    {
        public bool reset { get; set; }
    }

    public class ComputerInterfaceOfJobs : AbstractJobs
    {
        public SetComputerInterfaceItem computerInterfaceItem { get; set; }
    }

    public class SecurityFirewallOfJobs : AbstractJobs
    {
        public SecurityFirewallItem securityItem { get; set; }
    }

    public class ProtocolOfJobs : AbstractJobs
    {
        public ProtocolItem protocolItem { get; set; }
    }

    public class AssignIPOfJobs : AbstractJobs
    {
        public AssignIPItem assignIPItem { get; set; }
    }

    public class ResetDefaultOfJobs : AbstractJobs
    {
    }
}
