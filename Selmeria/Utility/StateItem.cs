/*
 * State of the program's own update: action (normal, upgrade) and the state text shown to the user.
 */
namespace Selmeria.Utility
{
    public class StateData
    {
        public string action { get; set; }
        public string state { get; set; }
    }

    public class StateItem
    {
        public StateData data { get; set; }
    }
}
