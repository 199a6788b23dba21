/*
 * Which front end the program serves; it picks the branches that differ between them.
 */
namespace Selmeria.Device.GeneralInformation
{
    public enum UtilityType
    {
        AIG,
        Swift,
        Platform,
        UC8200
    }
}
