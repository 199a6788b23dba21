namespace Selmeria.Device.Network
{
    /// <summary>
    /// Reads and writes the network setting of the devices.
    /// </summary>
    public interface INetworkSettingBehavior
    {
        object GetNetworkSetting(object e);
        object SetNetworkSetting(object e);
        bool IsNetworkSettingFinish();
    }
}
