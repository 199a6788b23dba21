/*
 * Lists hooks as ButtonData plus a count; names default to empty and reserved to false.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class GetHooks
    {
        public int count { get; set; }
        public List<ButtonData> data { get; set; }
    }

    public class ButtonData
    {
        public string name { get; set; } = "";
        public bool reserved { get; set; } = false;
    }
}
