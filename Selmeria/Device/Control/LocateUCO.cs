using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Control
{
    /// <summary>
    /// Turns the locate signal (LED) of a device server on or off through its behaviour.
    /// </summary>
    public class LocateUCO
    {
        public DsLocateBehavior dsLocateBehavior { get; set; }

        public int Locate(bool locateOption, IDDDeviceAddress deviceAddress, ref string message)
        {
            return dsLocateBehavior.Locate(locateOption, deviceAddress, ref message);
        }
    }
}
