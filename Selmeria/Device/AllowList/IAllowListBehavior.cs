namespace Selmeria.Device.AllowList
{
    /// <summary>
    /// Reads and writes the accessible-IP list of the devices.
    /// </summary>
    public interface IAllowListBehavior
    {
        object GetAllowList(object e);
        object SetAllowList(object e);
    }
}
