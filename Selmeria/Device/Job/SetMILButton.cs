/*
 * Carries a button name and action, with the action defaulting to an empty string.
 */
using static System.Net.Mime.MediaTypeNames;

namespace Selmeria.Device.Job
{
    public class SetMILButton
    {
        public string name { get; set; }
        public string action { get; set; } = "";
    }
}
