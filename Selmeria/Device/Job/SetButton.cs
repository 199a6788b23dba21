/*
 * Carries a button setting: whether it is enabled, its name, and its action.
 */
namespace Selmeria.Device.Job
{
    public class SetButton
    {
        public bool enable { get; set; }
        public string name { get; set; }
        public string action { get; set; }
    }
}
